using System;
using System.Text;
using ObvaRo.USB;
using ObvaRo.Util;


namespace ObvaRo.EEPROMUtil
{
	/// <summary>
	/// A USB device whose EEPROM can be read, cleared, programmed and verified.
	/// </summary>
	public class EEPROMUtilDevice : USBDevice
	{
		#region Private variables and constants
		//AX211 EEPROM firmware downloading 
		//These are for the AX211 - the FX1 has different values.
		const int VR_AX_EEPROM					= 0xa2;

		//RR3 version request
		internal const int VR_RR3_FW_VERSION		= 0xB1;

		/// <summary>
		/// The FX1 layout sits under 0x4000 and every other type under 0x2000. Clearing, and the
		/// serial, version and update-count slots, are placed relative to whichever top applies.
		/// </summary>
		const int EEPROM_TOP					= 0x2000;
		const int EEPROM_TOP_FX1				= 0x4000;

		/// <summary>
		/// The serial number is 16 bytes ending at the top of memory, 0x1FF0..0x1FFF here. Each
		/// nibble is an ASCII hex digit at an even offset, with zero in the odd bytes between them.
		/// </summary>
		const int SERIAL_NO_LOC					= EEPROM_TOP - 0x10; //starting serial number (4bytes - 16 chars)
		const int SERIAL_NO_LOC_FX1				= EEPROM_TOP_FX1 - 0x10;
		const int PRODUCT_VER_LOC				= EEPROM_TOP - 0x12; //2 bytes
		const int PRODUCT_VER_LOC_FX1			= EEPROM_TOP_FX1 - 0x12;
		/// <summary>
		/// The update count is two bytes, high byte first, just below the product version.
		/// </summary>
		const int NO_FW_LOADS					= EEPROM_TOP - 0x14; //2 bytes
		const int NO_FW_LOADS_FX1				= EEPROM_TOP_FX1 - 0x14;
		#endregion
		#region Public Properties, Functions and Events
		//event to call during programming and clearing of the firmware
		public event EventHandler WriteProgress;

		protected ASCIIEncoding AE = new ASCIIEncoding();

		public EEPROMUtilDevice(string devName):base(devName)
		{
		}

		/// <summary>
		/// The firmware to download
		/// </summary>
		public byte[] Firmware
		{
			get{return firmware;}
			set{firmware = value;}
		}

		/// <summary>
		/// Whether an error occured during verification of the written firmware
		/// </summary>
		public bool VerifyError
		{
			get{return verifyError;}
		}

		/// <summary>
		/// The error message associated with the most recent operation.
		/// </summary>
		public string ErrorMsg
		{
			get{return errorMsg;}
		}
		/// <summary>
		/// The number of times the firmware has been programmed (this may not be reliable!)
		/// </summary>
		public uint NoFirmwareUpdates
		{
			get
			{
				uint loc = NO_FW_LOADS;

				if(this.hwType == DeviceInfo.HWTypes.FX1)
					loc = NO_FW_LOADS_FX1;
				byte[] data = (byte[])ReadEEPROM(loc,2);

				// The two bytes are big-endian, so 0x01,0x02 gives 258. A cleared EEPROM reads
				// 0xFF,0xFF, which gives 65535.
				return (uint)(data[0]*256+data[1]);
			}
		}

		/// <summary>
		/// Increment the count of the number of firmware updates
		/// </summary>
		public void IncFirmwareUpdate()
		{
			
			// Incrementing reads the count first and then writes it back. From 65535 it becomes
			// 65536, which stores as 0x00,0x00.
			uint updates = NoFirmwareUpdates;
			updates++;

			byte[] data = new byte[2];
			// This splits the count high byte first, matching the order NoFirmwareUpdates reads
			// back.
			data[0] = (byte)(updates / 256);
			data[1] = (byte)(updates % 256);

			uint loc = NO_FW_LOADS;

			if(this.hwType == DeviceInfo.HWTypes.FX1)
				loc = NO_FW_LOADS_FX1;

			WriteEEPROM(loc, data);
		}
		
		#region Serial number stuff
		/// <summary>
		/// The serial number contained in the device's EEPROM
		/// </summary>
		public uint SerialNo
		{
			get{
				try
				{
					uint loc = SERIAL_NO_LOC;
					if(this.hwType == DeviceInfo.HWTypes.FX1)
						loc = SERIAL_NO_LOC_FX1;

					byte[] data = (byte[])this.ReadEEPROM(loc, 16);
					// Only the even bytes carry digits. Each pair of digits forms one byte,
					// shifted so the first pair is most significant.
					uint serialNo = 
						(uint)( (FormatConversion.ASCIIHexToNum(data[0], data[2])<<24) +
						((FormatConversion.ASCIIHexToNum(data[4], data[6]))<<16) +
						((FormatConversion.ASCIIHexToNum(data[8], data[10]))<<8) +
						((FormatConversion.ASCIIHexToNum(data[12], data[14]))<<0) );
					return serialNo;
				}
				catch(Exception)
				{
					// Any read or parse failure reports 0, not an exception.
					return 0;
				}
			}
			set
			{
				uint sn = value;

				byte[] strSN = new byte[16];
				for(int i=0; i<strSN.Length; i++)
					strSN[i] = 0;

				// The digits go out most significant nibble first. For example, 0x12AB34CD stores
				// the digits 1,2,A,B,3,4,C,D.
				strSN[0] = FormatConversion.NumToASCIIHex((int)(sn>>28) & 0x0F);
				strSN[2] = FormatConversion.NumToASCIIHex((int)(sn>>24) & 0x0F);
				strSN[4] = FormatConversion.NumToASCIIHex((int)(sn>>20) & 0x0F);
				strSN[6] = FormatConversion.NumToASCIIHex((int)(sn>>16) & 0x0F);
				strSN[8] = FormatConversion.NumToASCIIHex((int)(sn>>12) & 0x0F);
				strSN[10] = FormatConversion.NumToASCIIHex((int)(sn>>8) & 0x0F);
				strSN[12] = FormatConversion.NumToASCIIHex((int)(sn>>4) & 0x0F);
				strSN[14] = FormatConversion.NumToASCIIHex(((int)sn & 0x0F));


				
				uint loc = SERIAL_NO_LOC;
				if(this.hwType == DeviceInfo.HWTypes.FX1)
					loc = SERIAL_NO_LOC_FX1;

				this.WriteEEPROM(loc, strSN);
			}
		}
		#endregion

		/// <summary>
		/// The firmware version number as stored in FLASH memory at the device
		/// </summary>
		public string FirmwareVersion
		{
			get
			{
				System.Array ar;
				uint len;
				try
				{
					endPoint0.WaitOne();
					// At most 64 bytes are requested for the version string.
					len = 64; 
					ar = driver.VendorRequestIn((byte)VR_RR3_FW_VERSION,0,0, len);
				}
				catch(Exception e)
				{
					throw new VendorRequestFailedException("Error sending vendor request (VR_RR3_FW_VERSION): "+e.Message, e);
				}
				finally
				{
					endPoint0.ReleaseMutex();
				}

				//reconstruct the string
				byte[] b = new byte[ar.Length];
				ar.CopyTo(b,0);
				//form the string from the bytes - but only take as far as the terminating zero!!
				int i = 0;
				// The string stops at the first zero byte. If there is none, the whole reply is
				// used.
				for(i=0; i<ar.Length; i++)
				{
					if(b[i] == 0)
						break;
				}

				return new string(AE.GetChars(b)).Substring(0, i);
			}
		}

		/// <summary>
		/// The version number of the device hardware, from EEPROM memory
		/// </summary>
		public VersionInfo ProductVersion
		{
			get
			{
				try
				{
					uint loc = PRODUCT_VER_LOC;
					
					if(this.hwType == DeviceInfo.HWTypes.FX1)
						loc = PRODUCT_VER_LOC_FX1;

					byte[] data = (byte[])this.ReadEEPROM(loc, 2);
					// Each byte is one BCD field, major then minor.
					return new VersionInfo(FormatConversion.BCDByteToUint(data[0]), FormatConversion.BCDByteToUint(data[1]));
				}
				catch(Exception)
				{
					//hardware version - return default (blank eeprom)
					return new VersionInfo(255, 255);
				}
			}
			set
			{
				VersionInfo ver = value;
				byte[] vBCD = new byte[2];
				vBCD[0] = FormatConversion.UintToBCDByte(ver.Major);
				vBCD[1] = FormatConversion.UintToBCDByte(ver.Minor);

				uint loc =PRODUCT_VER_LOC;
				if(this.hwType == DeviceInfo.HWTypes.FX1)
					loc = PRODUCT_VER_LOC_FX1;

				WriteEEPROM(loc, vBCD);
			}
		}

		public void ClearEEPROM()
		{
			byte[] data = new byte[64];
			for(int i=0; i<data.Length; i++)
				data[i] = 0xFF;

			//FX1s have more memory
			int top = EEPROM_TOP;
			if(this.hwType == DeviceInfo.HWTypes.FX1)
				top = EEPROM_TOP_FX1;

			// This fills the whole EEPROM with 0xFF in 64-byte blocks. Progress is the start
			// offset of each block as a percentage, so the last report before completion is below
			// 100.
			for(uint i=0; i<top; i+=(uint)data.Length)
			{
				WriteEEPROM(i, data);
				int progress = (int)((i*100)/top);
				if(WriteProgress!=null)
					WriteProgress(this, new DownloadEventArgs(progress, false, null));
			}
			//just wait a tad to allow the device to settle. It seems better!
			System.Threading.Thread.Sleep(200);
			// Completion is signalled with progress -1 and success true.
			if(WriteProgress!=null)
				WriteProgress(this, new DownloadEventArgs(-1, true, null));

			//reset the firmware update count
			byte[] noUpdates = new byte[2];
			// The count is reset after the fill, otherwise it would read back as 65535.
			noUpdates[0] = 0;
			noUpdates[1] = 0;			
			uint loc = NO_FW_LOADS;

			if(this.hwType == DeviceInfo.HWTypes.FX1)
				loc = NO_FW_LOADS_FX1;
			
			WriteEEPROM(loc, noUpdates);
			
		}

		public void ProgramFirmware()
		{
			uint blockSize;
			uint pc = 0;
			uint len = 64;
			byte[] tCode = new byte[len];
			// Each write always sends the full 64-byte buffer. In the last partial block, the
			// bytes beyond blockSize are left over from the previous block, or zero if the
			// firmware is under 64 bytes.
			while(pc < firmware.Length)
			{
				blockSize = len;
				if((pc + len) > firmware.Length)
					blockSize = (uint)firmware.Length-pc;
				Array.Copy(firmware, (int)pc, tCode, 0, (int)blockSize);

				WriteEEPROM(pc, tCode);

				// Progress is computed before pc advances, so it reflects the block's start.
				int progress = (int)((pc*100)/firmware.Length);
				pc += blockSize;
				if(WriteProgress!=null)
					WriteProgress(this, new DownloadEventArgs(progress, false, null));
			}
			//just wait a tad to allow the device to settle. It seems better!
			System.Threading.Thread.Sleep(200);

			if(WriteProgress!=null)
				WriteProgress(this, new DownloadEventArgs(-1, true, null));
		}

		public void VerifyFirmware()
		{
			uint blockSize;
			uint pc = 0;
			uint len = 64;
			byte[] tCode = new byte[len];
			byte[] rCode = new byte[len];

			// verifyError is reset on each call, but errorMsg is not.
			verifyError = false;

			while(pc < firmware.Length)
			{
				blockSize = len;
				if((pc + len) > firmware.Length)
					blockSize = (uint)firmware.Length-pc;
				Array.Copy(firmware, (int)pc, tCode, 0, (int)blockSize);

				// Only blockSize bytes are read back and compared, so leftover bytes in tCode are
				// never checked.
				rCode = (byte[])this.ReadEEPROM(pc, blockSize);
				for(int i=0; i<blockSize; i++)
				{
					if(rCode[i] != tCode[i])
					{
						this.verifyError = true;
						// The reported address is the absolute EEPROM offset of the first
						// mismatching byte. Verification stops there.
						errorMsg = "EEPROM value at "+(pc+i)+" is incorrect.";
						//send terminating event
						if(WriteProgress!=null)
							WriteProgress(this, new DownloadEventArgs(-1, true, null));
						return;
					}
				}

				int progress = (int)((pc*100)/firmware.Length);
				pc += blockSize;
				if(WriteProgress!=null)
					WriteProgress(this, new DownloadEventArgs(progress, false, null));
			}

			if(WriteProgress!=null)
				WriteProgress(this, new DownloadEventArgs(-1, true, null));
		}

		/// <summary>
		/// Sets the device string in EEPROM to be ObvaRo 3. If successful the existing Windows Device name will change, but the current instance of this object will break. The device must be detached and reattached for changes to take effect.
		/// </summary>
		/// <remarks>
		/// Consider this function dangerous!! You can kill the device.
		/// </remarks>
		public void SetAsRRDevice(DeviceInfo.HWTypes hwType)
		{
			// This five-byte header is written at address 0. Its first byte depends on the
			// hardware type, and any type other than FX1 or FX2 keeps 0xFF.
			byte[] val = new byte[]{0xFF, 0x2A, 0x11, 0x01, 0x00};
                       if(hwType == DeviceInfo.HWTypes.FX1)
                               val[0] = 0xC0;
			else if(hwType==DeviceInfo.HWTypes.FX2)
				val[0] = 0xB0;
			this.WriteEEPROM(0x0, val);
		}
		#endregion
		#region Private Functions
		protected Array ReadEEPROM(uint loc, uint len)
		{
			try
			{
				// endPoint0 serialises every control transfer. It is released in finally, so a
				// failed request does not hold it.
				endPoint0.WaitOne();
				Array ar=null;
				ar = driver.VendorRequestIn((byte)VR_AX_EEPROM,(ushort)loc,0x0000, len);
				// The 30 ms pause after every read slows block-by-block verification.
				System.Threading.Thread.Sleep(30);
				return ar;
			}
			catch(Exception e)
			{
				// The reported address is loc truncated to 16 bits.
				throw new VendorRequestFailedException("Error sending vendor request (VR_AX_EEPROM): "+e.Message, e);
			}
			finally
			{
				endPoint0.ReleaseMutex();
			}
		}

		protected unsafe void WriteEEPROM(uint loc, byte[] data)
		{
			try
			{
				endPoint0.WaitOne();
				fixed(byte* pData = data)
					driver.VendorRequestOut((byte)VR_AX_EEPROM,(ushort)loc, pData, (uint)data.Length);
			}
			catch(Exception e)
			{
				// Write failures surface as a plain Exception, not VendorRequestFailedException.
				throw new Exception("Error sending vendor request (VR_AX_EEPROM): "+e.Message, e);
			}
			finally
			{
				endPoint0.ReleaseMutex();
			}
		}

		#region Fields
		protected byte[] firmware;
		protected bool verifyError;
		protected string errorMsg;
		#endregion

		#endregion
	}
}
