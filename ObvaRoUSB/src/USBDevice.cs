using System;
using System.Threading;
using ObvaRo.Util;

namespace ObvaRo.USB
{
	/// <summary>
	/// A unit on USB: "Ezusb-N" on the EZ-USB driver, or a name from CyUSBWrapper ("RRUSB-n" on the
	/// RRUSBDRV driver, "CyUSB-n" on CYUSBDRV).
	/// </summary>
	public class USBDevice
	{
		protected DriverWrapper driver;
		protected Mutex endPoint0 = new Mutex();
		protected DeviceInfo.HWTypes hwType;

		/// <summary>
		/// Raised with DownloadEventArgs as each record of DownloadFirmware is written.
		/// </summary>
		public event EventHandler DownloadProgress;

		public USBDevice(string devName)
		{
			if (devName.StartsWith("Ezusb-"))
				driver = new DriverWrapperI(devName);
			else
				driver = new DriverWrapperII(devName, devName.StartsWith("RRUSB"));
			hwType = DeviceInformation.HWType;
		}

		public static USBDevice GetInstance(string name)
		{
			return new USBDevice(name);
		}

		public string DeviceName
		{
			get{return driver.GetDeviceName();}
		}

		public string PortName
		{
			get
			{
				DriverWrapperII driverII = driver as DriverWrapperII;
				return driverII != null ? driverII.GetPortName() : driver.GetDeviceName();
			}
		}

		public USBDeviceInfo DeviceInformation
		{
			get
			{
				endPoint0.WaitOne();
				try
				{
					return new USBDeviceInfo(driver);
				}
				finally
				{
					endPoint0.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// Writes the data records into the unit's RAM with the 8051 held in reset, up to the end
		/// record.
		/// </summary>
		public void DownloadFirmware(IntelHexRecord[] records)
		{
			endPoint0.WaitOne();
			try
			{
				driver.Reset_8051(1);
				for (int i = 0; i < records.Length && records[i].Type != 1; i++)
				{
					if (records[i].Type == 0)
						driver.FirmwareDownload(records[i].Data, records[i].Address, records[i].Length);
					if (DownloadProgress != null)
						DownloadProgress(this, new DownloadEventArgs(i * 100 / records.Length, false, null));
				}
				driver.Reset_8051(0);
			}
			finally
			{
				endPoint0.ReleaseMutex();
			}
		}

		/// <summary>
		/// One record of an Intel HEX image: type 0 is data, type 1 the end.
		/// </summary>
		public class IntelHexRecord
		{
			public IntelHexRecord(uint length, ushort address, byte type, byte[] data)
			{
				Length = length;
				Address = address;
				Type = type;
				Data = data;
			}

			public uint Length { get; }

			public ushort Address { get; }

			public byte Type { get; }

			public byte[] Data { get; }
		}
	}

	public class VendorRequestFailedException : Exception
	{
		public VendorRequestFailedException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
