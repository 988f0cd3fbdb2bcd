// STAND-IN: the EZ-USB and FX1 units and the Windows USB drivers that reach them (ezusb, CYUSBDRV,
// RRUSBDRV) cannot be had here. This plain replacement keeps each unit in memory, from one line of
// the text file named by OBVARO_USB_UNITS, and answers the driver calls that DriverWrapperI and
// DriverWrapperII make. It is not the real driver.
//
// A line: driver (ezusb or a driver GUID),port,chip (EZUSB or FX1),manufacturer,product,serial,
// product version,firmware version. Lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ObvaRo.USB
{
	public static unsafe class USBStandIn
	{
		public const uint STATUS_SUCCESS = 0;
		public const uint STATUS_STALL = 0xC0000004;

		/// <summary>
		/// The bulk endpoints of each unit's one interface, in pipe order.
		/// </summary>
		public static readonly byte[] EndPoints = { 0x01, 0x81, 0x82, 0x83 };

		class Unit
		{
			public string Driver, Port;
			public bool FX1;
			public string[] Strings;
			public string FirmwareVersion;
			public byte[] DeviceDescriptor, ConfigDescriptor;
			public byte[] Ram = new byte[0x10000];
			public byte[] Eeprom;
			public Queue<byte> Pipe = new Queue<byte>();
		}

		static List<Unit> units;

		/// <summary>
		/// Replaces the attached units by those of the file (none for null). Memory starts blank.
		/// </summary>
		public static void Load(string path)
		{
			List<Unit> found = new List<Unit>();
			foreach (string line in path == null ? new string[0] : File.ReadAllLines(path))
			{
				if (line.Trim().Length == 0 || line.StartsWith("#"))
					continue;
				string[] f = (line + ",,,,,,,").Split(',');
				Unit unit = new Unit();
				unit.Driver = f[0].Trim();
				unit.Port = f[1].Trim();
				unit.FX1 = f[2].Trim() == "FX1";
				unit.Strings = new string[] { f[3], f[4], f[5] };
				unit.FirmwareVersion = f[7];
				unit.Eeprom = new byte[unit.FX1 ? 0x4000 : 0x2000];
				for (int i = 0; i < unit.Eeprom.Length; i++)
					unit.Eeprom[i] = 0xFF;
				ushort bcdUSB = (ushort)(unit.FX1 ? 0x0200 : 0x0110);
				ushort bcdDevice = ToBCD(f[6]);
				unit.DeviceDescriptor = new byte[] { 18, 0x01, (byte)bcdUSB, (byte)(bcdUSB >> 8), 0xFF, 0xFF, 0xFF, 64,
					0xB4, 0x04, 0x02, 0x10, (byte)bcdDevice, (byte)(bcdDevice >> 8), 1, 2, 3, 1 };
				List<byte> config = new List<byte> { 9, 0x02, 0, 0, 1, 1, 0, 0x80, 50, 9, 0x04, 0, 0, (byte)EndPoints.Length, 0xFF, 0xFF, 0xFF, 0 };
				foreach (byte endPoint in EndPoints)
					config.AddRange(new byte[] { 7, 0x05, endPoint, 0x02, 64, 0, 0 });
				config[2] = (byte)config.Count;
				unit.ConfigDescriptor = config.ToArray();
				found.Add(unit);
			}
			units = found;
		}

		// "3.10" gives 0x0310; an empty version gives 0.
		static ushort ToBCD(string version)
		{
			string[] parts = (version.Trim() + ".").Split('.');
			int major = parts[0].Length > 0 ? int.Parse(parts[0]) : 0;
			int minor = parts[1].Length > 0 ? int.Parse(parts[1]) : 0;
			return (ushort)((major / 10 << 12) | (major % 10 << 8) | (minor / 10 << 4) | (minor % 10));
		}

		static List<Unit> Units
		{
			get
			{
				if (units == null)
					Load(Environment.GetEnvironmentVariable("OBVARO_USB_UNITS"));
				return units;
			}
		}

		static List<Unit> OnDriver(string driver)
		{
			return Units.FindAll(u => string.Equals(u.Driver, driver, StringComparison.OrdinalIgnoreCase));
		}

		static void* Handle(List<Unit> onDriver, int number)
		{
			if (number < 0 || number >= onDriver.Count)
				return null;
			return (void*)GCHandle.ToIntPtr(GCHandle.Alloc(onDriver[number]));
		}

		static Unit UnitOf(void* handle)
		{
			return (Unit)GCHandle.FromIntPtr(new IntPtr(handle)).Target;
		}

		/// <summary>
		/// Opens "Ezusb-N", the N-th unit on the EZ-USB driver; null when there is none.
		/// </summary>
		public static void* Open(string devName)
		{
			int number;
			if (!devName.StartsWith("Ezusb-") || !int.TryParse(devName.Substring(6), out number))
				return null;
			return Handle(OnDriver("ezusb"), number);
		}

		/// <summary>
		/// Opens the N-th unit on the driver of the GUID; null when there is none.
		/// </summary>
		public static void* Open(Guid* driverGuid, int number)
		{
			return Handle(OnDriver((*driverGuid).ToString()), number);
		}

		public static int Count(Guid* driverGuid)
		{
			return OnDriver((*driverGuid).ToString()).Count;
		}

		public static string GetPort(void* handle)
		{
			return UnitOf(handle).Port;
		}

		public static void Close(void* handle)
		{
			GCHandle.FromIntPtr(new IntPtr(handle)).Free();
		}

		/// <summary>
		/// A control transfer on endpoint 0. Bit 7 of requestType is the IN direction.
		/// </summary>
		public static uint ControlTransfer(void* handle, byte requestType, byte request, ushort value, ushort index, byte* buffer, ushort length)
		{
			Unit unit = UnitOf(handle);
			bool dirIn = (requestType & 0x80) != 0;
			lock (unit)
			{
				byte[] reply = null;
				if ((requestType & 0x60) == 0x00 && request == 0x06 && dirIn)
				{
					int type = value >> 8, number = value & 0xFF;
					if (type == 0x01)
						reply = unit.DeviceDescriptor;
					else if (type == 0x02)
						reply = unit.ConfigDescriptor;
					else if (type == 0x03 && number == 0)
						reply = new byte[] { 4, 0x03, 0x09, 0x04 };
					else if (type == 0x03 && number <= 3 && unit.Strings[number - 1].Length > 0)
					{
						byte[] text = Encoding.Unicode.GetBytes(unit.Strings[number - 1]);
						reply = new byte[text.Length + 2];
						reply[0] = (byte)reply.Length;
						reply[1] = 0x03;
						text.CopyTo(reply, 2);
					}
				}
				else if ((requestType & 0x60) == 0x40 && (request == 0xA0 || request == 0xA2))
				{
					byte[] memory = request == 0xA0 ? unit.Ram : unit.Eeprom;
					if (value + length > memory.Length)
						return STATUS_STALL;
					if (dirIn)
						Marshal.Copy(memory, value, new IntPtr(buffer), length);
					else
						Marshal.Copy(new IntPtr(buffer), memory, value, length);
					return STATUS_SUCCESS;
				}
				else if ((requestType & 0x60) == 0x40 && request == 0xB1 && dirIn)
					reply = Encoding.ASCII.GetBytes(unit.FirmwareVersion);
				if (reply == null)
					return STATUS_STALL;
				for (int i = 0; i < length; i++)
					buffer[i] = i < reply.Length ? reply[i] : (byte)0;
				return STATUS_SUCCESS;
			}
		}

		/// <summary>
		/// A bulk transfer: what is sent to 0x01 comes back from 0x81. On return *length holds the
		/// number of bytes moved.
		/// </summary>
		public static uint BulkTransfer(void* handle, byte endPoint, byte* buffer, uint* length)
		{
			Unit unit = UnitOf(handle);
			if (Array.IndexOf(EndPoints, endPoint) < 0)
				return STATUS_STALL;
			lock (unit)
			{
				if (endPoint == 0x01)
				{
					for (uint i = 0; i < *length; i++)
						unit.Pipe.Enqueue(buffer[i]);
					return STATUS_SUCCESS;
				}
				uint count = 0;
				while (endPoint == 0x81 && count < *length && unit.Pipe.Count > 0)
					buffer[count++] = unit.Pipe.Dequeue();
				*length = count;
				return STATUS_SUCCESS;
			}
		}

		/// <summary>
		/// Resetting or aborting a pipe drops the data waiting in it.
		/// </summary>
		public static uint ResetPipe(void* handle, byte endPoint)
		{
			Unit unit = UnitOf(handle);
			if (Array.IndexOf(EndPoints, endPoint) < 0)
				return STATUS_STALL;
			lock (unit)
				unit.Pipe.Clear();
			return STATUS_SUCCESS;
		}

		public static uint AbortPipe(void* handle, byte endPoint)
		{
			return ResetPipe(handle, endPoint);
		}
	}
}
