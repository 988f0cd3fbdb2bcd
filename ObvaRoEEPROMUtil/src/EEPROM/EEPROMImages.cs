// PLACEHOLDERS: the real EEPROM firmware images are not here. Each class below carries its real
// version string and a placeholder image of 256 zero bytes (not 0xFF, so that a write that failed
// shows in verification).
namespace ObvaRo.EEPROMUtil.EEPROM
{
	/// <summary>
	/// ObvaRo3 (EZ-USB) EEPROM firmware: placeholder image.
	/// </summary>
	public class EEPROMRR3Firmware : EEPROMFirmware
	{
		public string GetFirmwareVersion() { return "3.05FC"; }
		public byte[] GetFirmware() { return new byte[256]; }
	}

	/// <summary>
	/// ObvaRo3-II (FX1) EEPROM firmware: placeholder image.
	/// </summary>
	public class EEPROMRR3IIFirmware : EEPROMFirmware
	{
		public string GetFirmwareVersion() { return "1.07"; }
		public byte[] GetFirmware() { return new byte[256]; }
	}

	/// <summary>
	/// irNetBox IP EEPROM firmware: placeholder image.
	/// </summary>
	public class EEPROMRR4Firmware : EEPROMFirmware
	{
		public string GetFirmwareVersion() { return "1.10IP"; }
		public byte[] GetFirmware() { return new byte[256]; }
	}

	/// <summary>
	/// irNetBox USB EEPROM firmware: placeholder image.
	/// </summary>
	public class EEPROMRR4USBFirmware : EEPROMFirmware
	{
		public string GetFirmwareVersion() { return "1.10USB"; }
		public byte[] GetFirmware() { return new byte[256]; }
	}

	/// <summary>
	/// irNetBox-II IP EEPROM firmware: placeholder image.
	/// </summary>
	public class EEPROMRR4IIFirmware : EEPROMFirmware
	{
		public string GetFirmwareVersion() { return "2.10IP"; }
		public byte[] GetFirmware() { return new byte[256]; }
	}

	/// <summary>
	/// irNetBox-II USB EEPROM firmware: placeholder image.
	/// </summary>
	public class EEPROMRR4IIUSBFirmware : EEPROMFirmware
	{
		public string GetFirmwareVersion() { return "2.10USB"; }
		public byte[] GetFirmware() { return new byte[256]; }
	}
}
