// Stand-in for the instrument framework's session manager and direct I/O session, written for this
// project from its callers. A TCPIP instrument is reached over TCP on the raw SCPI port 5025 of its
// host; this machine has no GPIB interface, so a GPIB instrument is never found.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Agilent.TMFramework.InstrumentIO
{
	public class IOManager
	{
		private static readonly IOManager s_instance = new IOManager();

		private Dictionary<string, DirectIO> m_sessions = new Dictionary<string, DirectIO>();

		public static IOManager Instance
		{
			get { return s_instance; }
		}

		/// <summary>
		/// Returns the open session for the address, opening one when there is none.
		/// </summary>
		public DirectIO ProvideDirectIO(string address)
		{
			VisaResourceName name = new VisaResourceName(address);
			string key = name.ToString();
			lock (m_sessions)
			{
				DirectIO session;
				if (!m_sessions.TryGetValue(key, out session))
				{
					session = new DirectIO(name);
					m_sessions.Add(key, session);
				}
				return session;
			}
		}

		/// <summary>
		/// Closes and forgets the session for the address, if there is one.
		/// </summary>
		public void Remove(string address)
		{
			string key = new VisaResourceName(address).ToString();
			lock (m_sessions)
			{
				DirectIO session;
				if (m_sessions.TryGetValue(key, out session))
				{
					m_sessions.Remove(key);
					session.Close();
				}
			}
		}
	}

	public class DirectIO
	{
		public const int Port = 5025;
		private const int TimeoutMilliseconds = 2000;

		private TcpClient m_client = new TcpClient();
		private NetworkStream m_stream;

		internal DirectIO(VisaResourceName name)
		{
			if (name.InterfaceType != VisaInterfaceType.TcpipInterface)
			{
				throw new VisaException(VisaStatus.ResourceNotFound, name + ": there is no GPIB interface.");
			}

			try
			{
				m_client.Connect(name.TcpipHostAddress, Port);
			}
			catch (SocketException exception)
			{
				m_client.Close();
				throw new VisaException(VisaStatus.ResourceNotFound, name + ": " + exception.Message);
			}
			m_client.ReceiveTimeout = TimeoutMilliseconds;
			m_client.SendTimeout = TimeoutMilliseconds;
			m_stream = m_client.GetStream();
		}

		public void Write(string text)
		{
			Write(Encoding.ASCII.GetBytes(text));
		}

		public void Write(byte[] data)
		{
			try
			{
				m_stream.Write(data, 0, data.Length);
			}
			catch (IOException exception)
			{
				throw Failure(exception);
			}
		}

		/// <summary>
		/// Reads up to the next newline, which is dropped.
		/// </summary>
		public string ReadLine()
		{
			StringBuilder line = new StringBuilder();
			for (byte b = Read(1)[0]; b != '\n'; b = Read(1)[0])
			{
				line.Append((char)b);
			}
			return line.ToString().TrimEnd('\r');
		}

		public byte[] Read(int count)
		{
			byte[] data = new byte[count];
			for (int done = 0; done < count; )
			{
				int read;
				try
				{
					read = m_stream.Read(data, done, count - done);
				}
				catch (IOException exception)
				{
					throw Failure(exception);
				}
				if (read == 0)
				{
					throw new VisaException(VisaStatus.ConnectionLost, "The instrument closed the connection.");
				}
				done += read;
			}
			return data;
		}

		public void Close()
		{
			m_client.Close();
		}

		private static VisaException Failure(IOException exception)
		{
			SocketException socketException = exception.InnerException as SocketException;
			if (socketException != null && (socketException.SocketErrorCode == SocketError.TimedOut
				|| socketException.SocketErrorCode == SocketError.WouldBlock))
			{
				return new VisaException(VisaStatus.Timeout, "The instrument did not answer in time.");
			}
			return new VisaException(VisaStatus.ConnectionLost, exception.Message);
		}
	}
}
