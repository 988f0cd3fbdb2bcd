using System.Linq;
using ObvaRo.EEPROMUtil;
using ObvaRo.USB.Driver;

namespace ObvaRo.ObvaRo3
{
	/// <summary>
	/// An ObvaRo3 unit.
	/// </summary>
	public interface IObvaRo3
	{
		DeviceInfo DeviceInformation { get; }

		string FirmwareVersion { get; }

		LocationInfo LocationInformation { get; }
	}
}

namespace ObvaRo.ObvaRo3.USB
{
	/// <summary>
	/// An ObvaRo3 on USB: a unit on the RRUSBDRV driver whose product begins "ObvaRo3".
	/// </summary>
	public class ObvaRo3USBImpl : EEPROMUtilDevice, IObvaRo3
	{
		public ObvaRo3USBImpl(string devName) : base(devName)
		{
		}

		public static LocationInfo[] FindObvaRo3s()
		{
			return CyUSBWrapper.FindUSBDevices(true).Select(name => new ObvaRo3USBImpl(name))
				.Where(rr3 => rr3.DeviceInformation.ProductName.StartsWith("ObvaRo3"))
				.Select(rr3 => rr3.LocationInformation).ToArray();
		}

		public static new ObvaRo3USBImpl GetInstance(string name)
		{
			return new ObvaRo3USBImpl(name);
		}

		DeviceInfo IObvaRo3.DeviceInformation
		{
			get{return DeviceInformation;}
		}

		public LocationInfo LocationInformation
		{
			get{return new LocationInfo(this);}
		}
	}
}
