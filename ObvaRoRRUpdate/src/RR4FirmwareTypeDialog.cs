/*
 * A modal choice between an irNetBox's IP and USB firmware: the caller shows it, checks that the
 * result is OK, then reads IsIP.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObvaRo.RRUpdate {
	/// <summary>
	/// Asks whether an irNetBox gets its IP or its USB firmware.
	/// </summary>
	public class RR4FirmwareTypeDialog : Form {
		private RadioButton ipRadioButton;
		private RadioButton usbRadioButton;

		public RR4FirmwareTypeDialog() {
			this.Text = "irNetBox Firmware";
			this.ClientSize = new Size(260, 120);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;

			Label label = new Label();
			label.Text = "Firmware to load:";
			label.SetBounds(12, 12, 236, 20);
			ipRadioButton = new RadioButton();
			ipRadioButton.Text = "IP";
			// IP starts checked, so pressing OK without touching anything picks the IP firmware.
			ipRadioButton.Checked = true;
			ipRadioButton.SetBounds(24, 36, 100, 20);
			usbRadioButton = new RadioButton();
			usbRadioButton.Text = "USB";
			usbRadioButton.SetBounds(24, 58, 100, 20);

			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.Location = new Point(92, 88);
			Button cancelButton = new Button();
			cancelButton.Text = "Cancel";
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.Location = new Point(174, 88);

			// Both radio buttons sit directly on the form, so they form one group and checking one
			// unchecks the other.
			this.Controls.AddRange(new Control[] { label, ipRadioButton, usbRadioButton, okButton, cancelButton });
			// Enter presses OK and Escape presses Cancel, and each closes the modal dialog through
			// its DialogResult.
			this.AcceptButton = okButton;
			this.CancelButton = cancelButton;
		}

		/// <summary>
		/// Whether the IP firmware was chosen.
		/// </summary>
		public bool IsIP {
			// This is read after the dialog closes. Cancel leaves it at whatever was checked, so
			// it means nothing unless the result was OK.
			get { return ipRadioButton.Checked; }
		}
	}
}
