namespace ObvaRo.EEPROMUtil.EEPROM
{
    /// <summary>
    /// Interface to be implemented by all firmware to go on the EEPROM - is just a convenience so that the utility
    /// program can easily be part of a GUI, otherwise would not need it.
    /// </summary>
    public interface EEPROMFirmware
    {
        /// <summary>
        /// Returns the firmware version as a string.
        /// </summary>
        /// <returns>The firmware version as a string.</returns>
        string GetFirmwareVersion();

        /// <summary>
        /// Returns the firmware as an array of bytes.
        /// </summary>
        /// <returns>The firmware bytes.</returns>
        byte[] GetFirmware();

    }
}
