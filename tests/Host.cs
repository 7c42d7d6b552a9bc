/*
 * Builds the fixture for each test. It sets the environment variables the simulated cameras read,
 * shows a form whose panel the HikvisionControl draws on, and offers helpers to bring a camera
 * live, read the panel off the screen, wait while pumping messages, and find dialog controls. It
 * also makes scene images and the expected frame data. Disposing stops and closes the control and
 * disposes every open form, so a dialog a test leaves open does not reach the next test.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// the simulated cameras are named by process-wide environment variables
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AoIVideo.HikvisionMv.Tests
{
    /// <summary> a host form with a display panel and a HikvisionControl on it, on the cameras a test names </summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// One temp folder per process id, shared by the scene images and the control's saved
        /// files.
        /// </summary>
        public static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hikvision-tests-" + Process.GetCurrentProcess().Id)).FullName;

        public readonly Form Form;
        public readonly Panel Panel;
        public readonly HikvisionControl Video;

        public Host(string devices, string scene)
        {
            // The simulated cameras read MVCAM_DEVICES at each enumeration, but MVCAM_SCENE only
            // when a device for a serial is first made, and that device is kept for the process. A
            // serial reused by a later test therefore keeps its first scene.
            Environment.SetEnvironmentVariable("MVCAM_DEVICES", devices);
            Environment.SetEnvironmentVariable("MVCAM_SCENE", scene);
            Form = new Form { StartPosition = FormStartPosition.Manual, Location = Point.Empty, ClientSize = new Size(700, 520) };
            Panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            Form.Controls.Add(Panel);
            // The form is shown at the screen's corner and kept visible because Screen copies real
            // screen pixels.
            Form.Show();
            // A random VideoName keeps each test's saved files apart in the shared folder.
            Video = new HikvisionControl(Panel) { FilePath = Dir, VideoName = Guid.NewGuid().ToString("N") };
        }

        /// <summary> Open(serial), Start, FreeMode, LiveStart as a host does </summary>
        public Host Live(string serial)
        {
            Video.Open(serial);
            Video.Start();
            Video.FreeMode();
            Video.LiveStart();
            Wait(400);
            return this;
        }

        public string SavedProject
        {
            // Joined with a backslash, so the path follows Windows separators.
            get { return Video.FilePath + "\\" + Video.VideoName + ".bin"; }
        }

        /// <summary> what the panel shows on the screen </summary>
        public Bitmap Screen()
        {
            // The result is only what is visible on screen, so anything covering the panel shows
            // up in it.
            Bitmap shot = new Bitmap(Panel.Width, Panel.Height);
            using (Graphics g = Graphics.FromImage(shot))
                g.CopyFromScreen(Panel.PointToScreen(Point.Empty), Point.Empty, Panel.Size);
            return shot;
        }

        public static void Wait(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                // DoEvents pumps messages, so painting and Idle handlers, such as the dialog
                // answers in CameraChoiceTests, run during the wait.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static frmCapinfo PropertyDialog(IVideo video)
        {
            video.ShowVideoPropertyDlg();
            // Single throws unless exactly one frmCapinfo is open, which is why tests close the
            // dialog after applying.
            return Application.OpenForms.OfType<frmCapinfo>().Single();
        }

        public static T Find<T>(Form dialog, string name) where T : Control
        {
            // Searches child controls at every depth; Single throws if the name is missing or
            // appears more than once.
            return (T)dialog.Controls.Find(name, true).Single();
        }

        /// <summary> 10-pixel blocks of gray values </summary>
        public static byte Gray(int x, int y)
        {
            // Values repeat in 10-pixel blocks. For example, (35,65) gives 3*37 + 6*71 = 537, and
            // 537 mod 256 = 25.
            return (byte)((x / 10 * 37 + y / 10 * 71) % 256);
        }

        public static Color GrayColor(int x, int y)
        {
            return Color.FromArgb(Gray(x, y), Gray(x, y), Gray(x, y));
        }

        public static byte[,] Datas(int width, int height, Func<int, int, byte> value)
        {
            // Indexed [row, column], so height comes first.
            byte[,] datas = new byte[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    datas[y, x] = value(x, y);
            return datas;
        }

        /// <summary> a scene image the cameras see through MVCAM_SCENE </summary>
        public static string Scene(int width, int height, Func<int, int, Color> color)
        {
            string path = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".png");
            using (Bitmap scene = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        scene.SetPixel(x, y, color(x, y));
                scene.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public void Dispose()
        {
            Video.Stop();
            Video.Close();
            // The list is copied first because disposing a form removes it from OpenForms during
            // the loop.
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                open.Dispose();
        }
    }
}
