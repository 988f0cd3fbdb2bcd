/*
 * Requests to units on the GUID drivers. A unit is reached by its number among the units counted
 * on its driver's GUID. Pipe numbers become endpoint addresses through LookupEndPoint before
 * anything is opened, and statuses go through CheckUSBDStatusError.
 */
using System;

namespace ObvaRo.USB
{
	// The DriverWrapper members for units on the GUID drivers (CYUSBDRV, RRUSBDRV): each opens the
	// devNumber-th unit on the driver of instGuid, makes one driver call and closes it again.
	public partial class DriverWrapperII
	{
		/// <summary>
		/// CyUSBWrapper names its units from this count. rrDev selects the RRUSBDRV GUID, and
		/// otherwise CYUSBDRV.
		/// </summary>
		internal static unsafe int CountDevices(bool rrDev)
		{
			Guid guid = rrDev ? RRUSBDRV_GUID : CYUSBDRV_GUID;
			return USBStandIn.Count(&guid);
		}

		protected unsafe uint OnDevice(Func<IntPtr, uint> call)
		{
			// A unit that went away after it was counted opens as null, which throws here.
			void* devHndl = USBStandIn.Open(this.instGuid, this.devNumber);
			if (devHndl == null)
			{
				throw new Exception("Unable to open USB device: " + this.devName);
			}
			try
			{
				return call(new IntPtr(devHndl));
			}
			finally
			{
				NativeMethods.CloseHandle(devHndl);
			}
		}

		protected unsafe uint EP0_Transfer(RequestType type, RequestDirn dirn, byte request, ushort value, ushort index, byte* buffer, ushort length)
		{
			// Direction takes bit 7 and type takes bits 5 and 6. For example, dirn 1 and type 2
			// give 0x80 | 0x40 = 0xC0.
			byte requestType = (byte)(((byte)dirn << 7) | ((byte)type << 5));
			return OnDevice(h => USBStandIn.ControlTransfer((void*)h, requestType, request, value, index, buffer, length));
		}

		protected unsafe String GetPort()
		{
			String port = null;
			// The lambda stores the port in the captured local and returns status 0, so nothing is
			// checked.
			OnDevice(h => { port = USBStandIn.GetPort((void*)h); return 0; });
			return port;
		}

		public virtual unsafe System.Array GetConfigDescriptor()
		{
			ushort descSize = 255;
			byte* buffer = (byte*)NativeMethods.@new(descSize);
			try
			{
				// wTotalLength, at offset 2, is the length of the whole configuration.
				this.CheckUSBDStatusError(this.EP0_Transfer(RequestType.Standard, RequestDirn.In, 0x06, 0x0200, 0, buffer, descSize));
				// The array is cut to wTotalLength, read as a little-endian ushort at offset 2.
				return UnmanagedToManagedByte(buffer, *(ushort*)(buffer + 2));
			}
			finally
			{
				NativeMethods.delete(buffer);
			}
		}

		public virtual unsafe void Reset_8051(Byte reset)
		{
			// 0xE600 is the FX CPU control register.
			this.VendorRequestOut(0xA0, 0xE600, &reset, 1);
		}

		public virtual unsafe System.Array BulkIn(int pipeNo)
		{
			// The endpoint is looked up before the device is opened, so a bad pipe number never
			// opens the unit.
			byte endPoint = LookupEndPoint(pipeNo);
			byte* buffer = stackalloc byte[64];
			uint* length = stackalloc uint[1];
			*length = 64;
			this.CheckUSBDStatusError(OnDevice(h => USBStandIn.BulkTransfer((void*)h, endPoint, buffer, length)));
			return UnmanagedToManagedByte(buffer, *length);
		}

		public virtual unsafe void BulkOut(Byte[] data, uint dataSize, int pipeNo)
		{
			byte endPoint = LookupEndPoint(pipeNo);
			fixed (byte* buffer = data)
			{
				// Fixed locals cannot be captured by a lambda, so plain pointer copies are
				// captured instead.
				byte* bytes = buffer;
				uint* size = &dataSize;
				this.CheckUSBDStatusError(OnDevice(h => USBStandIn.BulkTransfer((void*)h, endPoint, bytes, size)));
			}
		}

		public virtual unsafe void ResetPipe(int pipeNo)
		{
			byte endPoint = LookupEndPoint(pipeNo);
			this.CheckUSBDStatusError(OnDevice(h => USBStandIn.ResetPipe((void*)h, endPoint)));
		}

		public virtual unsafe void AbortPipe(int pipeNo)
		{
			byte endPoint = LookupEndPoint(pipeNo);
			this.CheckUSBDStatusError(OnDevice(h => USBStandIn.AbortPipe((void*)h, endPoint)));
		}
	}
}
