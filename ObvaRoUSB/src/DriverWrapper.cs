/*
 * Gives managed code access to a USB device through a common interface and two classes that
 * implement it. DriverWrapperII does the work. Each call builds a standard GET_DESCRIPTOR or
 * vendor control request, runs it through EP0_Transfer with a buffer from NativeMethods, and
 * checks the returned status. It then copies the result into a managed byte array and frees the
 * buffer in a finally block. Construction stores the device name, a device number parsed from it,
 * a native copy of one of two driver GUIDs and a port. Dispose(true) closes the driver and frees
 * that GUID copy.
 */
namespace ObvaRo.USB;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Descriptors and vendor-request results come back as byte arrays, except GetStringDescriptors,
/// which returns an array of strings.
/// </summary>
[ComVisible(false)]
public interface DriverWrapper
{
    Array GetDeviceDescriptor();

    Array GetConfigDescriptor();

    Array GetStringDescriptors(byte noDesc);

    void FirmwareDownload(byte[] data, ushort offset, uint dataSize);

    System.Array VendorRequestIn(Byte request, ushort value, ushort index, uint bSize);

    /// <summary>
    /// The caller owns the buffer behind data, which must hold at least dataSize bytes for the
    /// transfer to read.
    /// </summary>
    unsafe void VendorRequestOut(Byte request, ushort value, Byte* data, uint dataSize);

    System.Array BulkIn(int pipeNo);

    void BulkOut(Byte[] data, uint dataSize, int pipeNo);

    void Reset_8051(Byte reset);

    void ResetPipe(int pipeNo);

    void AbortPipe(int pipeNo);

    void CloseDriver();

    String GetDeviceName();
}

[ComVisible(false)]
public partial class DriverWrapperI : DriverWrapper, IDisposable
{
    protected string devName;

    protected static String BuildMessage(String p1, String p2)
    {
        System.Text.StringBuilder msg = new System.Text.StringBuilder();
        msg.Append(p1);
        msg.Append(p2);

        return msg.ToString ();
    }

    /// <summary>
    /// Copies len bytes one at a time into a new managed array, so len 0 gives an empty array. The
    /// pointer must cover len readable bytes.
    /// </summary>
    protected static unsafe System.Array UnmanagedToManagedByte (byte *data, uint len)
    {
        uint idx;
        byte[] managedData;

        managedData = new Byte[len];

        for (idx = 0; idx < len; idx++)
        {
            managedData[idx] = *(data + idx);
        }

        return managedData;
    }

    public DriverWrapperI (String initDevName)
    {
        this.devName = initDevName;
    }

    // IDisposable-related unmanaged resource-disposing code
    private void DisposeUnmanaged ()
    {
    }

    public virtual void CloseDriver()
    {
    }

    /// <summary>
    /// Opens a handle for the named device and closes it at once, so nothing is kept open; the call
    /// works only as a probe.
    /// </summary>
    public static unsafe void CheckDevice (String devName)
    {
        void *devHndl = bOpenDriver(devName);
        NativeMethods.CloseHandle(devHndl);
    }

    public virtual String GetDeviceName()
    {
        return this.devName;
    }

    /// <summary>
    /// Reads string descriptors at indices 1 to noDesc and skips index 0, which USB uses for the
    /// language ID table. For example, noDesc 3 gives the strings at indices 1, 2 and 3, and noDesc
    /// 0 gives an empty array.
    /// </summary>
    public virtual System.Array GetStringDescriptors(byte noDesc)
    {
        int i;
        System.Collections.ArrayList outStrs;

        outStrs = new System.Collections.ArrayList (noDesc);

        for (i = 1; i <= noDesc; i++)
        {
            outStrs.Add(this.GetStringDescriptor((byte)i));
        }

        return outStrs.ToArray();
    }

    // IDispose-related
    protected virtual void Dispose (bool disposing)
    {
		// Work runs only when disposing is true, and DisposeUnmanaged here does nothing.
		if (disposing)
		{ 
			DisposeUnmanaged ();
		}
	}
 		  		
    //IDisposable
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

[ComVisible(false)]
public partial class DriverWrapperII : DriverWrapper, IDisposable
{
    /// <summary>
    /// The constructor picks one of these two GUIDs by its rrDev flag and copies it into instGuid.
    /// </summary>
    protected static Guid RRUSBDRV_GUID;
    protected static Guid CYUSBDRV_GUID;
    /// <summary>
    /// Static and shared by every instance; the static constructor sets it to 2.
    /// </summary>
    protected static int USB_VendorReq_Timeout;

    protected enum DescriptorType : byte
    {
        Device			= 0x01,
        Config			= 0x02,
        String			= 0x03,
        Interface		= 0x04,
        EndPoint		= 0x05
    }

    /// <summary>
    /// These values match the type field of the USB bmRequestType byte: 0 for standard and 2 for
    /// vendor requests.
    /// </summary>
    protected enum RequestType : byte
    {
        Standard		= 0x00,
        Vendor			= 0x02
    }

    /// <summary>
    /// Out is host-to-device and In is device-to-host, as in the direction bit of bmRequestType.
    /// </summary>
    protected enum RequestDirn : byte
    {
        Out = 0x00,
        In = 0x01
    }

    protected string devName;
    protected int devNumber;
    protected unsafe Guid *instGuid;
    protected string port;

    /// <summary>
    /// Only codes with both top bits set count as errors, so 0 and other codes pass silently. Two
    /// known codes get a specific message, and any other error, such as 0xC0000001, throws with the
    /// code written in decimal.
    /// </summary>
    protected void CheckUSBDStatusError (uint code)
    {
        if ((code & 0xC0000000) == 0xC0000000)
        {
            switch (code)
            {
                case 0xC0000004:
                    throw new Exception ("USB device cannot process the request (USBD_STATUS_STALL_PID).");
                case 0xC0010000:
                    throw new Exception ("Operation cancelled - perhaps not supported by USB device (USBD_STATUS_CANCELED).");
                default:
                    throw new Exception ("Error returned by USB driver call (" + code + ").");
            }
        }
    }

    protected static unsafe System.Array UnmanagedToManagedByte (byte *data, uint len)
    {
        uint idx;
        byte[] managedData;

        managedData = new Byte[len];

        for (idx = 0; idx < len; idx++)
        {
            managedData[idx] = *(data + idx);
        }

        return managedData;
    }

    /// <summary>
    /// Parses the text after the last hyphen, so "dev-12" gives 12. A name with no hyphen gives -1.
    /// Empty or non-numeric text after the hyphen makes Int32.Parse throw.
    /// </summary>
    protected static int ExtractDevNumber (string devName)
    {
        int devNo;
        int hpos;

        hpos = devName.LastIndexOf('-');
        if (hpos < 0)
        {
            devNo = -1;
        }
        else
        {
            devNo = System.Int32.Parse(devName.Remove (0, hpos + 1));
        }

        return (devNo);
    }

    /// <summary>
    /// Asks for up to 64 bytes, so with a 2-byte header and two bytes per character, at most 31
    /// characters come back.
    /// </summary>
    protected unsafe String GetStringDescriptor (byte stringNo)
    {
        String outStr = null;

        byte request;
        ushort value;
        byte *buffer;
        USBStringDescriptor *strDesc;
        char *theStr;
        int descSize;
        uint result;

        request = 0x06;
        // Sets wValue to the descriptor type in the high byte (0x03, string) and the index in the
        // low byte, so string 2 gives 0x0302. The request 0x06 is the standard GET_DESCRIPTOR
        // request.
        value = (ushort)(stringNo + 0x0300);
        descSize = 64;
        buffer = (byte *)NativeMethods.@new((uint)descSize);

        try
        {
            result = this.EP0_Transfer(RequestType.Standard, RequestDirn.In, request, value, 0, buffer, (ushort)descSize);
            // A stall counts as "no such string" and yields an empty string instead of an
            // exception. Any other error goes to CheckUSBDStatusError below.
            if (result == 0xC0000004)
            {
                // Stall - assume this means that no StringDescriptor is there...
                outStr = "";
            }
            else
            {
                this.CheckUSBDStatusError (result);

                strDesc = (USBStringDescriptor *)buffer;
                // A zero length gives an empty string, which also keeps the character count from
                // going negative.
                if (strDesc->bLength > 0)
                {
                    theStr = &(strDesc->bString);
                    // The first byte, bLength, counts the whole descriptor including its 2-byte
                    // header. The character count is therefore bLength/2 - 1, so bLength 10 gives
                    // 4 characters; a bLength past the buffer counts as the buffer's size.
                    outStr = Marshal.PtrToStringUni(new IntPtr (theStr), (Math.Min(strDesc->bLength, descSize) / 2) - 1);
                }
                else
                {
                    outStr = "";
                }
            }
        }
        finally
        {
            NativeMethods.delete (buffer);
        }

        return outStr;
    }

    /// <summary>
    /// Maps pipe numbers to endpoint addresses, where the 0x80 bit marks an IN endpoint. Pipe -1 is
    /// the control endpoint 0x00, pipe 0 is OUT endpoint 1, and pipes 1 to 3 are IN endpoints 1 to
    /// 3. Any other number throws.
    /// </summary>
    protected byte LookupEndPoint (int pipeNo)
    {
        byte endPoint;

        switch (pipeNo)
        {
            case -1:
                endPoint = 0x00;
                break;
            case 0:
                endPoint = 0x01;
                break;
            case 1:
                endPoint = 0x81;
                break;
            case 2:
                endPoint = 0x82;
                break;
            case 3:
                endPoint = 0x83;
                break;
            default:
                throw new Exception("Invalid pipe number for this USB device: " + pipeNo);
        }

        return endPoint;
    }

    public unsafe DriverWrapperII (String initDevName, bool rrDev)
    {
        this.devName = initDevName;
        this.devNumber = ExtractDevNumber (this.devName);

        // 16 bytes is the size of a Guid. A null result is checked before Marshal.Copy writes into
        // it.
        this.instGuid = (Guid *) NativeMethods.malloc(16);
        if (this.instGuid == null)
        {
            throw new Exception ("Unable to allocate memory for GUID.");
        }

        IntPtr dest;
        byte[] src;

        // Guid.ToByteArray gives the 16 bytes that are copied into the native buffer.
        src = (rrDev ? RRUSBDRV_GUID : CYUSBDRV_GUID).ToByteArray();
        dest = new IntPtr(this.instGuid);
        Marshal.Copy (src, 0, dest, 16);
        this.port = GetPort();
    }
	 
    // IDisposable-related unmanaged resource-disposing code
    private unsafe void DisposeUnmanaged ()
    {
        // The driver is closed before the GUID memory is freed. The field is then nulled so the
        // freed pointer is not left in place.
        this.CloseDriver ();
        NativeMethods.free (this.instGuid);
        this.instGuid = null;
    }

    public virtual void CloseDriver()
    {
    }

    public static  void Set_USB_VendorReq_Timeout (int newVal)
    {
        DriverWrapperII.USB_VendorReq_Timeout = newVal;
    }

    public  static  int Get_USB_VendorReq_Timeout ()
    {
        return DriverWrapperII.USB_VendorReq_Timeout;
    }

    public virtual String GetDeviceName()
    {
        return this.devName;
    }

    public virtual String GetPortName()
    {
        return this.port;
    }

    public virtual System.Array GetStringDescriptors(byte noDesc)
    {
        int i;
        System.Collections.ArrayList outStrs;

        outStrs = new System.Collections.ArrayList (noDesc);

        for (i = 1; i <= noDesc; i++)
        {
            outStrs.Add(this.GetStringDescriptor((byte)i));
        }

        return outStrs.ToArray();
    }

    public virtual  unsafe System.Array GetDeviceDescriptor()
    {
        System.Array outArray = null;

        byte request;
        byte descIndex;
        byte *buffer;
        uint result;
        ushort descSize;

        request = 0x06;
        descIndex = 0x0;
        // A standard device descriptor is 18 bytes long.
        descSize = 18;
        buffer = (byte *)NativeMethods.@new(descSize);

        try
        {
            // wValue 0x0100 puts descriptor type 1 (device) in the high byte and index 0 in the
            // low byte.
            result = this.EP0_Transfer (RequestType.Standard, RequestDirn.In, request, (ushort)(0x0100 + descIndex), 0, buffer, descSize);
            this.CheckUSBDStatusError (result);

            outArray = UnmanagedToManagedByte (buffer, descSize);
        }
        finally
        {
            NativeMethods.delete (buffer);
        }

        return outArray;
    }

    public virtual unsafe void FirmwareDownload(byte[] data, ushort offset, uint dataSize)
    {
        byte *buff;
        uint idx;
        uint result;

        buff = (byte *)NativeMethods.@new (dataSize);

        try
        {
            // Copies dataSize bytes from data, which must be at least that long, into native
            // memory for the transfer.
            for (idx = 0; idx < dataSize; idx++)
            {
                *(buff + idx) = data[idx];
            }
            // Sends vendor request 0xa0 with offset as wValue and wIndex 0.
            result = this.EP0_Transfer (RequestType.Vendor, RequestDirn.Out, 0xa0, offset, 0, buff, (ushort)dataSize);
            this.CheckUSBDStatusError (result);
        }
        finally
        {
            NativeMethods.delete (buff);
        }
    }

    public virtual unsafe System.Array VendorRequestIn (Byte request, ushort value, ushort index, uint dataSize)
    {
        byte *data;
        System.Array outData = null;
        uint result;

        data = (byte *)NativeMethods.@new(dataSize);

        try
        {
            // Sends index as wIndex and returns the whole dataSize-byte buffer after the status
            // check.
            result = this.EP0_Transfer (RequestType.Vendor, RequestDirn.In, request, value, index, data, (ushort)dataSize);
            this.CheckUSBDStatusError (result);
            outData = UnmanagedToManagedByte (data, dataSize);
        }
        finally
        {
            NativeMethods.delete (data);
        }

        return outData;
    }

    public virtual unsafe void VendorRequestOut(Byte request, ushort value, Byte *data, uint dataSize)
    {
        uint result;

        // The caller's pointer goes straight to the transfer without a copy, and wIndex is always
        // 0.
        result = this.EP0_Transfer (RequestType.Vendor, RequestDirn.Out, request, value, 0, data, (ushort)dataSize);
        this.CheckUSBDStatusError (result);
    }

    // IDisposable-related unmanaged resource-disposing code
    protected virtual void Dispose (bool disposing)
    {
		if (disposing)
		{ 
			DisposeUnmanaged ();
		}
	}
 		  		
 	//Implementation of IDisposable.
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs once before the first use of DriverWrapperII, so the GUIDs and the default timeout are
    /// set before any constructor reads them.
    /// </summary>
    static DriverWrapperII ()
    {
        RRUSBDRV_GUID = new System.Guid ("EF362F54-8C06-467d-AE23-BDE7828F3C34");
        CYUSBDRV_GUID = new System.Guid("AE18AA60-7F6A-11d4-97DD-00010229B959");

        DriverWrapperII.USB_VendorReq_Timeout = 2;
    }
}
