using System;
using System.Runtime.InteropServices;

namespace ObvaRo.USB
{
	/// <summary>
	/// A USB string descriptor: its length, its type (3) and the UTF-16 text that starts at bString.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct USBStringDescriptor
	{
		public byte bLength;
		public byte bDescriptorType;
		public char bString;
	}

	/// <summary>
	/// Unmanaged memory and handles for the driver wrappers.
	/// </summary>
	public static unsafe class NativeMethods
	{
		public static void* @new(uint size)
		{
			return Marshal.AllocHGlobal((int)size).ToPointer();
		}

		public static void delete(void* memory)
		{
			Marshal.FreeHGlobal(new IntPtr(memory));
		}

		public static void* malloc(uint size)
		{
			return @new(size);
		}

		public static void free(void* memory)
		{
			delete(memory);
		}

		public static void CloseHandle(void* handle)
		{
			USBStandIn.Close(handle);
		}
	}
}
