/*
 * Shows the given names in a list with OK and Cancel buttons. Enter and Escape also press these
 * buttons, and when the form is shown modally each button closes it with its own dialog result.
 * Clicking OK raises SelectHikvision with the selected name, but only when a name is selected and
 * a handler is attached.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AoIVideo.HikvisionMv
{
    /// <summary> lists the cameras found; OK hands on the chosen serial </summary>
    public class frmSelectVideo : Form
    {
        private ListBox cameraList;

        public event SelectHikvisionHalder SelectHikvision;

        public frmSelectVideo(List<string> names)
        {
            Text = "Select camera";
            ClientSize = new Size(280, 220);
            cameraList = new ListBox { Name = "cameraList", Dock = DockStyle.Top, Height = 170 };
            cameraList.Items.AddRange(names.ToArray());
            Button ok = new Button { Name = "ok", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(110, 185) };
            Button cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(195, 185) };
            ok.Click += (sender, e) =>
            {
                if (cameraList.SelectedItem != null && SelectHikvision != null)
                    SelectHikvision(this, (string)cameraList.SelectedItem);
            };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { cameraList, ok, cancel });
        }
    }
}
