/*
 * Exercises the EEPROM utility side against the unit list that USBStandIn.Load reads from
 * units.txt. It covers the RAM firmware download with its progress and completion events, the
 * values EEPROMUtilDevice keeps just below the top of the EEPROM, and clearing, programming and
 * verifying the EEPROM. It also checks writing the boot header and finding units by product. The
 * two helpers read and write EEPROM bytes directly through DriverWrapperII with request 0xA2, so a
 * test can plant bytes for a call to find or check what a call left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObvaRo.EEPROMUtil;
using ObvaRo.EEPROMUtil.RAM;
using ObvaRo.ObvaRo3.USB;
using ObvaRo.ObvaRo4.USB;
using ObvaRo.USB;
using ObvaRo.Util;
using Xunit;

namespace ObvaRo.Tests
{
	public class EEPROMUtilTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test starts from a freshly loaded
		/// units.txt, even after an earlier test loaded a different list.
		/// </summary>
		public EEPROMUtilTests()
		{
			USBStandIn.Load("units.txt");
		}

		static byte[] ReadEEPROM(string name, int loc, int len)
		{
			return (byte[])new DriverWrapperII(name, true).VendorRequestIn(0xA2, (ushort)loc, 0, (uint)len);
		}

		static unsafe void WriteEEPROM(string name, int loc, params byte[] data)
		{
			fixed (byte* p = data)
				new DriverWrapperII(name, true).VendorRequestOut(0xA2, (ushort)loc, p, (uint)data.Length);
		}

		[Fact]
		public void FirmwareDownloadWritesTheRAMImageWithProgressThenCompletes()
		{
			FirmwareDownload download = new FirmwareDownload(new USBDevice("RRUSB-1"));
			download.Firmware = new RR3IIFirmware();
			int progress = 0;
			List<DownloadEventArgs> completions = new List<DownloadEventArgs>();
			// Every WriteProgress event is counted; downloading the RR3IIFirmware image must raise
			// more than 100 of them.
			download.WriteProgress += (s, e) => progress++;
			download.DownloadComplete += (s, e) => completions.Add((DownloadEventArgs)e);
			download.DoDownload();
			Assert.True(progress > 100);
			Assert.True(Assert.Single(completions).Success);
			DriverWrapper driver = new DriverWrapperII("RRUSB-1", true);
			// Only data records (type 0) carry bytes; each one is read back with request 0xA0 at
			// its own address and length, and must match what was downloaded.
			foreach (USBDevice.IntelHexRecord record in new RR3IIFirmware().GetFirmware().Where(r => r.Type == 0))
				Assert.Equal(record.Data, driver.VendorRequestIn(0xA0, record.Address, 0, record.Length));
		}

		[Fact]
		public void FirmwareDownloadReportsFailureInItsCompletion()
		{
			FirmwareDownload download = new FirmwareDownload(new USBDevice("RRUSB-1"));
			// The same variable is overwritten by every completion, so each assert below sees the
			// most recent download.
			DownloadEventArgs completion = null;
			download.DownloadComplete += (s, e) => completion = (DownloadEventArgs)e;
			// With no Firmware set, the download still raises a completion, unsuccessful and with
			// no exception as Reason.
			download.DoDownload();
			Assert.False(completion.Success);
			Assert.Null(completion.Reason);

			download.Firmware = new RR3IIFirmware();
			// Firmware is set now, so this second failure comes from reaching the unit, and its
			// Reason message names RRUSB-1.
			USBStandIn.Load(null);
			download.DoDownload();
			Assert.False(completion.Success);
			Assert.Contains("RRUSB-1", completion.Reason.Message);
		}

		[Theory]
		[InlineData("RRUSB-0", 0x2000)]
		[InlineData("RRUSB-1", 0x4000)]
		public void EEPROMUtilDeviceKeepsItsValuesBelowTheTopOfTheEEPROM(string name, int top)
		{
			EEPROMUtilDevice device = new EEPROMUtilDevice(name);
			// A blank EEPROM reads as serial 0 and version 255.255.
			Assert.Equal(0u, device.SerialNo);
			Assert.Equal("255.255", device.ProductVersion.ToString());

			device.SerialNo = 0x12AB34CD;
			Assert.Equal(0x12AB34CDu, device.SerialNo);
			// 0x12AB34CD lands at top−0x10 beginning '1',0,'2',0, so the serial is kept as hex
			// text, two bytes per character, highest digit first.
			Assert.Equal(new byte[] { (byte)'1', 0, (byte)'2', 0 }, ReadEEPROM(name, top - 0x10, 4));
			device.ProductVersion = new VersionInfo(3, 10);
			Assert.Equal("3.10", device.ProductVersion.ToString());
			// The minor part 10 is stored as byte 0x10, one decimal digit per nibble.
			Assert.Equal(new byte[] { 0x03, 0x10 }, ReadEEPROM(name, top - 0x12, 2));
			// 0x01,0xFF planted at top−0x14 reads as 511 (0x01FF), so the count is high byte
			// first; incrementing gives 512, written back as 0x02,0x00.
			WriteEEPROM(name, top - 0x14, 0x01, 0xFF);
			Assert.Equal(511u, device.NoFirmwareUpdates);
			device.IncFirmwareUpdate();
			Assert.Equal(new byte[] { 0x02, 0x00 }, ReadEEPROM(name, top - 0x14, 2));
		}

		[Fact]
		public void FirmwareVersionStopsAtTheFirstZeroByte()
		{
			// units.txt gives RRUSB-0 firmware 3.04FC, and the property must return exactly that
			// text with nothing read past it.
			Assert.Equal("3.04FC", new EEPROMUtilDevice("RRUSB-0").FirmwareVersion);
		}

		[Fact]
		public void ClearProgramAndVerifyTheEEPROM()
		{
			EEPROMUtilDevice device = new EEPROMUtilDevice("RRUSB-1");
			List<DownloadEventArgs> progress = new List<DownloadEventArgs>();
			device.WriteProgress += (s, e) => progress.Add((DownloadEventArgs)e);
			// A byte planted at 0x3000, well past the 100 firmware bytes used below, shows how far
			// ClearEEPROM reaches.
			WriteEEPROM("RRUSB-1", 0x3000, 0x12);
			device.ClearEEPROM();
			// The last progress event of a pass carries -1.
			Assert.Equal(-1, progress.Last().Progress);
			Assert.Equal(new byte[] { 0xFF }, ReadEEPROM("RRUSB-1", 0x3000, 1));
			// A cleared update count reads as 0.
			Assert.Equal(0u, device.NoFirmwareUpdates);

			// Each of the bytes 0..99 equals its own offset, so offset 70 holds 70 until it is
			// overwritten below.
			device.Firmware = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
			device.ProgramFirmware();
			device.VerifyFirmware();
			Assert.False(device.VerifyError);
			Assert.Equal(device.Firmware, ReadEEPROM("RRUSB-1", 0, 100));

			// 0xEE differs from the expected 70, so verify must flag that offset; progress is
			// cleared first so the -1 check refers to this verify alone.
			WriteEEPROM("RRUSB-1", 70, 0xEE);
			progress.Clear();
			device.VerifyFirmware();
			Assert.True(device.VerifyError);
			Assert.Equal("EEPROM value at 70 is incorrect.", device.ErrorMsg);
			Assert.Equal(-1, progress.Last().Progress);
		}

		[Theory]
		[InlineData(DeviceInfo.HWTypes.FX1, 0xC0)]
		[InlineData(DeviceInfo.HWTypes.FX2, 0xB0)]
		public void SetAsRRDeviceWritesTheHeaderForItsType(DeviceInfo.HWTypes hwType, byte first)
		{
			new EEPROMUtilDevice("RRUSB-0").SetAsRRDevice(hwType);
			// Only the first header byte depends on the hardware type; the other four are the same
			// for both.
			Assert.Equal(new byte[] { first, 0x2A, 0x11, 0x01, 0x00 }, ReadEEPROM("RRUSB-0", 0, 5));
		}

		[Fact]
		public void FindTheObvaRo3sAndIrNetBoxesByProduct()
		{
			LocationInfo[] rr3s = ObvaRo3USBImpl.FindObvaRo3s();
			// Only RRUSB-0 and RRUSB-1 are found as ObvaRo3 units, each shown with its port;
			// RRUSB-2 and RRUSB-3 come from the raw ObvaRo4 search instead.
			Assert.Equal(new[] { "RRUSB-0 at USB1-Port3", "RRUSB-1 at USB1-Port4" }, rr3s.Select(l => l.ToString()));
			Assert.Equal("1.07", ((ObvaRo3USBImpl)rr3s[1].GetObvaRo()).FirmwareVersion);
			LocationInfo[] rr4s = ObvaRo4RawUSB.FindRawObvaRo4s();
			Assert.Equal(new[] { "RRUSB-2", "RRUSB-3" }, rr4s.Select(l => ((ObvaRo4USBLocationInfo)l).GetRawUSBDevice().DeviceName));
			Assert.Equal("2.08USB", ObvaRo4RawUSB.GetInstance("RRUSB-3").FirmwareVersion);
		}
	}
}
