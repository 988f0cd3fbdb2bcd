/*
 * Tests the driver wrappers, unit lookup, USBDevice information, firmware download and
 * FormatConversion against the units USBStandIn loads. Open picks DriverWrapperI for Ezusb names
 * and DriverWrapperII for the rest, so one theory runs the same requests on all three kinds of
 * unit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObvaRo;
using ObvaRo.USB;
using ObvaRo.USB.Driver;
using ObvaRo.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvaRo.Tests
{
	public class USBTests
	{
		public USBTests()
		{
			USBStandIn.Load("units.txt");
		}

		static DriverWrapper Open(string name)
		{
			// The second DriverWrapperII argument is true only for RRUSB names.
			return name.StartsWith("Ezusb") ? (DriverWrapper)new DriverWrapperI(name) : new DriverWrapperII(name, name.StartsWith("RRUSB"));
		}

		[Theory]
		[InlineData("Ezusb-0", "", 0x7F92, "C0000004")]
		[InlineData("RRUSB-0", "ObvaRo3", 0xE600, "STALL")]
		[InlineData("CyUSB-0", "EZ-USB FX1", 0xE600, "STALL")]
		public unsafe void DriverWrapperDoesEveryRequestOnItsUnit(string name, string product, int cpuControl, string stallText)
		{
			DriverWrapper driver = Open(name);
			Assert.Equal(name, driver.GetDeviceName());
			byte[] device = (byte[])driver.GetDeviceDescriptor();
			// A standard USB device descriptor starts with its length, 18, and its type, 1.
			Assert.Equal(new byte[] { 18, 1 }, device.Take(2));
			byte[] config = (byte[])driver.GetConfigDescriptor();
			// Byte 2 is the low byte of the total length, which equals the whole length for a
			// descriptor under 256 bytes.
			Assert.Equal(config.Length, config[2]);
			// After the 9-byte configuration and 9-byte interface descriptors, each 7-byte
			// endpoint descriptor has its address at offset 2, giving offsets 20, 27, 34 and 41:
			// one OUT endpoint (0x01) and three IN.
			Assert.Equal(new byte[] { 0x01, 0x81, 0x82, 0x83 }, Enumerable.Range(0, 4).Select(i => config[20 + 7 * i]));
			object[] strings = (object[])driver.GetStringDescriptors(4);
			// Ezusb-0 reports an empty product string.
			Assert.Equal(product, strings[1]);
			Assert.Equal("", strings[3]);

			driver.FirmwareDownload(new byte[] { 1, 2, 3 }, 0x1000, 3);
			Assert.Equal(new byte[] { 1, 2, 3 }, driver.VendorRequestIn(0xA0, 0x1000, 0, 3));
			byte[] data = { 9, 8 };
			fixed (byte* p = data)
				driver.VendorRequestOut(0xA2, 0x20, p, 2);
			Assert.Equal(data, driver.VendorRequestIn(0xA2, 0x20, 0, 2));
			// The unknown request 0x99 fails, with message text that depends on the wrapper.
			Assert.Contains(stallText, Assert.Throws<Exception>(() => driver.VendorRequestIn(0x99, 0, 0, 1)).Message);

			driver.Reset_8051(1);
			// After Reset_8051(1), the cpuControl address reads back 1 through the same request
			// used for RAM.
			Assert.Equal(new byte[] { 1 }, driver.VendorRequestIn(0xA0, (ushort)cpuControl, 0, 1));

			driver.BulkOut(new byte[] { 5, 6, 7 }, 3, 0);
			// Bytes sent out on pipe 0 come back in on pipe 1.
			Assert.Equal(new byte[] { 5, 6, 7 }, driver.BulkIn(1));
			driver.BulkOut(new byte[] { 5 }, 1, 0);
			driver.ResetPipe(0);
			// ResetPipe on the out pipe and AbortPipe on the in pipe each drop the pending byte.
			Assert.Empty(driver.BulkIn(1));
			driver.BulkOut(new byte[] { 5 }, 1, 0);
			driver.AbortPipe(1);
			Assert.Empty(driver.BulkIn(1));
			((IDisposable)driver).Dispose();
		}

		[Fact]
		public void DriverWrapperIIKnowsItsPortAndRefusesBadPipesAndAbsentUnits()
		{
			using (DriverWrapperII driver = new DriverWrapperII("RRUSB-2", true))
			{
				Assert.Equal("USB1-Port5", driver.GetPortName());
				// Pipe 4 is refused.
				Assert.Throws<Exception>(() => driver.BulkIn(4));
			}
			Assert.Throws<Exception>(() => new DriverWrapperII("RRUSB-4", true));
			// The timeout is static, so it is set back to 2 after the check because the value
			// outlives this test.
			DriverWrapperII.Set_USB_VendorReq_Timeout(5);
			Assert.Equal(5, DriverWrapperII.Get_USB_VendorReq_Timeout());
			DriverWrapperII.Set_USB_VendorReq_Timeout(2);
		}

		[Fact]
		public void DriverWrappersCutALongStringShortAndDriverWrapperIIMayBeDisposedTwice()
		{
			string path = Path.GetTempFileName();
			string product = new string('x', 40);
			// Both the ezusb line and the GUID line carry the same 40-character product name.
			File.WriteAllLines(path, new[] { "ezusb,P1,EZUSB,ObvaRo," + product + ",1,1.0,", "EF362F54-8C06-467d-AE23-BDE7828F3C34,P2,FX1,ObvaRo," + product + ",2,3.0,1.07" });
			USBStandIn.Load(path);
			File.Delete(path);
			// Both wrappers return only the first 31 characters.
			Assert.Equal(product.Substring(0, 31), ((object[])new DriverWrapperI("Ezusb-0").GetStringDescriptors(2))[1]);
			DriverWrapperII driver = new DriverWrapperII("RRUSB-0", true);
			Assert.Equal(product.Substring(0, 31), ((object[])driver.GetStringDescriptors(2))[1]);
			driver.Dispose();
			// The second Dispose must not throw.
			driver.Dispose();
		}

		[Fact]
		public void CheckDeviceThrowsOnlyForAnAbsentUnit()
		{
			DriverWrapperI.CheckDevice("Ezusb-0");
			Assert.Contains("Ezusb-1", Assert.Throws<Exception>(() => DriverWrapperI.CheckDevice("Ezusb-1")).Message);
		}

		[Fact]
		public void FindUSBDevicesNamesTheUnitsOnEachDriver()
		{
			Assert.Equal(new[] { "RRUSB-0", "RRUSB-1", "RRUSB-2", "RRUSB-3" }, CyUSBWrapper.FindUSBDevices(true));
			Assert.Equal(new[] { "CyUSB-0" }, CyUSBWrapper.FindUSBDevices(false));
		}

		[Theory]
		[InlineData("RRUSB-0", "ObvaRo3", "00001234", "3.3", DeviceInfo.HWTypes.EZUSB)]
		[InlineData("RRUSB-1", "ObvaRo3-II", "00002345", "3.0", DeviceInfo.HWTypes.FX1)]
		public void USBDeviceReadsItsInformationFromTheUnit(string name, string product, string serial, string version, DeviceInfo.HWTypes hwType)
		{
			USBDeviceInfo info = USBDevice.GetInstance(name).DeviceInformation;
			Assert.Equal(new object[] { "ObvaRo", product, serial, version, hwType },
				new object[] { info.Company, info.ProductName, info.SerialNo, info.ProductVersion.ToString(), info.HWType });
		}

		[Fact]
		public void DownloadFirmwareWritesTheDataRecordsUpToTheEndRecord()
		{
			USBDevice device = new USBDevice("Ezusb-0");
			List<int> progress = new List<int>();
			device.DownloadProgress += (s, e) => progress.Add(((DownloadEventArgs)e).Progress);
			device.DownloadFirmware(new[] {
				new USBDevice.IntelHexRecord(2, 0x100, 0, new byte[] { 1, 2 }),
				new USBDevice.IntelHexRecord(2, 0x200, 0, new byte[] { 3, 4 }),
				new USBDevice.IntelHexRecord(0, 0, 1, new byte[1]),
				new USBDevice.IntelHexRecord(2, 0x300, 0, new byte[] { 5, 6 }) });
			// Of the four records, the end record is third: only the two data records before it
			// are written and report progress, 0 and 25 (0/4 and 1/4 of the count), and the record
			// after it is never written, so 0x300 stays 0.
			Assert.Equal(new[] { 0, 25 }, progress);
			DriverWrapper driver = new DriverWrapperI("Ezusb-0");
			Assert.Equal(new byte[] { 1, 2 }, driver.VendorRequestIn(0xA0, 0x100, 0, 2));
			Assert.Equal(new byte[] { 3, 4 }, driver.VendorRequestIn(0xA0, 0x200, 0, 2));
			Assert.Equal(new byte[] { 0, 0 }, driver.VendorRequestIn(0xA0, 0x300, 0, 2));
			// The download leaves the Ezusb cpuControl byte at 0.
			Assert.Equal(new byte[] { 0 }, driver.VendorRequestIn(0xA0, 0x7F92, 0, 1));
		}

		[Fact]
		public void FormatConversionReadsAndWritesHexAndBCD()
		{
			// Lowercase hex digits are accepted, and NumToASCIIHex returns uppercase.
			Assert.Equal(0x4F, FormatConversion.ASCIIHexToNum((byte)'4', (byte)'f'));
			Assert.Equal((byte)'B', FormatConversion.NumToASCIIHex(11));
			Assert.ThrowsAny<Exception>(() => FormatConversion.ASCIIHexToNum(0xFF, (byte)'0'));
			// BCD holds one decimal digit per nibble, so 0x42 and 42 convert both ways; the nibble
			// A is not a digit, so 0x1A gives a FormatException.
			Assert.Equal(42u, FormatConversion.BCDByteToUint(0x42));
			Assert.Equal(0x42, FormatConversion.UintToBCDByte(42));
			Assert.Throws<FormatException>(() => FormatConversion.BCDByteToUint(0x1A));
		}
	}
}
