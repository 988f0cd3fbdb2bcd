using System;
using ObvaRo.Util;
using ObvaRo.USB;
using ObvaRo.EEPROMUtil.RAM;

namespace ObvaRo.EEPROMUtil
{
	/// <summary>
	/// Provides the capability to download firmware (in the form of a RAMFirmware) to a USB device. The user should register with the DownloadComplete and WriteProgress events, which indicate when the download to hardware is complete and how far it has progressed respectively.
	/// </summary>
	public class FirmwareDownload
	{
		protected USBDevice usbDevice;
		protected RAMFirmware firmware;
		#region Public Functions, Properties, Events
		/// <summary>
		/// The event to register with to know when the firmware download is complete.
		/// </summary>
		public event EventHandler DownloadComplete;

		/// <summary>
		///The event to register with to be told of the progress of the firmware download.
		/// </summary>
		public event EventHandler WriteProgress;

		/// <summary>
		/// Download firmware to the hardware.
		/// </summary>
		public void DoDownload()
		{
			bool success = false;
			Exception reason = null;
			try
			{
				// With no firmware set, nothing is sent and DownloadComplete reports failure with
				// a null reason.
				if(firmware != null)
				{
					// The handler is attached only for the duration of the call, so progress is
					// forwarded only while downloading; it is detached also when DownloadFirmware
					// throws.
					this.usbDevice.DownloadProgress+=new EventHandler(usbDevice_DownloadProgress);
					try
					{
						this.usbDevice.DownloadFirmware(this.firmware.GetFirmware());
					}
					finally
					{
						this.usbDevice.DownloadProgress-=new EventHandler(usbDevice_DownloadProgress);
					}
					success = true;
				}
			}
			catch(Exception ex)
			{
				success = false;
				reason = ex;
			}

			// DownloadComplete is raised exactly once per call, whether the download succeeded or
			// not. Any exception is passed in the event args rather than rethrown.
			if(DownloadComplete!=null)
				DownloadComplete(this, new DownloadEventArgs(-1, success, reason));
		}

		public RAMFirmware Firmware
		{
			set
			{
				firmware = value;
			}
			get
			{
				return firmware;
			}
		}

		public USBDevice USBDevice
		{
			get{return usbDevice;}
		}
		#endregion
		#region Private functions
		public FirmwareDownload(USBDevice initUSBDevice)
		{
			usbDevice  = initUSBDevice;
		}

		private void usbDevice_DownloadProgress(object sender, EventArgs e)
		{
			//propagate progress event
			if(WriteProgress!=null)
				WriteProgress(sender, e);
		}
		#endregion
	}
}
