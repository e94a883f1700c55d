// Stand-in for the signal generator, a device this project drives: a small SCPI server on
// 127.0.0.1:5025 that keeps binary files in memory and answers the commands that SignalGenerator
// sends. Each connection is served on its own thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SignalGeneratorStandIn
{
	public static class Program
	{
		public const int Port = 5025;
		private const long Capacity = 16L * 1024 * 1024;

		private static Dictionary<string, byte[]> s_files = new Dictionary<string, byte[]>();

		public static void Main(string[] args)
		{
			Start();
			Console.WriteLine("Signal generator stand-in listening on 127.0.0.1:" + Port);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Starts listening and returns; connections are accepted and served on background threads.
		/// </summary>
		public static void Start()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			Thread accept = new Thread(() =>
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			});
			accept.IsBackground = true;
			accept.Start();
		}

		private static void Serve(TcpClient client)
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				string header;
				byte[] block;
				try
				{
					while (ReadMessage(stream, out header, out block))
					{
						byte[] answer = Answer(header, block);
						if (answer != null)
						{
							stream.Write(answer, 0, answer.Length);
						}
					}
				}
				catch (IOException)
				{
				}
			}
		}

		/// <summary>
		/// Reads one message up to its newline. A '#' outside quotes starts a definite-length block,
		/// whose bytes may hold newlines. Returns false at the end of the connection.
		/// </summary>
		private static bool ReadMessage(Stream stream, out string header, out byte[] block)
		{
			StringBuilder text = new StringBuilder();
			bool quoted = false;
			int b;
			block = null;
			while ((b = stream.ReadByte()) != -1 && b != '\n')
			{
				quoted ^= b == '"';
				if (b == '#' && !quoted && block == null)
				{
					int digits = stream.ReadByte() - '0';
					block = ReadExactly(stream, int.Parse(Encoding.ASCII.GetString(ReadExactly(stream, digits))));
				}
				else
				{
					text.Append((char)b);
				}
			}
			header = text.ToString().Trim();
			return b != -1 || header.Length > 0;
		}

		private static byte[] ReadExactly(Stream stream, int count)
		{
			byte[] data = new byte[count];
			for (int done = 0; done < count; )
			{
				int read = stream.Read(data, done, count - done);
				if (read == 0)
				{
					throw new IOException("The connection ended inside a block.");
				}
				done += read;
			}
			return data;
		}

		private static byte[] Answer(string header, byte[] block)
		{
			int space = header.IndexOf(' ');
			string command = (space < 0 ? header : header.Substring(0, space)).ToUpperInvariant();
			string[] parts = header.Split('"');
			string name = parts.Length > 2 ? parts[1] : "";

			lock (s_files)
			{
				switch (command)
				{
					case "*IDN?":
						return Encoding.ASCII.GetBytes("Signal generator stand-in,0,0,1.0\n");
					case ":MMEMORY:DATA":
						s_files[name] = block ?? new byte[0];
						return null;
					case ":MMEMORY:DATA?":
						byte[] data;
						if (!s_files.TryGetValue(name, out data))
						{
							data = new byte[0];
						}
						string length = data.Length.ToString();
						byte[] prefix = Encoding.ASCII.GetBytes("#" + length.Length + length);
						MemoryStream answer = new MemoryStream();
						answer.Write(prefix, 0, prefix.Length);
						answer.Write(data, 0, data.Length);
						answer.WriteByte((byte)'\n');
						return answer.ToArray();
					case ":MMEMORY:CATALOG?":
						// <used>,<free>{,"<name>,<type>,<size>"}: this stand-in keeps only binary files.
						long used = 0;
						StringBuilder entries = new StringBuilder();
						foreach (KeyValuePair<string, byte[]> file in s_files)
						{
							used += file.Value.Length;
							entries.Append(",\"" + file.Key + ",BIN," + file.Value.Length + "\"");
						}
						return Encoding.ASCII.GetBytes(used + "," + (Capacity - used) + entries + "\n");
					case ":MMEMORY:DELETE":
						s_files.Remove(name);
						return null;
				}
			}
			Console.WriteLine("Unknown command: " + header);
			return null;
		}
	}
}
