/*
 * Adds one label holding caller-supplied firmware text to the base about box's groupBox and
 * enlarges the form to make room for it.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using ObvaRo.ObvaRoGUI;

namespace ObvaRo.RRUpdate {
	// Override of ObvaRo.ObvaRoGUI.AboutBox that shows the firmware versions:
	public class FWU_AboutBox : AboutBox {

		public FWU_AboutBox(Assembly assembly, string fwText)
			: base( assembly )	{
			this.Size = new Size(332,430);
			Label firmwareLabel = new System.Windows.Forms.Label() ;
			firmwareLabel.Location = new System.Drawing.Point(16, 72) ;
			firmwareLabel.Name = "firmwareLabel" ;
			// The label does not size itself, so text longer than this 260x90 box is cut off.
			firmwareLabel.Size = new System.Drawing.Size(260, 90) ;
			firmwareLabel.TabIndex = 5 ;
			firmwareLabel.TextAlign = System.Drawing.ContentAlignment.TopLeft ;
			firmwareLabel.Text = fwText;
			groupBox.Controls.Add(firmwareLabel);
		}
	}
}
