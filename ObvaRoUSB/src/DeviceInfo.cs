using System;
using ObvaRo.USB;
using ObvaRo.Util;

namespace ObvaRo
{
	/// <summary>
	/// What a unit says of itself.
	/// </summary>
	public class DeviceInfo
	{
		public enum HWTypes { EZUSB, FX1, FX2 }

		public string ProductName { get; protected set; }
		public string Company { get; protected set; }
		public string SerialNo { get; protected set; }
		public VersionInfo ProductVersion { get; protected set; }
		public HWTypes HWType { get; protected set; }
	}

	/// <summary>
	/// Where a unit was found.
	/// </summary>
	public class LocationInfo
	{
		protected USBDevice obvaRo;

		public LocationInfo(USBDevice obvaRo)
		{
			this.obvaRo = obvaRo;
		}

		public object GetObvaRo()
		{
			return obvaRo;
		}

		public override string ToString()
		{
			return obvaRo.DeviceName + " at " + obvaRo.PortName;
		}
	}
}

namespace ObvaRo.USB
{
	/// <summary>
	/// A unit's information as its descriptors give it.
	/// </summary>
	public class USBDeviceInfo : DeviceInfo
	{
		public USBDeviceInfo(DriverWrapper driver)
		{
			byte[] device = (byte[])driver.GetDeviceDescriptor();
			Array strings = driver.GetStringDescriptors(3);
			Company = (string)strings.GetValue(0);
			ProductName = (string)strings.GetValue(1);
			SerialNo = (string)strings.GetValue(2);
			// bcdDevice, at offset 12, is the product version: minor, then major.
			ProductVersion = new VersionInfo(FormatConversion.BCDByteToUint(device[13]), FormatConversion.BCDByteToUint(device[12]));
			// bcdUSB, at offset 2: USB 1.1 is an EZ-USB unit, USB 2.0 an FX1.
			HWType = device[3] < 0x02 ? HWTypes.EZUSB : HWTypes.FX1;
		}
	}
}
