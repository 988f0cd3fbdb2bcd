/*
 * Scans for four kinds of attached units, lists them in the output box and builds per-device Info,
 * Update and Rescue submenus. Each submenu item carries a MenuTagInfo tag naming the device and
 * its kind. Update and Rescue both lead to UpdateFirmware. It picks one of six firmware images and
 * checks versions unless rescuing. It then loads a RAM helper image through DownloadFirmware and
 * writes and verifies the EEPROM on background threads, while modal progress dialogs block the UI
 * thread. Reset clears the output and runs BuildMenus again; BuildMenus empties the submenus
 * first, so repeated scans do not stack duplicate entries.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using System.Reflection;
using System.Resources;

using ObvaRo;
using ObvaRo.USB;
using ObvaRo.USB.Driver;
using ObvaRo.Util;
using ObvaRo.ObvaRo3.USB;
using ObvaRo.ObvaRo4.USB;
using ObvaRo.ObvaRoGUI;
using ObvaRo.EEPROMUtil;
using ObvaRo.EEPROMUtil.EEPROM;
using ObvaRo.EEPROMUtil.RAM;

namespace ObvaRo.RRUpdate {

	public class RRUpdateForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Each value's name becomes part of the menu label, so an OBVARO3 unit named "X" shows as
		/// "[OBVARO3] X".
		/// </summary>
		public enum RRType {RAW_EZUSB=0, RAW_FX1=1, OBVARO3=2, IRNETBOX=3};
		/// <summary>
		/// Stored boxed in each per-device MenuItem.Tag and unboxed by the click handlers to find
		/// the device again by name.
		/// </summary>
		public struct MenuTagInfo {
			public String name;
			public RRType type;
		}
		/// <summary>
		/// Shown when a unit's product name starts with "RR3_Util" and when the helper device
		/// cannot be found after an FX1 helper load.
		/// </summary>
		private const String UNPLUG_MSG
			= "Please reset (unplug) ObvaRo and re-open devices (File menu) to continue.";
		
		// These control whether the rescue command is allowed ...
		protected bool allowRescue ;
		
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem fileMenuItem;
		private System.Windows.Forms.MenuItem helpMenuItem;
		private System.Windows.Forms.MenuItem exitMenuItem;
		private System.Windows.Forms.MenuItem aboutMenuItem;
		private System.Windows.Forms.RichTextBox outputTextBox;
		private System.Windows.Forms.MenuItem obvaRoMenuItem;
		private System.Windows.Forms.MenuItem infoMenuItem;
		private System.Windows.Forms.MenuItem updateMenuItem;
		private System.Windows.Forms.MenuItem resetMenuItem;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem rescueMenuItem;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// The six images that UpdateFirmware chooses between, based on device kind, EZUSB or other
		/// hardware type, and, for irNetBox, the IP or USB choice. aboutMenuItem_Click also lists
		/// their versions.
		/// </summary>
		private EEPROMFirmware rr3FW     = new EEPROMRR3Firmware();
		private EEPROMFirmware rr3IIFW   = new EEPROMRR3IIFirmware();
		private EEPROMFirmware rr4FWIP   = new EEPROMRR4Firmware();
		private EEPROMFirmware rr4FWUSB  = new EEPROMRR4USBFirmware();
		private EEPROMFirmware rr4IIFWIP = new EEPROMRR4IIFirmware();
		private EEPROMFirmware rr4IIFWUSB= new EEPROMRR4IIUSBFirmware();

		public RRUpdateForm() {
			try {
				Thread.CurrentThread.CurrentCulture = new CultureInfo("");
				InitializeComponent();
				BuildMenus();
			} catch(Exception e) {
				// A failure here is reported but not rethrown, so Main still runs the form,
				// possibly with menus only partly built.
				ExceptionMessageBox emb = new ExceptionMessageBox(e);
				emb.Show();
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )	{
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Menu texts and layout come from the form's resources. Only Reset, Exit and About are
		/// wired here; the per-device child items get their handlers in SetupMenuItems.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RRUpdateForm));
			this.mainMenu = new System.Windows.Forms.MainMenu(this.components);
			this.fileMenuItem = new System.Windows.Forms.MenuItem();
			this.resetMenuItem = new System.Windows.Forms.MenuItem();
			this.exitMenuItem = new System.Windows.Forms.MenuItem();
			this.obvaRoMenuItem = new System.Windows.Forms.MenuItem();
			this.infoMenuItem = new System.Windows.Forms.MenuItem();
			this.updateMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.rescueMenuItem = new System.Windows.Forms.MenuItem();
			this.helpMenuItem = new System.Windows.Forms.MenuItem();
			this.aboutMenuItem = new System.Windows.Forms.MenuItem();
			this.outputTextBox = new System.Windows.Forms.RichTextBox();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.fileMenuItem,
																					  this.obvaRoMenuItem,
																					  this.helpMenuItem});
			// 
			// fileMenuItem
			// 
			this.fileMenuItem.Index = 0;
			this.fileMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						  this.resetMenuItem,
																						  this.exitMenuItem});
			resources.ApplyResources(this.fileMenuItem, "fileMenuItem");
			// 
			// resetMenuItem
			// 
			this.resetMenuItem.Index = 0;
			resources.ApplyResources(this.resetMenuItem, "resetMenuItem");
			this.resetMenuItem.Click += new System.EventHandler(this.resetMenuItem_Click);
			// 
			// exitMenuItem
			// 
			this.exitMenuItem.Index = 1;
			resources.ApplyResources(this.exitMenuItem, "exitMenuItem");
			this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
			// 
			// obvaRoMenuItem
			// 
			this.obvaRoMenuItem.Index = 1;
			this.obvaRoMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							this.infoMenuItem,
																							this.updateMenuItem,
																							this.menuItem1,
																							this.rescueMenuItem});
			resources.ApplyResources(this.obvaRoMenuItem, "obvaRoMenuItem");
			// 
			// infoMenuItem
			// 
			this.infoMenuItem.Index = 0;
			resources.ApplyResources(this.infoMenuItem, "infoMenuItem");
			// 
			// updateMenuItem
			// 
			this.updateMenuItem.Index = 1;
			resources.ApplyResources(this.updateMenuItem, "updateMenuItem");
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 2;
			resources.ApplyResources(this.menuItem1, "menuItem1");
			// 
			// rescueMenuItem
			// 
			this.rescueMenuItem.Index = 3;
			resources.ApplyResources(this.rescueMenuItem, "rescueMenuItem");
			// 
			// helpMenuItem
			// 
			this.helpMenuItem.Index = 2;
			this.helpMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						  this.aboutMenuItem});
			resources.ApplyResources(this.helpMenuItem, "helpMenuItem");
			// 
			// aboutMenuItem
			// 
			this.aboutMenuItem.Index = 0;
			resources.ApplyResources(this.aboutMenuItem, "aboutMenuItem");
			this.aboutMenuItem.Click += new System.EventHandler(this.aboutMenuItem_Click);
			// 
			// outputTextBox
			// 
			resources.ApplyResources(this.outputTextBox, "outputTextBox");
			this.outputTextBox.Name = "outputTextBox";
			// 
			// RRUpdateForm
			// 
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.outputTextBox);
			this.Menu = this.mainMenu;
			this.Name = "RRUpdateForm";
			this.ResumeLayout(false);
		}

		// -------------------------------------------------------------------------
        // Program Entry Point
        // -------------------------------------------------------------------------
		[STAThread]
		static void Main() {
			Application.EnableVisualStyles();
			Application.Run(new RRUpdateForm());
		}

		// -------------------------------------------------------------------------
        // Build the menus!
        // -------------------------------------------------------------------------
		protected void BuildMenus() {
			// RR v2 / v3 ...
			String[] rr3USBUninits = FindRawUSBDevices();
			// An empty scan result still logs a blank separator line.
			for(int i=0; i < rr3USBUninits.Length; i++) {
				OutputLine("Found EZ-USB: " + rr3USBUninits[i]);
			}
			OutputLine("");

			// RR v3 FX1 
			String[] rr3FX1USBUninits = FindRawFX1USBDevices();
			for(int i=0; i < rr3FX1USBUninits.Length; i++) {
				OutputLine("Found FX1: " + rr3FX1USBUninits[i]);
			}
			OutputLine("");

			// RR v3
			LocationInfo[] rr3Inits = ObvaRo3USBImpl.FindObvaRo3s();
			// The array is sized even when no units are found, so SetupMenuItems receives a
			// zero-length array and adds nothing.
			String[] rr3PortNames = new String[rr3Inits.Length];
			if (rr3Inits.Length > 0) {
				for (int i=0; i<rr3Inits.Length; i++) {
					// The port name comes from the USB device behind each location and later
					// serves as the menu key passed back to GetInstance.
					rr3PortNames[i] = ((ObvaRo.USB.USBDevice)rr3Inits[i].GetObvaRo()).DeviceName;
					OutputLine("Found ObvaRo3: " + rr3PortNames[i]);
				}
				OutputLine("");
			}

			// RR v4
			LocationInfo[] rr4Inits = ObvaRo.ObvaRo4.USB.ObvaRo4RawUSB.FindRawObvaRo4s();
			String[] rr4PortNames = new String[rr4Inits.Length];
			if (rr4Inits.Length > 0) {
				for (int i=0; i<rr4Inits.Length; i++) {
					// irNetBox locations expose their raw USB device through a cast to the ObvaRo4
					// USB location type.
					USBDevice rr4USBDev 
						= ((ObvaRo.ObvaRo4.USB.ObvaRo4USBLocationInfo)rr4Inits[i]).GetRawUSBDevice();
					rr4PortNames[i] = rr4USBDev.DeviceName;
					OutputLine("Found irNetBox: " + rr4PortNames[i]);
				}
				OutputLine("");
			}

			// Clear the menues :
			this.rescueMenuItem.Enabled = this.allowRescue;
			// The submenus are cleared before being rebuilt, so rescans from the Reset item
			// replace entries instead of appending to them.
			this.infoMenuItem.MenuItems.Clear();
			this.updateMenuItem.MenuItems.Clear();
			this.rescueMenuItem.MenuItems.Clear();

			// Now build the menues:
			SetupMenuItems(rr3USBUninits, RRType.RAW_EZUSB, allowRescue);
			SetupMenuItems(rr3FX1USBUninits, RRType.RAW_FX1, allowRescue);
			SetupMenuItems(rr3PortNames, RRType.OBVARO3, allowRescue);
			SetupMenuItems(rr4PortNames, RRType.IRNETBOX, allowRescue);
		}

		/// <summary>
		/// Probes the fixed names "Ezusb-0" to "Ezusb-31" one by one. Any exception from
		/// CheckDevice counts as "not present", so missing devices are skipped silently.
		/// </summary>
		public static String[] FindRawUSBDevices() {
			ArrayList foundDevs = new ArrayList();
			for(int i = 0; i < 32; i++) {
				String uninitName = "Ezusb-" + i;
				try {
					DriverWrapperI.CheckDevice(uninitName);
					foundDevs.Add(uninitName);
				} catch (Exception) {}
			}
			// Passing the String type to ToArray makes the array a String[], so the cast succeeds.
			return (String[]) foundDevs.ToArray("".GetType());
		}
		
		public static String[] FindRawFX1USBDevices() {
			ArrayList foundDevs = new ArrayList();
			// Unlike FindRawUSBDevices, this has no catch, so an exception while opening a device
			// or reading its information leaves this method.
			String[] devices = CyUSBWrapper.FindUSBDevices(false);
			foreach (String device in devices) {
				USBDevice dev = new USBDevice(device);
				DeviceInfo devInfo = dev.DeviceInformation;
				foundDevs.Add(device);
			}
			return (String[]) foundDevs.ToArray("".GetType());
		}
		
		protected void SetupMenuItems(String[] rrs, RRType type, bool allowRescue) {
			MenuItem[] infoMenuItems 
				= new System.Windows.Forms.MenuItem[rrs.Length];
			MenuItem[] updateMenuItems 
				= new System.Windows.Forms.MenuItem[rrs.Length];
			MenuItem[] rescueMenuItems 
				= new System.Windows.Forms.MenuItem[rrs.Length];
			// MenuTagInfo is a struct, so each Tag assignment boxes a copy. Changing mti.name on
			// the next pass does not alter tags that are already stored.
			MenuTagInfo mti =new MenuTagInfo();
			mti.type = type;
			// Every item built for one device shares the same label and tag values, so the Info,
			// Update and Rescue entries for a unit all point to the same name.
			for(int i=0; i<rrs.Length; i++) {
				String label = "[" + type + "] " + rrs[i];
				mti.name = rrs[i];
				// Only ObvaRo3 and irNetBox units get Info and Update entries; for raw types
				// those array slots stay null and are never added.
				if (type == RRType.OBVARO3 || type == RRType.IRNETBOX ) {
					infoMenuItems[i] = new MenuItem(label);
					infoMenuItems[i].Tag = mti;
					infoMenuItems[i].Click 
						+= new System.EventHandler(this.infoMenuItem_Click);
				}
				if (type == RRType.OBVARO3 || type == RRType.IRNETBOX) {
					updateMenuItems[i] = new MenuItem(label);
					updateMenuItems[i].Tag = mti;
					updateMenuItems[i].Click 
						+= new System.EventHandler(this.updateMenuItem_Click);
				} 
				// When allowRescue is false the rescue array stays full of nulls and is never
				// added.
				if(allowRescue) {
					rescueMenuItems[i] = new MenuItem(label);
					rescueMenuItems[i].Tag = mti;
					rescueMenuItems[i].Click 
						+= new System.EventHandler(this.rescueMenuItem_Click);
				}
			}
			if (type == RRType.OBVARO3 || type == RRType.IRNETBOX) {
				infoMenuItem.MenuItems.AddRange(infoMenuItems);
				updateMenuItem.MenuItems.AddRange(updateMenuItems);
			} 
			if (allowRescue) {
				rescueMenuItem.MenuItems.AddRange(rescueMenuItems);
			}
		}

		// -------------------------------------------------------------------------
        // Output handling
        // -------------------------------------------------------------------------
		 
		protected void OutputLine(String msg) {
			// Appends with a bare "\n", so each call adds exactly one line to the output box.
			outputTextBox.AppendText(msg + "\n");
		}

		// -------------------------------------------------------------------------
        // Firmware Updating
        // -------------------------------------------------------------------------

		protected void UpdateFirmware(ObvaRo.USB.USBDevice rr, RRType rrType, String currFwVer, bool doRescue, bool rr4DoIP) {
			// Splits a version string such as "1.23FC" into FWVer "1.23" and the letter suffix
			// FWType "FC". Exactly two decimal places are required.
			Regex expr = new Regex(@"(?<FWVer>\d+\.\d{2})(?<FWType>[A-Za-z]*)");		

			// Work out what firmware to upload
			EEPROMFirmware fw = null;
			// For RAW_FX1 no branch matches and fw stays null.
			if (rrType == RRType.OBVARO3) {
				ObvaRo3.IObvaRo3 rr3 = (ObvaRo3.IObvaRo3)rr;
				if (rr3.DeviceInformation.HWType==DeviceInfo.HWTypes.EZUSB) {
					fw = rr3FW;
				} else {
					fw = rr3IIFW;
				}
			} else if (rrType == RRType.IRNETBOX) {
				ObvaRo4RawUSB rr4 = (ObvaRo4RawUSB) rr;
				if (rr4.DeviceInformation.HWType==DeviceInfo.HWTypes.EZUSB) {
					if (rr4DoIP) fw = rr4FWIP;
					else fw = rr4FWUSB;
				} else {
					if (rr4DoIP) fw = rr4IIFWIP;
					else fw = rr4IIFWUSB;
				}
			} else if (rrType == RRType.RAW_EZUSB) {
				fw = rr3FW;
			}

			// A rescue skips every version check and confirmation below and goes straight to
			// loading the helper image.
			if (!doRescue) {
				String installedVer = expr.Match(currFwVer).Result("${FWVer}");
				string installedType = expr.Match(currFwVer).Result("${FWType}");
				String installedFullVer = installedVer + installedType;
		
				double installedDbl;
				try {
					// An installed version that cannot be parsed counts as 0, so any positive
					// version to load falls into the upgrade branch.
					installedDbl = System.Convert.ToDouble(installedVer);
				} catch (Exception) {
					installedDbl = 0; 
					installedVer = "Pre 0.08";
				}
				
				// Get new firmware version and the version on the obvaro:
				String fwToLoadVer = expr.Match(fw.GetFirmwareVersion()).Result("${FWVer}");
				string fwType = expr.Match(fw.GetFirmwareVersion()).Result("${FWType}");
				String fwToLoadFullVer = fwToLoadVer + fwType;
				double loadDbl = 0.0;
				// Versions compare as doubles. With the two-digit rule, "0.09" (0.09) sorts below
				// "0.10" (0.10) as intended.
				loadDbl = System.Convert.ToDouble(fwToLoadVer);
	
				// ensure an 'FC' firmware is not being used on anything other than a version 3 device:
				USB.USBDeviceInfo info = rr.DeviceInformation;
				VersionInfo ver = info.ProductVersion;
				// The firmware's suffix is checked against the hardware's product major version
				// before the user is asked anything.
				if (fwType.Equals("FC") && ver.Major!=3) {
					String msg = "Hardware does not support this firmware. Need hardware of type 'ObvaRo3.3'";
					MessageBox.Show(this, msg, "Confirm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			
				// Work out dialog text:
				String userConf = null;
				// For irNetBox a suffix change, for example from the installed type to the other
				// interface type, takes precedence over the version comparison. Equal versions
				// with a different suffix still get the interface-change warning.
				if (rrType == RRType.IRNETBOX && ! fwType.Equals(installedType)) {
					// changing between usb/ip
					userConf = "This will change the interface used to communicate with the irNetBox.\n\nAre you sure you want to continue?";
				}else if (loadDbl < installedDbl) {
					userConf = "The version of your ObvaRo firmware (" + installedFullVer + ") " 
						+ "is newer than the version to be loaded! Updating will load an older version (" + fwToLoadFullVer + ").\n\n" 
						+ "Are you sure you want to continue?";
				} else if (loadDbl == installedDbl) {
					userConf = "The version of your firmware is up-to-date: " + currFwVer + 
						".\n\nAre you sure you want to continue and re-load it?";
				} else if (loadDbl > installedDbl) {
					userConf = "This will update the firmware for " + rr.DeviceName 
						+ " from version " + installedFullVer + " to version " + fwToLoadFullVer + ".\n\n" 
						+ "Are you sure you want to continue?";
				}

				// Ask user if sure...		
				DialogResult result = MessageBox.Show(this, userConf, 
					"Confirm", 
					MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				// Only an explicit No stops here; Yes falls through to the download.
				if (result==DialogResult.No) {
					OutputLine("Firmware update for " 
						+ rr.DeviceName + " terminated.\n");
					return;
				}
			}
			
			// Download RAM based EEPROM util to the device:
			OutputLine("Going to update firmware on " + rr.DeviceName);
			EEPROMUtilDevice util = null;
			// FX1 hardware comes back under a different device name after the utility firmware is
			// loaded, so it is found again by matching its port name; if no match is found the
			// update stops. It stops too when the utility firmware fails to load.
			if (rr.DeviceInformation.HWType==DeviceInfo.HWTypes.FX1) {
				// ObvaRo 3 *FX1* firmware...
				// We have to find the correct util device after programming its firmware...
				String deviceFile = rr.PortName;
				// The helper load happens on the original device, and only afterwards is the list
				// of devices scanned again.
				if (!DownloadFirmware(rr, new FX1EEPROMUtilFirmware())) return;
				String[] devices = CyUSBWrapper.FindUSBDevices(true);
				foreach (String device in devices) {
					// The port name stays the same across the helper load, so it links the
					// original device to its new device name.
					if (deviceFile.Equals(new USBDevice(device).PortName)) {
						util = new EEPROMUtilDevice(device);
						break;
					}
				}
				if (util == null) {
					MessageBox.Show("Unable to find the EEPROM utility device. " + UNPLUG_MSG, "Error",
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			} else {
				if (!DownloadFirmware(rr, new EEPROMUtilFirmware())) return;
				// Non-FX1 hardware keeps its device name after the helper load, so the util device
				// is opened by the same name.
				util = new EEPROMUtilDevice(rr.DeviceName);
			}

			// Make sure the device has a product version set ...
			VersionInfo rrVer = util.ProductVersion;
			// A version that reads 0xff.0xff in both parts is replaced with 1.0 before
			// programming.
			if (rrVer.Major == 0xff && rrVer.Minor == 0xff) {
				util.ProductVersion = new VersionInfo(1, 0);
			}

			// Now do the update for v3... 
			// Set the firmware to be downloaded by the eeprom util device:
			util.Firmware = fw.GetFirmware();	
			
			// Now download the firmware to the util device:
			DownloadDialog downloadDlg = new DownloadDialog("Writing EEPROM contents...");
			util.WriteProgress += 
				new System.EventHandler(downloadDlg.ProgressHandler);
			// ProgramFirmware runs on a background thread so that ShowDialog can pump progress
			// events. The output line below is written only after the dialog closes.
			Thread thread = new Thread( new ThreadStart( util.ProgramFirmware ));
			thread.Name = "Firmware Update Thread" ;
			// Background threads do not keep the process alive if the application exits during a
			// write.
			thread.IsBackground = true ;
			thread.Start();
			downloadDlg.ShowDialog();
			outputTextBox.AppendText(" --> Programmed EEPROM.\n");
			// Removing this handler works because delegates with the same target and method
			// compare equal. Without it, verify progress would also reach the closed programming
			// dialog.
			util.WriteProgress -= new System.EventHandler(downloadDlg.ProgressHandler);	

			// Now verify the firmware:
			DownloadDialog verifyDlg = new DownloadDialog("Verifying EEPROM contents...");
			util.WriteProgress += 
				new System.EventHandler(verifyDlg.ProgressHandler);
			// Verification uses the same WriteProgress event, which now drives only the verify
			// dialog.
			Thread thread3 = new Thread( new ThreadStart( util.VerifyFirmware ));
			thread3.Name = "Firmware Verify Thread" ;
			thread3.IsBackground = true ;
			thread3.Start();
			verifyDlg.ShowDialog();
			outputTextBox.AppendText(" --> Verified EEPROM.\n");
			util.WriteProgress -= new System.EventHandler(verifyDlg.ProgressHandler);
	
			// Did we verify correctly?	
			if (util.VerifyError) {
				String err = "Error while verifying EEPROM contents: " 
					+ util.ErrorMsg;
				MessageBox.Show(err, "Error",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;	
			}

			// RR4 changing devices?
			if (rrType == RRType.IRNETBOX) {
				// The stored product version follows the interface just written, 1.0 for IP and
				// 2.0 for USB, as the two existing comments describe.
				if (rr4DoIP) {
					util.ProductVersion = new VersionInfo(1,0); // make it a RRv4
				} else {
					util.ProductVersion = new VersionInfo(2,0); // make it a RRv4II
				}
			}

			// Inc the firmware update counter
			util.IncFirmwareUpdate();

			// Finish and prompt:	
			if (rrType == RRType.OBVARO3) {
				MessageBox.Show("Please unplug the ObvaRo3 for changes to take effect.",
					"Information",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
			} else if (rrType == RRType.IRNETBOX) {
				MessageBox.Show("Please unplug the irNetBox power for the update to take effect.",
					"Information",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
			} else if (rrType == RRType.RAW_EZUSB) {
				MessageBox.Show("Please unplug the device for the update to take effect.",
					"Information",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		/// <summary>
		/// Loads a RAM-resident helper image onto the device and waits on a modal progress dialog;
		/// errors are shown and not rethrown, and the result tells whether the image was loaded.
		/// </summary>
		protected bool DownloadFirmware(USBDevice usbDevice, RAMFirmware fWare) {
			// Stays false when an exception is thrown or when DownloadComplete is never raised
			// before the dialog closes.
			bool success = false;
			// Make sure we have the utility firmware downloaded:
			try {
				// Have to download the EEPROM util firmware first:
				DownloadDialog downloadUtilDlg 
					= new DownloadDialog("Downloading EEPROM utility firmware.");
				FirmwareDownload util = new FirmwareDownload(usbDevice);
				util.Firmware = fWare;
				// Subscribed before the dialog's handler, so success is set before the dialog can close.
				util.DownloadComplete += delegate(object sender, EventArgs e) { success = ((DownloadEventArgs)e).Success; };
				util.WriteProgress 
					+= new System.EventHandler(downloadUtilDlg.ProgressHandler);
				util.DownloadComplete 
					+= new System.EventHandler(downloadUtilDlg.DownloadCompleteHandler);
				// The download runs off the UI thread while ShowDialog blocks here until the
				// dialog closes.
				Thread utilThread = new Thread( new ThreadStart( util.DoDownload ));
				utilThread.Name = "Download Thread" ;
				utilThread.IsBackground = true ;
				utilThread.Start();
				downloadUtilDlg.ShowDialog();
			} catch (Exception ex) {
				// Errors are shown modally and not rethrown, so callers only see the false result.
				ExceptionMessageBox emb = new ExceptionMessageBox("Error downloading firmware", ex);
				emb.ShowDialog();
			}
			return success;
		}

		// -------------------------------------------------------------------------
        // Handle form and menu events :
        // -------------------------------------------------------------------------
		
		private void exitMenuItem_Click(object sender, System.EventArgs e) {
			Close();
		}

		private void infoMenuItem_Click(object sender, System.EventArgs e) {
			// A MenuTagInfo tag is assumed on every MenuItem sender; only SetupMenuItems creates
			// such items.
			if (sender is MenuItem) {
				MenuItem mi = (MenuItem)sender;
				MenuTagInfo mti = (MenuTagInfo)mi.Tag;
				USBDevice obvaRo = USBDevice.GetInstance(mti.name);
				String prodName = obvaRo.DeviceInformation.ProductName;
				// A unit whose product name starts with "RR3_Util" gets the unplug message and no
				// details.
				if(prodName.StartsWith("RR3_Util")) {
					MessageBox.Show(UNPLUG_MSG, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;	// *******************
				}

				USB.USBDeviceInfo info;
				String fw;
				LocationInfo location = null;
				// Only ObvaRo3 units report location information, so the location line is printed
				// just for them.
				if (mti.type == RRType.OBVARO3) {
					ObvaRo3.IObvaRo3 rr3 = ObvaRo3USBImpl.GetInstance(mti.name);
					info = (USB.USBDeviceInfo)rr3.DeviceInformation;
					fw = rr3.FirmwareVersion;
					location = rr3.LocationInformation;
				} else if (mti.type == RRType.IRNETBOX) {
					ObvaRo4RawUSB rr4 = ObvaRo4RawUSB.GetInstance(mti.name);
					info = rr4.DeviceInformation;
					fw = rr4.FirmwareVersion;
				} else {
					// Raw types never have Info entries, but this branch returns without output if
					// one arrives.
					return ;	// *******************
				}

				OutputLine(mti.name);
				OutputLine("  " + info.ProductName + "." + info.ProductVersion + " from " + info.Company);
				OutputLine("  Serial Number: " + info.SerialNo);
				OutputLine("  Firmware Version: " + fw);
				if (location != null) {
					OutputLine("  Location Info: " + location.ToString());
				}
				OutputLine("");
			}
		}
		
		private void updateMenuItem_Click(object sender, System.EventArgs e) {
			if (sender is MenuItem) {
				// Defaults to IP; only the irNetBox branch changes it from the user's choice, and
				// for ObvaRo3 the value is ignored.
				bool rr4IsIP =true;
				MenuItem mi = (MenuItem)sender;
				MenuTagInfo mti = (MenuTagInfo)mi.Tag;
				USBDevice obvaRo = USBDevice.GetInstance(mti.name);
				String prodName = obvaRo.DeviceInformation.ProductName;
				if(prodName.StartsWith("RR3_Util")) {
					MessageBox.Show(UNPLUG_MSG, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;	// *******************
				}

				USBDevice rr = null;
				String fw ;
				if (mti.type == RRType.OBVARO3) {
					ObvaRo3USBImpl rr3 = ObvaRo3USBImpl.GetInstance(mti.name);
					fw = rr3.FirmwareVersion;
					rr = rr3;
				} else if (mti.type == RRType.IRNETBOX) {
					ObvaRo4RawUSB rr4 = ObvaRo4RawUSB.GetInstance(mti.name);
					// The user picks IP or USB before anything else. Cancel stops here, before any
					// version check.
					RR4FirmwareTypeDialog dlg = new RR4FirmwareTypeDialog();
					DialogResult result = dlg.ShowDialog();
					if (result==DialogResult.Cancel) return;
					rr4IsIP = dlg.IsIP;

					fw = rr4.FirmwareVersion;
					rr = rr4;
				} else {
					return ;	// *******************
				}
				// doRescue is false, so UpdateFirmware compares versions and asks for
				// confirmation.
				UpdateFirmware(rr, mti.type, fw, false, rr4IsIP);
			}
		}

		private void rescueMenuItem_Click(object sender, System.EventArgs e) {
			if (sender is MenuItem) {
				MenuItem mi = (MenuItem)sender;
				MenuTagInfo mti = (MenuTagInfo)mi.Tag;

				// Notify user that we are going to do something bad
				// here.
				String userMsg 
					= "This will attempt to download the firmware regardless of " +
					"the device state. Do you want to continue?";
				DialogResult res 
					= MessageBox.Show(userMsg, "Warning", 
					MessageBoxButtons.YesNo, MessageBoxIcon.Question);
				// Anything other than Yes, including closing the box, aborts the rescue.
				if (res != DialogResult.Yes) {
					return;
				}

				USBDevice obvaRo 
					= USBDevice.GetInstance(mti.name);
				String prodName 
					= obvaRo.DeviceInformation.ProductName;
				// The "RR3_Util" check comes after the confirmation, so the user answers before
				// this warning can appear.
				if(prodName.StartsWith("RR3_Util")) {
					MessageBox.Show(UNPLUG_MSG, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;	// *******************
				}

				USBDevice rr = null;
				String fw;
				if (mti.type == RRType.OBVARO3) {
					ObvaRo3USBImpl rr3 = ObvaRo3USBImpl.GetInstance(mti.name);
					fw = rr3.FirmwareVersion;
					rr = rr3;
				} else if (mti.type == RRType.IRNETBOX) {
					ObvaRo4RawUSB rr4 = ObvaRo4RawUSB.GetInstance(mti.name);
					fw = rr4.FirmwareVersion;
					rr = rr4;
				} else if (mti.type == RRType.RAW_EZUSB) {
					// The version string is a placeholder; with doRescue true, UpdateFirmware
					// never parses it.
					fw = "Unknown";
					rr = obvaRo;
				} else {
					return;	// *******************
				}
				// A rescue always passes IP as true, so an irNetBox rescue writes the IP image and
				// sets product version 1.0.
				UpdateFirmware( rr, mti.type, fw, true, true );
			}
		}

		private void resetMenuItem_Click(object sender, System.EventArgs e) {
			// The output is cleared first, so the new scan's device list replaces the old one on
			// screen.
			this.outputTextBox.Clear();
			this.BuildMenus();
		}
		
		private void aboutMenuItem_Click(object sender, EventArgs e) {
			// Lists the versions of all six bundled images; the rescue and update paths choose
			// from these same objects.
			String  fwText = "Updates ObvaRo firmare:\n" +
				"     ObvaRo3 to version: " + rr3FW.GetFirmwareVersion() + "\n" +
				"     ObvaRo3-II to version: " + rr3IIFW.GetFirmwareVersion() + "\n" +
				"     irNetBox to IP version: " + rr4FWIP.GetFirmwareVersion() + "\n" +
				"     irNetBox to USB version: " + rr4FWUSB.GetFirmwareVersion() + "\n" +
				"     irNetBox-II to IP version: " + rr4IIFWIP.GetFirmwareVersion() + "\n" +
				"     irNetBox-II to USB version: " + rr4IIFWUSB.GetFirmwareVersion();
			Assembly assem = Assembly.GetExecutingAssembly();
            // The executing assembly is passed to the base about box along with the firmware text.
            FWU_AboutBox dlg = new FWU_AboutBox(assem, fwText);
			dlg.ShowDialog();
		}
	}
}
