using System.Linq;
using ObvaRo.EEPROMUtil;
using ObvaRo.USB;
using ObvaRo.USB.Driver;

namespace ObvaRo.ObvaRo4.USB
{
	/// <summary>
	/// An irNetBox on USB: a unit on the RRUSBDRV driver whose product begins "irNetBox".
	/// </summary>
	public class ObvaRo4RawUSB : EEPROMUtilDevice
	{
		public ObvaRo4RawUSB(string devName) : base(devName)
		{
		}

		public static LocationInfo[] FindRawObvaRo4s()
		{
			return CyUSBWrapper.FindUSBDevices(true).Select(name => new ObvaRo4RawUSB(name))
				.Where(rr4 => rr4.DeviceInformation.ProductName.StartsWith("irNetBox"))
				.Select(rr4 => new ObvaRo4USBLocationInfo(rr4)).ToArray();
		}

		public static new ObvaRo4RawUSB GetInstance(string name)
		{
			return new ObvaRo4RawUSB(name);
		}
	}

	/// <summary>
	/// Where an irNetBox was found.
	/// </summary>
	public class ObvaRo4USBLocationInfo : LocationInfo
	{
		public ObvaRo4USBLocationInfo(ObvaRo4RawUSB rr4) : base(rr4)
		{
		}

		public USBDevice GetRawUSBDevice()
		{
			return obvaRo;
		}
	}
}
