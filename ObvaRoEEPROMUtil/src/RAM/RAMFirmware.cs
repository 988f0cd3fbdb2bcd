using static ObvaRo.USB.USBDevice;

namespace ObvaRo.EEPROMUtil.RAM
{
    /// <summary>
    /// Interface to be implemented by all firmware to load into RAM.
    /// </summary>
    public interface RAMFirmware
    {

        /// <summary>
        /// Returns the firmware version as a string.
        /// </summary>
        /// <returns>The firmware version as a string.</returns>
        string GetFirmwareVersion();

        /// <summary>
        /// Returns the firmware as an array of IntelHexRecord objects.
        /// </summary>
        /// <returns>The firmware as an array of IntelHexRecord objects.</returns>
        IntelHexRecord[] GetFirmware();

    }
}
