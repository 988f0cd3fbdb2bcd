/*
 * Requests to EZ-USB units by name go through USBStandIn. Control transfers share ControlTransfer,
 * and IN requests copy the reply from unmanaged memory into a managed array. Any status but
 * success becomes an Exception that names the unit, except a stalled string request, which gives
 * an empty string.
 */
using System;
using System.Runtime.InteropServices;

namespace ObvaRo.USB
{
	// The DriverWrapper members for units on the EZ-USB driver. Each opens the unit, makes one
	// driver call and closes it again.
	public partial class DriverWrapperI
	{
		/// <summary>
		/// Returns a raw handle that the caller must close. A name that cannot be opened throws
		/// here rather than returning null.
		/// </summary>
		protected static unsafe void* bOpenDriver(String devName)
		{
			void* devHndl = USBStandIn.Open(devName);
			if (devHndl == null)
			{
				throw new Exception(BuildMessage("Unable to open USB device: ", devName));
			}
			return devHndl;
		}

		/// <summary>
		/// The finally closes the handle even when the call throws. The call's status is passed
		/// back unchecked, so callers use CheckStatus.
		/// </summary>
		protected unsafe uint OnDevice(Func<IntPtr, uint> call)
		{
			void* devHndl = bOpenDriver(this.devName);
			try
			{
				return call(new IntPtr(devHndl));
			}
			finally
			{
				NativeMethods.CloseHandle(devHndl);
			}
		}

		protected void CheckStatus(uint status)
		{
			if (status != USBStandIn.STATUS_SUCCESS)
			{
				throw new Exception(BuildMessage("Request to " + this.devName + " failed, driver status 0x", status.ToString("X8")));
			}
		}

		protected unsafe uint ControlTransfer(byte requestType, byte request, ushort value, ushort index, byte* buffer, uint length)
		{
			return OnDevice(h => USBStandIn.ControlTransfer((void*)h, requestType, request, value, index, buffer, (ushort)length));
		}

		protected unsafe System.Array ControlIn(byte requestType, byte request, ushort value, ushort index, uint length)
		{
			// The buffer is freed only after UnmanagedToManagedByte has copied it, and it is freed
			// on failure as well.
			byte* buffer = (byte*)NativeMethods.@new(length);
			try
			{
				CheckStatus(ControlTransfer(requestType, request, value, index, buffer, length));
				return UnmanagedToManagedByte(buffer, length);
			}
			finally
			{
				NativeMethods.delete(buffer);
			}
		}

		protected unsafe String GetStringDescriptor(byte stringNo)
		{
			byte* buffer = stackalloc byte[64];
			// 0x80 is a standard IN request and 0x06 is GET_DESCRIPTOR. The high byte of value is
			// the string type 3 and the low byte is the index, so stringNo 2 gives 0x0302.
			uint status = ControlTransfer(0x80, 0x06, (ushort)(0x0300 + stringNo), 0, buffer, 64);
			// A stalled string request means the unit has no such string.
			if (status == USBStandIn.STATUS_STALL)
			{
				return "";
			}
			CheckStatus(status);
			// A string longer than the buffer's 31 characters comes back cut short.
			return buffer[0] > 0 ? Marshal.PtrToStringUni(new IntPtr(buffer + 2), Math.Min((int)buffer[0], 64) / 2 - 1) : "";
		}

		public virtual System.Array GetDeviceDescriptor()
		{
			return ControlIn(0x80, 0x06, 0x0100, 0, 18);
		}

		public virtual System.Array GetConfigDescriptor()
		{
			// The 9-byte header gives wTotalLength, little-endian at offsets 2 and 3. For example,
			// 0x20 and 0x00 give 32, and the second read fetches that many bytes.
			byte[] header = (byte[])ControlIn(0x80, 0x06, 0x0200, 0, 9);
			return ControlIn(0x80, 0x06, 0x0200, 0, (uint)(header[2] + header[3] * 256));
		}

		public virtual unsafe void FirmwareDownload(byte[] data, ushort offset, uint dataSize)
		{
			fixed (byte* buffer = data)
			{
				// Vendor request 0xA0 writes the bytes into RAM at offset. The data stays pinned
				// only for this call.
				VendorRequestOut(0xA0, offset, buffer, dataSize);
			}
		}

		public virtual System.Array VendorRequestIn(Byte request, ushort value, ushort index, uint dataSize)
		{
			return ControlIn(0xC0, request, value, index, dataSize);
		}

		public virtual unsafe void VendorRequestOut(Byte request, ushort value, Byte* data, uint dataSize)
		{
			// 0x40 is a vendor OUT request to the device. The index is always 0.
			CheckStatus(ControlTransfer(0x40, request, value, 0, data, dataSize));
		}

		/// <summary>
		/// 1 holds the CPU in reset and 0 releases it. The byte is passed from the stack by
		/// address.
		/// </summary>
		public virtual unsafe void Reset_8051(Byte reset)
		{
			// 0x7F92 is the EZ-USB CPU control register.
			VendorRequestOut(0xA0, 0x7F92, &reset, 1);
		}

		// The driver numbers the pipes in the order of the interface's endpoints.
		public virtual unsafe System.Array BulkIn(int pipeNo)
		{
			// At most 64 bytes are read. The driver sets *length to the count it moved, so the
			// array can be shorter, or empty.
			byte* buffer = stackalloc byte[64];
			uint* length = stackalloc uint[1];
			*length = 64;
			CheckStatus(OnDevice(h => USBStandIn.BulkTransfer((void*)h, USBStandIn.EndPoints[pipeNo], buffer, length)));
			return UnmanagedToManagedByte(buffer, *length);
		}

		public virtual unsafe void BulkOut(Byte[] data, uint dataSize, int pipeNo)
		{
			fixed (byte* buffer = data)
			{
				// A fixed local cannot be used inside a lambda, so the pointers are first copied
				// into ordinary locals.
				byte* bytes = buffer;
				uint* size = &dataSize;
				CheckStatus(OnDevice(h => USBStandIn.BulkTransfer((void*)h, USBStandIn.EndPoints[pipeNo], bytes, size)));
			}
		}

		public virtual unsafe void ResetPipe(int pipeNo)
		{
			// pipeNo indexes EndPoints inside the call. A value out of range throws
			// IndexOutOfRangeException, and the handle is still closed.
			CheckStatus(OnDevice(h => USBStandIn.ResetPipe((void*)h, USBStandIn.EndPoints[pipeNo])));
		}

		public virtual unsafe void AbortPipe(int pipeNo)
		{
			CheckStatus(OnDevice(h => USBStandIn.AbortPipe((void*)h, USBStandIn.EndPoints[pipeNo])));
		}
	}
}
