using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ObvaRo.ObvaRoGUI {
	/// <summary>
	/// Shows an assembly's title, version and copyright. The group box keeps room below the version
	/// (from y=72, 90 high) for what a subclass adds.
	/// </summary>
	public class AboutBox : Form {
		protected GroupBox groupBox;

		public AboutBox(Assembly assembly) {
			AssemblyName name = assembly.GetName();
			AssemblyTitleAttribute title
				= (AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute));
			AssemblyCopyrightAttribute copyright
				= (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute));

			this.Text = "About " + (title != null ? title.Title : name.Name);
			this.Size = new Size(332, 280);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;

			groupBox = new GroupBox();
			// A smaller font lets seven lines of text fit the room kept for a subclass.
			groupBox.Font = new Font(this.Font.FontFamily, 7f);
			groupBox.Location = new Point(8, 8);
			groupBox.Size = new Size(300, 190);
			groupBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			AddLabel(title != null ? title.Title : name.Name, 20);
			AddLabel("Version " + name.Version, 44);
			AddLabel(copyright != null ? copyright.Copyright : "", 166);
			this.Controls.Add(groupBox);

			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.Location = new Point(233, 210);
			okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.Controls.Add(okButton);
			this.AcceptButton = okButton;
		}

		private void AddLabel(string text, int top) {
			Label label = new Label();
			label.Text = text;
			label.Location = new Point(16, top);
			label.Size = new Size(260, 20);
			groupBox.Controls.Add(label);
		}
	}
}
