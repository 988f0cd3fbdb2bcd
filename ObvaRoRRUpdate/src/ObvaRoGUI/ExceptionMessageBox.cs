/*
 * Shows an error window with a one-line message above a read-only, scrollable text box that holds
 * the exception's full ToString text, which includes its type, message and stack trace.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObvaRo.ObvaRoGUI {
	/// <summary>
	/// Shows a message and the full text of an exception.
	/// </summary>
	public class ExceptionMessageBox : Form {
		/// <summary>
		/// With no separate message, the label repeats the exception's own Message.
		/// </summary>
		public ExceptionMessageBox(Exception e) : this(e.Message, e) {
		}

		public ExceptionMessageBox(string message, Exception e) {
			this.Text = "Error";
			this.ClientSize = new Size(480, 260);
			this.StartPosition = FormStartPosition.CenterParent;

			Label messageLabel = new Label();
			messageLabel.Text = message;
			messageLabel.SetBounds(12, 12, 456, 20);
			this.Controls.Add(messageLabel);

			TextBox exceptionText = new TextBox();
			exceptionText.Multiline = true;
			exceptionText.ReadOnly = true;
			exceptionText.ScrollBars = ScrollBars.Both;
			exceptionText.Text = e.ToString();
			exceptionText.SetBounds(12, 38, 456, 178);
			// Anchored on all four sides, the text box grows with the window while the label keeps
			// its place.
			exceptionText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.Controls.Add(exceptionText);

			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.Location = new Point(393, 226);
			okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			// DialogResult alone closes the form only when it is shown modal, so the Click handler
			// also closes it when it is shown with Show.
			okButton.Click += delegate { Close(); };
			this.Controls.Add(okButton);
			this.AcceptButton = okButton;
		}
	}
}
