/*
 * Builds a window whose black panel fills the client area below a top row of buttons, creates
 * HikvisionControl on that panel and then drives it only through IVideo. Each button calls one or
 * a few IVideo members in a set order, such as Open followed by copying DeviceName into VideoName,
 * or Start, FreeMode and LiveStart. The HardwareTrtiger handler counts the frames that arrive with
 * a bitmap and shows that count in the title.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using AoIVideo;
using AoIVideo.HikvisionMv;

namespace HikvisionExample
{
    /// <summary> a host form that drives HikvisionControl through IVideo </summary>
    public class ExampleForm : Form
    {
        private FlowLayoutPanel buttons;
        private IVideo video;
        private int triggered;

        public ExampleForm()
        {
            Text = "Hikvision example";
            ClientSize = new Size(900, 600);
            Panel display = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            // The fill panel is added before the button bar so that the bar is docked first and
            // the panel takes only the area left below it.
            Controls.Add(display);
            Controls.Add(buttons);

            video = new HikvisionControl(display);
            video.FilePath = Application.StartupPath;
            video.HardwareTrtiger += (sender, bitmap) =>
            {
                // BeginInvoke posts the count and the title change to the form's thread, so this
                // works whatever thread raises the event, and triggered is only changed on that
                // thread.
                if (bitmap != null) BeginInvoke((Action)(() => Text = "Hikvision example - " + (++triggered) + " triggered frames"));
            };

            AddButton("Open", () => { video.Open(); video.VideoName = video.DeviceName; });
            AddButton("Select", () => { video.SelectVideoDlg(); video.VideoName = video.DeviceName; });
            AddButton("Start", () => { video.Start(); video.FreeMode(); video.LiveStart(); });
            AddButton("Snap", () =>
            {
                // BWaintScreenshot is true only around MemoryScreenshot; the file name under
                // FilePath is fixed, so each snap overwrites the previous one.
                video.BWaintScreenshot = true;
                video.MemoryScreenshot();
                video.BWaintScreenshot = false;
                Bitmap snap = video.ScreenshotBitmap;
                if (snap != null) snap.Save(Path.Combine(video.FilePath, "snap.png"));
            });
            AddButton("Properties", video.ShowVideoPropertyDlg);
            AddButton("Free", video.FreeMode);
            AddButton("Soft", () => { video.SoftTrigger(); video.MemoryScreenshot(); });
            AddButton("Hardware", video.HardwareTrigger);
            AddButton("Zoom", () => video.ShowMode = video.ShowMode == VideoMode.ZoomMode ? VideoMode.NormalMode : VideoMode.ZoomMode);
            AddButton("Stop", () => video.Stop());
            AddButton("Close", video.Close);
        }

        private void AddButton(string text, Action click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, e) => click();
            buttons.Controls.Add(button);
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // Exceptions thrown on the UI thread, such as from a camera call behind a button, show
            // in a message box instead of ending the program.
            Application.ThreadException += (sender, e) => MessageBox.Show(e.Exception.Message, "Hikvision example");
            Application.Run(new ExampleForm());
        }
    }
}
