using System.Windows.Forms;
using Agilent.SYVOTOR.Hardware;
using Agilent.TMFramework.InstrumentIO;
using Xunit;

// The tests share one generator stand-in and its files, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	internal static class StandIn
	{
		/// <summary>
		/// The static initializer runs once, so the listener on port 5025 is bound only once,
		/// however many tests use the address.
		/// </summary>
		public static readonly string Address = Start();

		private static string Start()
		{
			SignalGeneratorStandIn.Program.Start();
			return "TCPIP0::127.0.0.1::INSTR";
		}
	}

	public class ConnectionFormTests
	{
		private static T Find<T>(Form form, string name) where T : Control
		{
			// Nested controls are searched too, and a missing name throws at the index.
			return (T)form.Controls.Find(name, true)[0];
		}

		private static string Test(ConnectionForm form)
		{
			Find<Button>(form, "m_testButton").PerformClick();
			return Find<TextBox>(form, "m_statusTextBox").Text;
		}

		[Fact]
		public void Address_fills_the_controls_and_is_composed_back_from_them()
		{
			using (ConnectionForm form = new ConnectionForm())
			{
				// A lower-case name without ::INSTR is accepted and comes back in full upper-case
				// form.
				form.Address = "gpib1::2::5";
				Assert.Equal(1m, Find<NumericUpDown>(form, "m_gpibBoardIndexNumericUpDown").Value);
				Assert.Equal(2m, Find<NumericUpDown>(form, "m_gpibPrimaryAddressNumericUpDown").Value);
				Assert.Equal(5m, Find<NumericUpDown>(form, "m_gpibSecondaryAddressNumericUpDown").Value);
				Assert.Equal("GPIB1::2::5::INSTR", form.Address);

				form.Address = "TCPIP0::localhost::INSTR";
				Assert.True(Find<RadioButton>(form, "m_tcpipRadioButton").Checked);
				Assert.Equal("localhost", Find<TextBox>(form, "m_tcpipAddressTextBox").Text);
				Find<TextBox>(form, "m_tcpipAddressTextBox").Text = "127.0.0.1";
				Assert.Equal("TCPIP0::127.0.0.1::INSTR", form.Address);
			}
		}

		[Fact]
		public void Test_shows_connected_or_why_not()
		{
			using (ConnectionForm form = new ConnectionForm())
			{
				form.Show();
				form.Address = StandIn.Address;
				Assert.Equal("Connected", Test(form));

				form.SupportDelegate = address => "Not a signal generator";
				Assert.Equal("Not a signal generator", Test(form));
				form.SupportDelegate = null;

				form.Address = "TCPIP0::127.0.0.2::INSTR";
				Assert.Equal("The indicated resource was not found.", Test(form));

				Find<TextBox>(form, "m_tcpipAddressTextBox").Text = "";
				// An empty host leaves TCPIP0::::INSTR, which matches neither pattern, and the
				// form is expected to show the message of the exception that this name throws.
				string message = Assert.Throws<VisaException>(() => new VisaResourceName("TCPIP0::::INSTR")).Message;
				Assert.Equal(message, Test(form));
			}
		}

		[Fact]
		public void Ok_closes_only_when_the_check_passes_and_Cancel_closes()
		{
			using (ConnectionForm form = new ConnectionForm())
			{
				form.Show();
				// The GPIB session stub throws ResourceNotFound, so the check fails and OK leaves
				// the form open with DialogResult None.
				form.Address = "GPIB0::2::INSTR";
				Find<Button>(form, "m_okButton").PerformClick();
				Assert.True(form.Visible);
				Assert.Equal(DialogResult.None, form.DialogResult);

				form.Address = StandIn.Address;
				Find<Button>(form, "m_okButton").PerformClick();
				Assert.False(form.Visible);
				Assert.Equal(DialogResult.OK, form.DialogResult);
			}
			using (ConnectionForm form = new ConnectionForm())
			{
				form.Show();
				Find<Button>(form, "m_cancelButton").PerformClick();
				Assert.False(form.Visible);
				Assert.Equal(DialogResult.Cancel, form.DialogResult);
			}
		}
	}
}
