/*
 * A fixed dialog where the user picks a GPIB or TCP/IP VISA resource address, edits its parts and
 * checks it before accepting. The address is kept as a string and converted both ways:
 * UpdateControlsFromAddress fills the controls from it, and the Address getter rebuilds it from
 * the controls on every read. Test and OK both run ValidateConnection, which opens direct I/O
 * through IOManager and then asks the optional SupportDelegate whether the instrument is
 * supported. OK closes the dialog only when that check passes.
 */
using System;
using System.Windows.Forms;
using Agilent.TMFramework.InstrumentIO;

namespace Agilent.SYVOTOR.Hardware
{
	internal class ConnectionForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// VISA status codes that DisplayVisaException turns into readable messages; any other code
		/// shows the exception's own text.
		/// </summary>
		private const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
		private const int VI_ERROR_TMO = unchecked((int)0xBFFF0015);
		private const int VI_ERROR_CONN_LOST = unchecked((int)0xBFFF00A6);

		private System.Windows.Forms.RadioButton m_gpibRadioButton;
		private System.Windows.Forms.GroupBox m_gpibGroupBox;
		private System.Windows.Forms.Label m_gpibBoardIndexLabel;
		private System.Windows.Forms.Label m_gpibPrimaryAddressLabel;
		private System.Windows.Forms.Label m_gpibSecondaryAddressLabel;
		private System.Windows.Forms.GroupBox m_tcpipGroupBox;
		private System.Windows.Forms.Label m_tcpipAddressLabel;
		private System.Windows.Forms.TextBox m_tcpipAddressTextBox;
		private System.Windows.Forms.NumericUpDown m_gpibBoardIndexNumericUpDown;
		private System.Windows.Forms.NumericUpDown m_gpibPrimaryAddressNumericUpDown;
		private System.Windows.Forms.NumericUpDown m_gpibSecondaryAddressNumericUpDown;
		private System.Windows.Forms.RadioButton m_tcpipRadioButton;
		private System.Windows.Forms.Button m_testButton;
		private System.Windows.Forms.Label m_statusLabel;
		private System.Windows.Forms.TextBox m_statusTextBox;
		private System.Windows.Forms.GroupBox m_validationGroupBox;
		private System.Windows.Forms.Button m_okButton;
		private System.Windows.Forms.Button m_cancelButton;
		private System.Windows.Forms.Label m_typeLabel;

		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// The default address, which the constructor loads into the controls.
		/// </summary>
		private string m_address = "GPIB0::2::INSTR";
		private DetermineSupportDelegate m_supportDelegate = null;

		public ConnectionForm()
		{
			InitializeComponent();

			UpdateControlsFromAddress();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Method:InitializeComponent
		/// <summary>
		/// Starts with GPIB checked and the TCP/IP group disabled; the constructor then syncs the
		/// controls to m_address.
		/// </summary>
		private void InitializeComponent()
		{
			this.m_gpibRadioButton = new System.Windows.Forms.RadioButton();
			this.m_gpibGroupBox = new System.Windows.Forms.GroupBox();
			this.m_gpibSecondaryAddressNumericUpDown = new System.Windows.Forms.NumericUpDown();
			this.m_gpibPrimaryAddressNumericUpDown = new System.Windows.Forms.NumericUpDown();
			this.m_gpibBoardIndexNumericUpDown = new System.Windows.Forms.NumericUpDown();
			this.m_gpibSecondaryAddressLabel = new System.Windows.Forms.Label();
			this.m_gpibPrimaryAddressLabel = new System.Windows.Forms.Label();
			this.m_gpibBoardIndexLabel = new System.Windows.Forms.Label();
			this.m_tcpipRadioButton = new System.Windows.Forms.RadioButton();
			this.m_tcpipGroupBox = new System.Windows.Forms.GroupBox();
			this.m_tcpipAddressTextBox = new System.Windows.Forms.TextBox();
			this.m_tcpipAddressLabel = new System.Windows.Forms.Label();
			this.m_testButton = new System.Windows.Forms.Button();
			this.m_statusLabel = new System.Windows.Forms.Label();
			this.m_statusTextBox = new System.Windows.Forms.TextBox();
			this.m_validationGroupBox = new System.Windows.Forms.GroupBox();
			this.m_okButton = new System.Windows.Forms.Button();
			this.m_cancelButton = new System.Windows.Forms.Button();
			this.m_typeLabel = new System.Windows.Forms.Label();
			this.m_gpibGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.m_gpibSecondaryAddressNumericUpDown)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.m_gpibPrimaryAddressNumericUpDown)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.m_gpibBoardIndexNumericUpDown)).BeginInit();
			this.m_tcpipGroupBox.SuspendLayout();
			this.m_validationGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_gpibRadioButton
			// 
			this.m_gpibRadioButton.Checked = true;
			this.m_gpibRadioButton.Location = new System.Drawing.Point(16, 48);
			this.m_gpibRadioButton.Name = "m_gpibRadioButton";
			this.m_gpibRadioButton.Size = new System.Drawing.Size(72, 24);
			this.m_gpibRadioButton.TabIndex = 2;
			this.m_gpibRadioButton.TabStop = true;
			this.m_gpibRadioButton.Text = "GPIB";
			this.m_gpibRadioButton.CheckedChanged += new EventHandler(this.m_gpibRadioButton_CheckedChanged);
			// 
			// m_gpibGroupBox
			// 
			this.m_gpibGroupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
																						 this.m_gpibSecondaryAddressNumericUpDown,
																						 this.m_gpibPrimaryAddressNumericUpDown,
																						 this.m_gpibBoardIndexNumericUpDown,
																						 this.m_gpibSecondaryAddressLabel,
																						 this.m_gpibPrimaryAddressLabel,
																						 this.m_gpibBoardIndexLabel});
			this.m_gpibGroupBox.Location = new System.Drawing.Point(96, 48);
			this.m_gpibGroupBox.Name = "m_gpibGroupBox";
			this.m_gpibGroupBox.Size = new System.Drawing.Size(192, 100);
			this.m_gpibGroupBox.TabIndex = 3;
			this.m_gpibGroupBox.TabStop = false;
			this.m_gpibGroupBox.Text = "GPIB Parameters";
			// 
			// m_gpibSecondaryAddressNumericUpDown
			// 
			this.m_gpibSecondaryAddressNumericUpDown.Location = new System.Drawing.Point(128, 67);
			this.m_gpibSecondaryAddressNumericUpDown.Maximum = new System.Decimal(new int[] {
																								 31,
																								 0,
																								 0,
																								 0});
			this.m_gpibSecondaryAddressNumericUpDown.Name = "m_gpibSecondaryAddressNumericUpDown";
			this.m_gpibSecondaryAddressNumericUpDown.Size = new System.Drawing.Size(48, 20);
			this.m_gpibSecondaryAddressNumericUpDown.TabIndex = 5;
			// 
			// m_gpibPrimaryAddressNumericUpDown
			// 
			this.m_gpibPrimaryAddressNumericUpDown.Location = new System.Drawing.Point(128, 43);
			this.m_gpibPrimaryAddressNumericUpDown.Maximum = new System.Decimal(new int[] {
																							  31,
																							  0,
																							  0,
																							  0});
			this.m_gpibPrimaryAddressNumericUpDown.Name = "m_gpibPrimaryAddressNumericUpDown";
			this.m_gpibPrimaryAddressNumericUpDown.Size = new System.Drawing.Size(48, 20);
			this.m_gpibPrimaryAddressNumericUpDown.TabIndex = 4;
			// 
			// m_gpibBoardIndexNumericUpDown
			// 
			this.m_gpibBoardIndexNumericUpDown.Location = new System.Drawing.Point(128, 19);
			this.m_gpibBoardIndexNumericUpDown.Maximum = new System.Decimal(new int[] {
																						  8,
																						  0,
																						  0,
																						  0});
			this.m_gpibBoardIndexNumericUpDown.Name = "m_gpibBoardIndexNumericUpDown";
			this.m_gpibBoardIndexNumericUpDown.Size = new System.Drawing.Size(48, 20);
			this.m_gpibBoardIndexNumericUpDown.TabIndex = 3;
			// 
			// m_gpibSecondaryAddressLabel
			// 
			this.m_gpibSecondaryAddressLabel.Location = new System.Drawing.Point(16, 72);
			this.m_gpibSecondaryAddressLabel.Name = "m_gpibSecondaryAddressLabel";
			this.m_gpibSecondaryAddressLabel.Size = new System.Drawing.Size(104, 16);
			this.m_gpibSecondaryAddressLabel.TabIndex = 2;
			this.m_gpibSecondaryAddressLabel.Text = "Secondary Address";
			this.m_gpibSecondaryAddressLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// m_gpibPrimaryAddressLabel
			// 
			this.m_gpibPrimaryAddressLabel.Location = new System.Drawing.Point(16, 48);
			this.m_gpibPrimaryAddressLabel.Name = "m_gpibPrimaryAddressLabel";
			this.m_gpibPrimaryAddressLabel.Size = new System.Drawing.Size(104, 16);
			this.m_gpibPrimaryAddressLabel.TabIndex = 1;
			this.m_gpibPrimaryAddressLabel.Text = "Primary Address";
			this.m_gpibPrimaryAddressLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// m_gpibBoardIndexLabel
			// 
			this.m_gpibBoardIndexLabel.Location = new System.Drawing.Point(16, 24);
			this.m_gpibBoardIndexLabel.Name = "m_gpibBoardIndexLabel";
			this.m_gpibBoardIndexLabel.Size = new System.Drawing.Size(104, 16);
			this.m_gpibBoardIndexLabel.TabIndex = 0;
			this.m_gpibBoardIndexLabel.Text = "Board Index";
			this.m_gpibBoardIndexLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// m_tcpipRadioButton
			// 
			this.m_tcpipRadioButton.Location = new System.Drawing.Point(16, 168);
			this.m_tcpipRadioButton.Name = "m_tcpipRadioButton";
			this.m_tcpipRadioButton.Size = new System.Drawing.Size(72, 24);
			this.m_tcpipRadioButton.TabIndex = 4;
			this.m_tcpipRadioButton.Text = "TCP/IP";
			this.m_tcpipRadioButton.CheckedChanged += new EventHandler(this.m_tcpipRadioButton_CheckedChanged);
			// 
			// m_tcpipGroupBox
			// 
			this.m_tcpipGroupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
																						  this.m_tcpipAddressTextBox,
																						  this.m_tcpipAddressLabel});
			this.m_tcpipGroupBox.Enabled = false;
			this.m_tcpipGroupBox.Location = new System.Drawing.Point(96, 168);
			this.m_tcpipGroupBox.Name = "m_tcpipGroupBox";
			this.m_tcpipGroupBox.Size = new System.Drawing.Size(192, 80);
			this.m_tcpipGroupBox.TabIndex = 5;
			this.m_tcpipGroupBox.TabStop = false;
			this.m_tcpipGroupBox.Text = "TCP/IP Parameters";
			// 
			// m_tcpipAddressTextBox
			// 
			this.m_tcpipAddressTextBox.Location = new System.Drawing.Point(16, 40);
			this.m_tcpipAddressTextBox.Name = "m_tcpipAddressTextBox";
			this.m_tcpipAddressTextBox.Size = new System.Drawing.Size(160, 20);
			this.m_tcpipAddressTextBox.TabIndex = 1;
			this.m_tcpipAddressTextBox.Text = "";
			// 
			// m_tcpipAddressLabel
			// 
			this.m_tcpipAddressLabel.Location = new System.Drawing.Point(16, 24);
			this.m_tcpipAddressLabel.Name = "m_tcpipAddressLabel";
			this.m_tcpipAddressLabel.Size = new System.Drawing.Size(100, 16);
			this.m_tcpipAddressLabel.TabIndex = 0;
			this.m_tcpipAddressLabel.Text = "Address";
			// 
			// m_testButton
			// 
			this.m_testButton.Location = new System.Drawing.Point(16, 24);
			this.m_testButton.Name = "m_testButton";
			this.m_testButton.TabIndex = 0;
			this.m_testButton.Text = "Test";
			this.m_testButton.Click += new EventHandler(this.m_testButton_Click);
			// 
			// m_statusLabel
			// 
			this.m_statusLabel.Location = new System.Drawing.Point(16, 64);
			this.m_statusLabel.Name = "m_statusLabel";
			this.m_statusLabel.Size = new System.Drawing.Size(48, 16);
			this.m_statusLabel.TabIndex = 8;
			this.m_statusLabel.Text = "Status";
			// 
			// m_statusTextBox
			// 
			this.m_statusTextBox.Location = new System.Drawing.Point(16, 80);
			this.m_statusTextBox.Multiline = true;
			this.m_statusTextBox.Name = "m_statusTextBox";
			this.m_statusTextBox.ReadOnly = true;
			this.m_statusTextBox.Size = new System.Drawing.Size(240, 64);
			this.m_statusTextBox.TabIndex = 9;
			this.m_statusTextBox.Text = "";
			// 
			// m_validationGroupBox
			// 
			this.m_validationGroupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
																							   this.m_testButton,
																							   this.m_statusTextBox,
																							   this.m_statusLabel});
			this.m_validationGroupBox.Location = new System.Drawing.Point(16, 264);
			this.m_validationGroupBox.Name = "m_validationGroupBox";
			this.m_validationGroupBox.Size = new System.Drawing.Size(272, 160);
			this.m_validationGroupBox.TabIndex = 10;
			this.m_validationGroupBox.TabStop = false;
			this.m_validationGroupBox.Text = "Validation";
			// 
			// m_okButton
			// 
			this.m_okButton.Location = new System.Drawing.Point(68, 440);
			this.m_okButton.Name = "m_okButton";
			this.m_okButton.TabIndex = 11;
			this.m_okButton.Text = "OK";
			this.m_okButton.Click += new EventHandler(this.m_okButton_Click);
			// 
			// m_cancelButton
			// 
			this.m_cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.m_cancelButton.Location = new System.Drawing.Point(164, 440);
			this.m_cancelButton.Name = "m_cancelButton";
			this.m_cancelButton.TabIndex = 12;
			this.m_cancelButton.Text = "Cancel";
			this.m_cancelButton.Click += new EventHandler(this.m_cancelButton_Click);
			// 
			// m_typeLabel
			// 
			this.m_typeLabel.Location = new System.Drawing.Point(16, 16);
			this.m_typeLabel.Name = "m_typeLabel";
			this.m_typeLabel.Size = new System.Drawing.Size(100, 16);
			this.m_typeLabel.TabIndex = 0;
			this.m_typeLabel.Text = "Connection Type";
			// 
			// ConnectionForm
			// 
			this.AcceptButton = this.m_okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.m_cancelButton;
			this.ClientSize = new System.Drawing.Size(306, 480);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.m_cancelButton,
																		  this.m_okButton,
																		  this.m_validationGroupBox,
																		  this.m_tcpipGroupBox,
																		  this.m_tcpipRadioButton,
																		  this.m_gpibGroupBox,
																		  this.m_gpibRadioButton,
																		  this.m_typeLabel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "ConnectionForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "ConnectionForm";
			this.m_gpibGroupBox.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.m_gpibSecondaryAddressNumericUpDown)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.m_gpibPrimaryAddressNumericUpDown)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.m_gpibBoardIndexNumericUpDown)).EndInit();
			this.m_tcpipGroupBox.ResumeLayout(false);
			this.m_validationGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		//
		// m_gpibRadioButton_CheckedChanged
		//
		private void m_gpibRadioButton_CheckedChanged(object sender, System.EventArgs e)
		{
			// Fires on both checking and unchecking, so the group box follows its own radio
			// button; it also re-enables Test and OK after an invalid Address assignment has
			// disabled them.
			this.m_gpibGroupBox.Enabled = this.m_gpibRadioButton.Checked;
			this.m_testButton.Enabled = true;
			this.m_okButton.Enabled = true;
		}
		//
		// m_tcpipRadioButton_CheckedChanged
		//
		private void m_tcpipRadioButton_CheckedChanged(object sender, System.EventArgs e)
		{
			this.m_tcpipGroupBox.Enabled = this.m_tcpipRadioButton.Checked;
			this.m_testButton.Enabled = true;
			this.m_okButton.Enabled = true;
		}
		//
		// m_testButton_Click
		//
		private void m_testButton_Click(object sender, System.EventArgs e)
		{
			this.m_statusTextBox.Text = "Testing...";
			// Repaints now so the status text shows before ValidateConnection blocks on I/O; on
			// failure the text that ValidateConnection set stays.
			this.Refresh();
			if (ValidateConnection())
			{
				this.m_statusTextBox.Text = "Connected";
			}
		}
		//
		// m_okButton_Click
		//
		private void m_okButton_Click(object sender, EventArgs e)
		{
			// On failure the dialog stays open with the reason in the status box; Enter runs this
			// too, because OK is the AcceptButton.
			if (ValidateConnection())
			{
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
		}
		//
		// m_cancelButton_Click
		//
		private void m_cancelButton_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}
		#region Property:Address
		/// <summary>
		/// Address property.
		/// </summary>
		public string Address
		{
			get
			{
				UpdateAddressFromControls();
				return m_address;
			}
			set
			{
				// An invalid address leaves m_address unchanged, unchecks both radio buttons and
				// disables Test and OK until the user picks a connection type.
				if (VisaResourceName.IsValid(value))
				{
					m_address = value;
					UpdateControlsFromAddress();
				}
				else
				{
					MessageBox.Show("Current address is invalid.\nYou must specify a new address",
						"Connect to Instrument Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					this.m_gpibRadioButton.Checked = false;
					this.m_tcpipRadioButton.Checked = false;
					this.m_testButton.Enabled = false;
					this.m_okButton.Enabled = false;
				}
			}
		}
		#endregion
		#region Method:ValidateConnection
		private bool ValidateConnection()
		{
			try
			{
				// Address is rebuilt from the controls on each read here. A failure in this block
				// returns before the final Remove below runs.
				IOManager.Instance.Remove(Address);
				IOManager.Instance.ProvideDirectIO(Address);
			}
			catch (VisaException exception)
			{
				DisplayVisaException(exception);
				return false;
			}
			catch(System.Exception exception)
			{
				this.m_statusTextBox.Text = exception.Message;
				return false;
			}
			catch
			{
				this.m_statusTextBox.Text = "Failed";
				return false;
			}

			bool result = true;

			if (m_supportDelegate != null)
			{
				try
				{
					// A null reply means supported; any other text is shown as the reason and
					// fails validation.
					string text = m_supportDelegate(Address);
					if (text != null)
					{
						this.m_statusTextBox.Text = text;
						result = false;
					}
				}
				catch (VisaException exception)
				{
					DisplayVisaException(exception);
					result = false;
				}
				catch(System.Exception exception)
				{
					this.m_statusTextBox.Text = exception.Message;
					result = false;
				}
				catch
				{
					// Non-Exception throws fail without changing the status text.
					result = false;
				}
			}

			IOManager.Instance.Remove(Address);

			return result;
		}
		#endregion
		#region Method:DisplayVisaException
		private void DisplayVisaException(VisaException exception)
		{
			VisaStatus status = exception.ErrorCode;
			if ((int)status == VI_ERROR_RSRC_NFOUND)
			{
				this.m_statusTextBox.Text = "The indicated resource was not found.";
			}
			else if ((int)status == VI_ERROR_TMO)
			{
				this.m_statusTextBox.Text = "A timeout occured while attempting to communicate with the instrument.";
			}
			else if ((int)status == VI_ERROR_CONN_LOST)
			{
				this.m_statusTextBox.Text = "The connection to the resource was lost.";
			}
			else
			{
				this.m_statusTextBox.Text = exception.Message;
			}
		}
		#endregion

		#region Property:SupportDelegate
		/// <summary>
		/// SupportDelegate property.
		/// </summary>
		public DetermineSupportDelegate SupportDelegate
		{
			set
			{
				// Left null, validation skips the support check and depends only on opening the
				// connection.
				m_supportDelegate = value;
			}
		}
		#endregion
		#region Method:UpdateAddressFromControls
		private void UpdateAddressFromControls()
		{
			if (this.m_gpibRadioButton.Checked)
			{
				short boardIndex = (short)this.m_gpibBoardIndexNumericUpDown.Value;
				short primaryAddress = (short)this.m_gpibPrimaryAddressNumericUpDown.Value;
				short secondaryAddress = (short)this.m_gpibSecondaryAddressNumericUpDown.Value;

				// Board 0 and primary 5 give "GPIB0::5::INSTR", and a nonzero secondary 3 gives
				// "GPIB0::5::3::INSTR"; secondary 0 is left out.
				m_address = "GPIB" + boardIndex + "::" + primaryAddress;
				if (0 != secondaryAddress)
				{
					m_address += "::" + secondaryAddress;
				}
				m_address += "::INSTR";
			}
			else if (this.m_tcpipRadioButton.Checked)
			{
				// The text box content is used as typed, so host "x" gives "TCPIP0::x::INSTR".
				m_address = "TCPIP0::" + this.m_tcpipAddressTextBox.Text;
				m_address += "::INSTR";
			}

			// Also reached when neither radio button is checked, and then the stored address is
			// only passed through VisaResourceName again.
			VisaResourceName rn = new VisaResourceName(m_address);
			m_address = rn.ToString();
		}
		#endregion
		#region Method:UpdateControlsFromAddress
		private void UpdateControlsFromAddress()
		{
			VisaResourceName rn = new VisaResourceName(m_address);

			// Addresses of other interface types leave the controls untouched. Setting Checked
			// raises the CheckedChanged handlers, which enable the matching group box.
			if (rn.InterfaceType == VisaInterfaceType.GpibInterface)
			{
				this.m_gpibRadioButton.Checked = true;
				this.m_gpibBoardIndexNumericUpDown.Value = rn.InterfaceNumber;
				this.m_gpibPrimaryAddressNumericUpDown.Value = rn.GpibPrimaryAddress;
				this.m_gpibSecondaryAddressNumericUpDown.Value = rn.GpibSecondaryAddress;
			}
			else if (rn.InterfaceType == VisaInterfaceType.TcpipInterface)
			{
				this.m_tcpipRadioButton.Checked = true;
				this.m_tcpipAddressTextBox.Text = rn.TcpipHostAddress;
			}
		}
		#endregion
		#region Delegate:DetermineSupportDelegate
		/// <summary>
		/// Returns null when the instrument at the address is supported, otherwise a message for
		/// the status box.
		/// </summary>
		public delegate string DetermineSupportDelegate(string address);
		#endregion
	}
}
