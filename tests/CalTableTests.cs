using Agilent.SYVOTOR.Hardware;
using Agilent.SYVOTOR.Instrument;
using Xunit;

namespace Tests
{
	public class CalTableTests
	{
		private const string FileName = "IQImbalanceCal";
		private static readonly double[] s_frequencies = { 0, 1, 2 };

		private static SignalGenerator NewGenerator()
		{
			SignalGenerator sg = new SignalGenerator(StandIn.Address);
			new IQImbalanceCalTable(sg).Clear();
			return sg;
		}

		private static IQImbalanceCalTable WriteTable(SignalGenerator sg)
		{
			IQImbalanceCalTable table = new IQImbalanceCalTable(sg);
			table.Add(1, 0, s_frequencies, new double[] { 9, 9, 9 }, new double[] { 9, 9, 9 }, 1);
			table.Add(1, 0, s_frequencies, new double[] { 1, 3, 5 }, new double[] { 0.5, 0.5, 0.5 }, 1);
			table.Add(2, -1, s_frequencies, new double[] { 2, 2, 2 }, new double[] { 0, -1, -2 }, 1);
			table.Write();
			return table;
		}

		private static int CatalogCount(SignalGenerator sg)
		{
			return sg.GetCatalog(SignalGenerator.CatalogType.Binary).Count;
		}

		private static void AssertCoefficients(double[] expected, float[] actual)
		{
			Assert.Equal(expected.Length, actual.Length);
			for (int i = 0; i < expected.Length; ++i)
			{
				// Coefficients come back as float, so each one is compared after rounding both
				// sides to four decimal places.
				Assert.Equal(expected[i], actual[i], 4);
			}
		}

		[Fact]
		public void Written_table_is_read_back_with_the_fitted_coefficients()
		{
			SignalGenerator sg = NewGenerator();
			WriteTable(sg);

			IQImbalanceCalTable read = new IQImbalanceCalTable(sg);
			AssertCoefficients(new double[] { 1, 2 }, read.Find(1, 0).MagnitudeCoefficients);
			AssertCoefficients(new double[] { 0.5, 0 }, read.Find(1, 0).PhaseCoefficients);
			AssertCoefficients(new double[] { 2, 0 }, read.Find(2, -1).MagnitudeCoefficients);
			AssertCoefficients(new double[] { 0, -1 }, read.Find(2, -1).PhaseCoefficients);
			// Band 2 with attenuator 0 was never added, so Find gives null.
			Assert.Null(read.Find(2, 0));
		}

		[Fact]
		public void With_persistence_off_nothing_is_written_or_read()
		{
			SignalGenerator sg = NewGenerator();
			sg.PersistCalibrationData = false;
			WriteTable(sg);
			Assert.Equal(0, CatalogCount(sg));

			sg.PersistCalibrationData = true;
			WriteTable(sg);
			sg.PersistCalibrationData = false;
			Assert.Null(new IQImbalanceCalTable(sg).Find(1, 0));
		}

		[Fact]
		public void Clear_empties_the_table_and_deletes_its_file()
		{
			SignalGenerator sg = NewGenerator();
			IQImbalanceCalTable table = WriteTable(sg);
			// Both keys go into a single file, so the catalog holds one entry.
			Assert.Equal(1, CatalogCount(sg));

			table.Clear();
			Assert.Null(table.Find(1, 0));
			Assert.Equal(0, CatalogCount(sg));
		}

		[Fact]
		public void A_missing_mismatched_or_truncated_file_reads_as_an_empty_table()
		{
			SignalGenerator sg = NewGenerator();
			Assert.Null(new IQImbalanceCalTable(sg).Find(1, 0));

			WriteTable(sg);
			byte[] file = sg.ReadBlock(":MMEMory:DATA? \"" + FileName + "\"");
			// The file starts with its own name; changing one letter of it leaves a valid file whose
			// stored name differs.
			byte[] renamed = (byte[])file.Clone();
			renamed[1] = (byte)'X';
			sg.WriteBlock(":MMEMory:DATA \"" + FileName + "\", ", renamed);
			Assert.Null(new IQImbalanceCalTable(sg).Find(1, 0));

			byte[] truncated = new byte[file.Length - 1];
			System.Array.Copy(file, truncated, truncated.Length);
			sg.WriteBlock(":MMEMory:DATA \"" + FileName + "\", ", truncated);
			Assert.Null(new IQImbalanceCalTable(sg).Find(1, 0));
		}
	}
}
