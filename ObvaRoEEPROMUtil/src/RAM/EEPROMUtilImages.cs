// PLACEHOLDERS: the real RAM images of the EEPROM utility firmware are not here. Each class below
// holds one data record of zeros and the end record.
using static ObvaRo.USB.USBDevice;

namespace ObvaRo.EEPROMUtil.RAM
{
	/// <summary>
	/// EEPROM utility firmware for EZ-USB units: placeholder image.
	/// </summary>
	public class EEPROMUtilFirmware : RAMFirmware
	{
		public string GetFirmwareVersion() { return "placeholder"; }
		public IntelHexRecord[] GetFirmware() { return new IntelHexRecord[] { new IntelHexRecord(16, 0, 0, new byte[16]), new IntelHexRecord(0, 0, 1, new byte[1]) }; }
	}

	/// <summary>
	/// EEPROM utility firmware for FX1 units: placeholder image.
	/// </summary>
	public class FX1EEPROMUtilFirmware : RAMFirmware
	{
		public string GetFirmwareVersion() { return "placeholder"; }
		public IntelHexRecord[] GetFirmware() { return new IntelHexRecord[] { new IntelHexRecord(16, 0, 0, new byte[16]), new IntelHexRecord(0, 0, 1, new byte[1]) }; }
	}
}
