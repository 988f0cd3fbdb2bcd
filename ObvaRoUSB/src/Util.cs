using System;

namespace ObvaRo.Util
{
	/// <summary>
	/// Conversions between numbers and the ASCII hex and BCD forms kept in a unit's memory.
	/// </summary>
	public class FormatConversion
	{
		/// <summary>
		/// Two ASCII hex digits to their value; a byte that is no hex digit throws.
		/// </summary>
		public static int ASCIIHexToNum(byte hi, byte lo)
		{
			return Uri.FromHex((char)hi) * 16 + Uri.FromHex((char)lo);
		}

		public static byte NumToASCIIHex(int nibble)
		{
			return (byte)"0123456789ABCDEF"[nibble];
		}

		/// <summary>
		/// A BCD byte to its value; a nibble over 9 throws.
		/// </summary>
		public static uint BCDByteToUint(byte b)
		{
			if ((b >> 4) > 9 || (b & 0x0F) > 9)
				throw new FormatException("Not a BCD byte: " + b);
			return (uint)((b >> 4) * 10 + (b & 0x0F));
		}

		public static byte UintToBCDByte(uint n)
		{
			return (byte)(((n / 10) << 4) | (n % 10));
		}
	}

	public class VersionInfo
	{
		public VersionInfo(uint major, uint minor)
		{
			Major = major;
			Minor = minor;
		}

		public uint Major { get; }

		public uint Minor { get; }

		public override string ToString()
		{
			return Major + "." + Minor;
		}
	}

	/// <summary>
	/// Progress of a download or write (-1 when it has ended), whether it succeeded, and why not.
	/// </summary>
	public class DownloadEventArgs : EventArgs
	{
		public DownloadEventArgs(int progress, bool success, Exception reason)
		{
			Progress = progress;
			Success = success;
			Reason = reason;
		}

		public int Progress { get; }

		public bool Success { get; }

		public Exception Reason { get; }
	}
}
