namespace ObvaRo.USB.Driver
{
	/// <summary>
	/// Names the units on the GUID drivers.
	/// </summary>
	public class CyUSBWrapper
	{
		/// <summary>
		/// "RRUSB-n" for each unit on the RRUSBDRV driver (rrDev), else "CyUSB-n" on CYUSBDRV.
		/// </summary>
		public static string[] FindUSBDevices(bool rrDev)
		{
			string[] names = new string[DriverWrapperII.CountDevices(rrDev)];
			for (int n = 0; n < names.Length; n++)
				names[n] = (rrDev ? "RRUSB-" : "CyUSB-") + n;
			return names;
		}
	}
}
