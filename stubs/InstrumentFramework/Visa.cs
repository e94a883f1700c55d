// Stand-in for the instrument framework's VISA resource names, status codes and exception, written
// for this project from its callers: GPIB and TCPIP instrument names only.
using System;
using System.Text.RegularExpressions;

namespace Agilent.TMFramework.InstrumentIO
{
	public enum VisaStatus
	{
		InvalidResourceName = unchecked((int)0xBFFF000E),
		ResourceNotFound = unchecked((int)0xBFFF0011),
		Timeout = unchecked((int)0xBFFF0015),
		ConnectionLost = unchecked((int)0xBFFF00A6)
	}

	public enum VisaInterfaceType
	{
		GpibInterface,
		TcpipInterface
	}

	public class VisaException : Exception
	{
		private VisaStatus m_errorCode;

		public VisaException(VisaStatus errorCode, string message)
			: base(message)
		{
			m_errorCode = errorCode;
		}

		public VisaStatus ErrorCode
		{
			get { return m_errorCode; }
		}
	}

	public class VisaResourceName
	{
		private static readonly Regex s_gpib =
			new Regex(@"^GPIB(\d{0,2})::(\d{1,2})(?:::(\d{1,2}))?(?:::INSTR)?$", RegexOptions.IgnoreCase);
		/// <summary>
		/// Only a host may follow the board number here, so this stub rejects a name with a LAN
		/// device part, such as TCPIP0::host::inst0::INSTR, as invalid, although VISA accepts such
		/// names.
		/// </summary>
		private static readonly Regex s_tcpip =
			new Regex(@"^TCPIP(\d{0,2})::([^:]+)(?:::INSTR)?$", RegexOptions.IgnoreCase);

		private VisaInterfaceType m_interfaceType;
		private short m_interfaceNumber;
		private short m_gpibPrimaryAddress;
		private short m_gpibSecondaryAddress;
		private string m_tcpipHostAddress;

		public static bool IsValid(string name)
		{
			return name != null && (s_gpib.IsMatch(name) || s_tcpip.IsMatch(name));
		}

		public VisaResourceName(string name)
		{
			if (!IsValid(name))
			{
				throw new VisaException(VisaStatus.InvalidResourceName, "Invalid resource name: " + name);
			}

			Match match = s_gpib.Match(name);
			if (match.Success)
			{
				m_interfaceType = VisaInterfaceType.GpibInterface;
				m_gpibPrimaryAddress = short.Parse(match.Groups[2].Value);
				m_gpibSecondaryAddress = match.Groups[3].Success ? short.Parse(match.Groups[3].Value) : (short)0;
			}
			else
			{
				match = s_tcpip.Match(name);
				m_interfaceType = VisaInterfaceType.TcpipInterface;
				m_tcpipHostAddress = match.Groups[2].Value;
			}

			// The board number is 0 when the name leaves it out.
			m_interfaceNumber = match.Groups[1].Length == 0 ? (short)0 : short.Parse(match.Groups[1].Value);
		}

		public VisaInterfaceType InterfaceType
		{
			get { return m_interfaceType; }
		}

		public short InterfaceNumber
		{
			get { return m_interfaceNumber; }
		}

		public short GpibPrimaryAddress
		{
			get { return m_gpibPrimaryAddress; }
		}

		public short GpibSecondaryAddress
		{
			get { return m_gpibSecondaryAddress; }
		}

		public string TcpipHostAddress
		{
			get { return m_tcpipHostAddress; }
		}

		public override string ToString()
		{
			if (m_interfaceType == VisaInterfaceType.TcpipInterface)
			{
				return "TCPIP" + m_interfaceNumber + "::" + m_tcpipHostAddress + "::INSTR";
			}

			// Secondary address 0 means none and is left out.
			string name = "GPIB" + m_interfaceNumber + "::" + m_gpibPrimaryAddress;
			if (m_gpibSecondaryAddress != 0)
			{
				name += "::" + m_gpibSecondaryAddress;
			}
			return name + "::INSTR";
		}
	}
}
