using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Agilent.TMFramework.InstrumentIO;

namespace Agilent.SYVOTOR.Instrument
{
	/// <summary>
	/// The signal generator, driven with SCPI over the instrument session for its VISA address.
	/// </summary>
	internal class SignalGenerator
	{
		private string m_address;
		private bool m_persistCalibrationData = true;

		public SignalGenerator(string address)
		{
			m_address = address;
		}

		#region Enum:CatalogType
		public enum CatalogType
		{
			Binary
		}
		#endregion
		#region Property:PersistCalibrationData
		/// <summary>
		/// When false, calibration tables are neither written to nor read from the generator.
		/// </summary>
		public bool PersistCalibrationData
		{
			get
			{
				return m_persistCalibrationData;
			}
			set
			{
				m_persistCalibrationData = value;
			}
		}
		#endregion
		#region Method:GetCatalog
		/// <summary>
		/// Lists the files of the given type in the generator's memory, file name to size in bytes.
		/// </summary>
		public ListDictionary GetCatalog(CatalogType type)
		{
			DirectIO io = IOManager.Instance.ProvideDirectIO(m_address);
			io.Write(":MMEMory:CATalog? \"" + type.ToString().ToUpper() + "\"\n");

			// The reply is <used>,<free>{,"<name>,<type>,<size>"}. Every second piece between
			// quotes is one entry; its last two fields are split off from the end, as the name may
			// hold commas.
			string[] pieces = io.ReadLine().Split('"');
			ListDictionary catalog = new ListDictionary();
			for (int i = 1; i < pieces.Length; i += 2)
			{
				string entry = pieces[i];
				int sizeComma = entry.LastIndexOf(',');
				int typeComma = entry.LastIndexOf(',', sizeComma - 1);
				catalog[entry.Substring(0, typeComma)] = long.Parse(entry.Substring(sizeComma + 1));
			}
			return catalog;
		}
		#endregion
		#region Method:ReadBlock
		/// <summary>
		/// Sends the query and reads the definite-length block #&lt;d&gt;&lt;length&gt;&lt;bytes&gt; that
		/// answers it, and the newline after it.
		/// </summary>
		public byte[] ReadBlock(string query)
		{
			DirectIO io = IOManager.Instance.ProvideDirectIO(m_address);
			io.Write(query + "\n");

			if (io.Read(1)[0] != '#')
			{
				throw new InvalidDataException("The answer to " + query + " is not a block.");
			}
			int digits = io.Read(1)[0] - '0';
			int length = int.Parse(Encoding.ASCII.GetString(io.Read(digits)));
			byte[] data = io.Read(length);
			io.ReadLine();
			return data;
		}
		#endregion
		#region Method:WriteBlock
		/// <summary>
		/// Sends the command followed directly by the data as a definite-length block and a newline.
		/// </summary>
		public void WriteBlock(string command, byte[] data)
		{
			string length = data.Length.ToString();
			MemoryStream message = new MemoryStream();
			byte[] header = Encoding.ASCII.GetBytes(command + "#" + length.Length + length);
			message.Write(header, 0, header.Length);
			message.Write(data, 0, data.Length);
			message.WriteByte((byte)'\n');

			IOManager.Instance.ProvideDirectIO(m_address).Write(message.ToArray());
		}
		#endregion
		#region Method:Delete
		public void Delete(string filename)
		{
			IOManager.Instance.ProvideDirectIO(m_address).Write(":MMEMory:DELete \"" + filename + "\"\n");
		}
		#endregion
	}
}
