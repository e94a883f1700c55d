using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Agilent.SYVOTOR.Hardware;
using Agilent.SYVOTOR.Instrument;

namespace Example
{
	/// <summary>
	/// Chooses the generator in the connection dialog, then fits an IQ imbalance calibration table
	/// from a measurement file, writes it to the generator, reads it back and clears it.
	/// Usage: Example.exe measurements.csv [address]
	/// </summary>
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			ConnectionForm form = new ConnectionForm();
			if (args.Length > 1)
			{
				form.Address = args[1];
			}
			form.SupportDelegate = new ConnectionForm.DetermineSupportDelegate(CheckSupport);
			if (form.ShowDialog() != DialogResult.OK)
			{
				return;
			}

			SignalGenerator sg = new SignalGenerator(form.Address);

			// Lines are band,attenuator,frequency,beta,theta; one first-order fit per band and attenuator.
			Dictionary<Tuple<short, short>, List<double[]>> groups = new Dictionary<Tuple<short, short>, List<double[]>>();
			foreach (string line in File.ReadAllLines(args[0]))
			{
				string[] fields = line.Split(',');
				if (fields.Length != 5)
				{
					continue;
				}
				Tuple<short, short> key = Tuple.Create(short.Parse(fields[0]), short.Parse(fields[1]));
				if (!groups.ContainsKey(key))
				{
					groups[key] = new List<double[]>();
				}
				groups[key].Add(new double[] { Number(fields[2]), Number(fields[3]), Number(fields[4]) });
			}

			IQImbalanceCalTable table = new IQImbalanceCalTable(sg);
			foreach (KeyValuePair<Tuple<short, short>, List<double[]>> group in groups)
			{
				double[] frequencies = group.Value.ConvertAll(point => point[0]).ToArray();
				double[] beta = group.Value.ConvertAll(point => point[1]).ToArray();
				double[] theta = group.Value.ConvertAll(point => point[2]).ToArray();
				table.Add(group.Key.Item1, group.Key.Item2, frequencies, beta, theta, 1);
			}
			table.Write();
			PrintCatalog(sg, "after Write");

			IQImbalanceCalTable readBack = new IQImbalanceCalTable(sg);
			foreach (Tuple<short, short> key in groups.Keys)
			{
				IQImbalanceCalTableValue value = readBack.Find(key.Item1, key.Item2);
				Console.WriteLine("band {0}, attenuator {1}: magnitude {2}, phase {3}", key.Item1, key.Item2,
					string.Join(" ", value.MagnitudeCoefficients), string.Join(" ", value.PhaseCoefficients));
			}

			readBack.Clear();
			PrintCatalog(sg, "after Clear");
		}

		/// <summary>
		/// An instrument is supported when it lists its binary catalog; when it cannot, the dialog
		/// shows the exception.
		/// </summary>
		private static string CheckSupport(string address)
		{
			new SignalGenerator(address).GetCatalog(SignalGenerator.CatalogType.Binary);
			return null;
		}

		private static void PrintCatalog(SignalGenerator sg, string when)
		{
			ListDictionary catalog = sg.GetCatalog(SignalGenerator.CatalogType.Binary);
			Console.Write("binary catalog " + when + ":");
			foreach (System.Collections.DictionaryEntry file in catalog)
			{
				Console.Write(" " + file.Key + " (" + file.Value + " bytes)");
			}
			Console.WriteLine(catalog.Count == 0 ? " empty" : "");
		}

		private static double Number(string text)
		{
			return double.Parse(text, CultureInfo.InvariantCulture);
		}
	}
}
