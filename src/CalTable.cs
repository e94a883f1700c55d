/*
 * Keeps calibration entries in a Hashtable and stores them as one binary file in the signal
 * generator's memory, moved whole by block transfers. Subclasses supply blank key and value
 * objects that load and save their own fields. The file holds the file name, a format version and
 * the entry count, then each key followed by its value. IQImbalanceCalTable reads the file lazily
 * on its first Add or Find and fills entries with polynomial coefficients from LeastSquaresFit.
 * Nothing goes back to the instrument until Write is called.
 */
using System;
using System.Collections;
using System.IO;
using Agilent.TMFramework;
using Agilent.TMFramework.InstrumentIO;
using Agilent.SYVOTOR.Instrument;

namespace Agilent.SYVOTOR.Hardware
{
	/// <summary>
	/// A table entry's key; it also serves as the Hashtable key, so it overrides Equals and
	/// GetHashCode.
	/// </summary>
	internal interface ICalTableKey
	{
		/// <summary>
		/// Load must consume exactly the bytes Save wrote, in the same order, because every key and
		/// value is read back-to-back from one stream; version is the number stored in the file
		/// header.
		/// </summary>
		void Load(BinaryReader reader, int version);
		void Save(BinaryWriter writer);
	}

	internal interface ICalTableValue
	{
		void Load(BinaryReader reader, int version);
		void Save(BinaryWriter writer);
	}

	internal abstract class CalTable
	{
		protected Hashtable m_entries = new Hashtable();
		protected bool m_initialized = false;
		protected SignalGenerator m_sg = null;
		protected string m_filename = null;

		public CalTable(SignalGenerator sg)
		{
			m_sg = sg;
		}

		abstract protected ICalTableKey NewKey();
		abstract protected ICalTableValue NewValue();

		public void Read()
		{
			// Set before any early return, so with persistence off or no file present the table
			// stays empty and Add and Find do not call Read again.
			m_initialized = true;

			m_entries.Clear();

			if (!m_sg.PersistCalibrationData)
			{
				return;
			}

			if (! PersistentFileExists())
			{
				return;
			}

			try
			{
				byte[] bytes = m_sg.ReadBlock(":MMEMory:DATA? \"" + m_filename + "\"");
				MemoryStream stream = new MemoryStream(bytes);
				BinaryReader reader = new BinaryReader(stream);

				string name = reader.ReadString();

				// A file whose stored name differs from m_filename is ignored, which leaves the
				// table empty.
				if (name != m_filename)
				{
					reader.Close();
					return;
				}
	
				int version = reader.ReadInt32();

				int count = reader.ReadInt32();

				for (int i = 0; i < count; ++i)
				{
					ICalTableKey key = NewKey();
					ICalTableValue value = NewValue();

					key.Load(reader, version);
					value.Load(reader, version);

					// Hashtable.Add throws on a duplicate key, and that throw, like any read or
					// parse failure, ends in the catch below.
					m_entries.Add(key, value);
				}

				reader.Close();
			}
			catch
			{
				// A failed or partial read drops every entry instead of keeping part of the table.
				m_entries.Clear();
			}
		}

		public void Write()
		{
			if (!m_sg.PersistCalibrationData)
			{
				return;
			}
		
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			
			writer.Write(m_filename);
			// The version written here is the one Read passes to every Load.
			writer.Write(1);
			writer.Write(m_entries.Count);

			IDictionaryEnumerator enumerator = m_entries.GetEnumerator();

			while (enumerator.MoveNext())
			{
				ICalTableKey key = (ICalTableKey)enumerator.Key;
				ICalTableValue value = (ICalTableValue)enumerator.Value;

				key.Save(writer);
				value.Save(writer);
			}

			writer.Close();
			byte[] bytes = stream.ToArray();

			m_sg.WriteBlock(":MMEMory:DATA \"" + m_filename + "\", ", bytes);
		}

		/// <summary>
		/// Unlike Read and Write, this does not check PersistCalibrationData; the file is deleted
		/// whenever the catalog lists it.
		/// </summary>
		public void Clear()
		{
			m_entries.Clear();

			if (PersistentFileExists())
			{
				m_sg.Delete(m_filename);
			}
		}

		private bool PersistentFileExists()
		{
			System.Collections.Specialized.ListDictionary catalog =
				m_sg.GetCatalog(SignalGenerator.CatalogType.Binary);

			return catalog.Contains(m_filename);
		}

		/// <summary>
		/// Fits a degree-n polynomial through the normal equations: X has one row per power 0..n
		/// and one column per sample, so X·Xᵀ is (n+1)×(n+1) and X·Y is (n+1)×1. Example: n = 1, x
		/// = {0,1,2}, y = {1,3,5} gives X·Xᵀ = [[3,3],[3,5]], X·Y = [9,13] and coefficients {1, 2},
		/// constant term first.
		/// </summary>
		protected float[] LeastSquaresFit(double[] x, double[] y, ushort n)
		{
			int count = x.Length;

			Matrix X = new Matrix(n + 1, count);
			Matrix Y = new Matrix(count, 1);

			for (int i = 0; i < count; ++i)
			{
				X[0, i] = 1.0;

				for (int j = 1; j <= n; ++j)
				{
					X[j, i] = Math.Pow(x[i], j);
				}

				Y[i, 0] = y[i];
			}

			Matrix XTX = X * X.Transpose();
			Matrix XTY = X * Y;

			Matrix SInv = XTX.Inverse();

			Matrix B = SInv * XTY;

			float[] a = new float[n + 1];

			for (int i = 0; i <= n; ++i)
			{
				a[i] = (float)B[i, 0].Real;
			}

			return a;
		}
	}

	/// <summary>
	/// IQ imbalance corrections: for each band and attenuator, magnitude and phase fitted over
	/// frequency.
	/// </summary>
	internal class IQImbalanceCalTable : CalTable
	{
		public IQImbalanceCalTable(SignalGenerator sg) : base(sg)
		{
			m_filename = "IQImbalanceCal";
		}

		protected override ICalTableKey NewKey()
		{
			return new IQImbalanceCalTableKey();
		}

		protected override ICalTableValue NewValue()
		{
			return new IQImbalanceCalTableValue();
		}

		public void Add(short band, short attenuator, double[] frequencies, double[] beta, double[] theta, ushort order)
		{
			if (!m_initialized)
			{
				Read();
			}

			// Assigning through the indexer replaces any earlier entry for the same band and
			// attenuator; beta and theta each get order + 1 coefficients.
			m_entries[new IQImbalanceCalTableKey(band, attenuator)] = new IQImbalanceCalTableValue(
				LeastSquaresFit(frequencies, beta, order), LeastSquaresFit(frequencies, theta, order));
		}

		public IQImbalanceCalTableValue Find(short band, short attenuator)
		{
			if (!m_initialized)
			{
				Read();
			}

			// Returns null when no entry matches.
			return (IQImbalanceCalTableValue)m_entries[new IQImbalanceCalTableKey(band, attenuator)];
		}
	}

	internal class IQImbalanceCalTableKey : ICalTableKey
	{
		public IQImbalanceCalTableKey(short band, short attenuator)
		{
			m_band = band;
			m_attenuator = attenuator;
		}

		public IQImbalanceCalTableKey()
		{
		}

		public void Load(BinaryReader reader, int version)
		{
			m_band = reader.ReadInt16();
			m_attenuator = reader.ReadInt16();
		}

		public void Save(BinaryWriter writer)
		{
			writer.Write(m_band);
			writer.Write(m_attenuator);
		}

		public override bool Equals(object obj)
		{
			if ((obj == null) || (GetType() != obj.GetType()))
			{
				return false;
			}

			IQImbalanceCalTableKey that = (IQImbalanceCalTableKey)obj;

			if (m_band != that.m_band)
			{
				return false;
			}

			if (m_attenuator != that.m_attenuator)
			{
				return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			// Band goes in the upper 16 bits, and masking the attenuator keeps a negative value's
			// sign bits off them: band 2 with attenuator -1 gives 0x0002FFFF.
			return (m_band << 16) | (m_attenuator & 0xFFFF);
		}

		private short m_band;
		private short m_attenuator;
	}

	internal class IQImbalanceCalTableValue : ICalTableValue
	{
		public IQImbalanceCalTableValue(float[] aBeta, float[] aTheta)
		{
			// Copies, so a caller can reuse its arrays without changing a stored entry; the
			// properties below return the stored arrays themselves.
			m_aBeta = (float[])aBeta.Clone();
			m_aTheta = (float[])aTheta.Clone();
		}

		public IQImbalanceCalTableValue()
		{
		}

		public void Load(BinaryReader reader, int version)
		{
			int betaCount = reader.ReadByte();
			m_aBeta = new float[betaCount];

			for (int i = 0; i < betaCount; ++i)
			{
				m_aBeta[i] = reader.ReadSingle();
			}

			int thetaCount = reader.ReadByte();
			m_aTheta = new float[thetaCount];

			for (int i = 0; i < thetaCount; ++i)
			{
				m_aTheta[i] = reader.ReadSingle();
			}
		}

		public void Save(BinaryWriter writer)
		{
			// Each count is one byte, so an array needs at most 255 coefficients to read back at
			// the same length.
			writer.Write((byte)m_aBeta.Length);
			for (int i = 0; i < m_aBeta.Length; ++i)
			{
				writer.Write(m_aBeta[i]);
			}

			writer.Write((byte)m_aTheta.Length);
			for (int i = 0; i < m_aTheta.Length; ++i)
			{
				writer.Write(m_aTheta[i]);
			}
		}

		public float[] MagnitudeCoefficients
		{
			get { return m_aBeta; }
		}

		public float[] PhaseCoefficients
		{
			get { return m_aTheta; }
		}

		private float[] m_aBeta;
		private float[] m_aTheta;
	}
}
