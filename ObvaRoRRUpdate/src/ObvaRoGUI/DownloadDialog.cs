using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using ObvaRo.Util;

namespace ObvaRo.ObvaRoGUI {
	/// <summary>
	/// Shows the progress of a download or write that runs on another thread. Its handlers may be
	/// called from that thread, also before the window exists; progress -1 closes the window.
	/// </summary>
	public class DownloadDialog : Form {
		private ProgressBar progressBar;
		// Events not yet shown, in the order they came.
		private Queue events = new Queue();

		public DownloadDialog(string title) {
			this.Text = title;
			this.ClientSize = new Size(320, 48);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.ControlBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			progressBar = new ProgressBar();
			progressBar.SetBounds(12, 13, 296, 22);
			this.Controls.Add(progressBar);
		}

		public void ProgressHandler(object sender, EventArgs e) {
			lock (events) {
				events.Enqueue(e);
			}
			if (IsHandleCreated) {
				BeginInvoke(new MethodInvoker(ShowEvents));
			}
		}

		/// <summary>
		/// Closes the window, and shows the reason when the download failed.
		/// </summary>
		public void DownloadCompleteHandler(object sender, EventArgs e) {
			ProgressHandler(sender, e);
		}

		protected override void OnShown(EventArgs e) {
			base.OnShown(e);
			ShowEvents();
		}

		private void ShowEvents() {
			while (true) {
				DownloadEventArgs args;
				lock (events) {
					if (events.Count == 0) {
						return;
					}
					args = (DownloadEventArgs)events.Dequeue();
				}
				if (args.Progress >= 0) {
					progressBar.Value = Math.Min(args.Progress, 100);
					continue;
				}
				if (!args.Success) {
					MessageBox.Show(this, "Download failed" + (args.Reason != null ? ": " + args.Reason.Message : "."),
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				Close();
			}
		}
	}
}
