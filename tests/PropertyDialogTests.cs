/*
 * Tests that the property dialog opened for a live video control passes its edits to the camera
 * and to the display. Each test builds a Host over a 160 by 120 scene and goes live on one serial.
 * It then finds dialog controls by name with Host.Find, sets their values, and waits a fixed time
 * before asserting, because frames arrive in the background. The save test runs two hosts on the
 * same device list, and the second host picks up the project that the first saved by sharing its
 * VideoName.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AoIVideo.HikvisionMv.Tests
{
    public class PropertyDialogTests
    {
        private static readonly string scene = Host.Scene(160, 120, Host.GrayColor);

        /// <summary>
        /// Fills the dialog's four ROI boxes by control name, in X, Y, width, height order.
        /// </summary>
        private static void SetRoi(Form dialog, int x, int y, int width, int height)
        {
            Host.Find<NumericUpDown>(dialog, "X").Value = x;
            Host.Find<NumericUpDown>(dialog, "Y").Value = y;
            Host.Find<NumericUpDown>(dialog, "width").Value = width;
            Host.Find<NumericUpDown>(dialog, "height").Value = height;
        }

        [Fact]
        public void A_changed_exposure_reaches_the_camera()
        {
            using (Host host = new Host("GigE:DLG-1", scene).Live("DLG-1"))
            {
                Host.Find<NumericUpDown>(Host.PropertyDialog(host.Video), "exposureTime").Value = 2500;
                Assert.Equal(2500, host.Video.ExposureValue);
            }
        }

        [Fact]
        public void Apply_sets_the_roi_and_saves_the_project_that_the_next_Start_applies()
        {
            using (Host first = new Host("GigE:SAVE-1;GigE:SAVE-2", scene).Live("SAVE-1"))
            {
                frmCapinfo dialog = Host.PropertyDialog(first.Video);
                Host.Find<NumericUpDown>(dialog, "exposureTime").Value = 3000;
                SetRoi(dialog, 20, 10, 80, 60);
                Host.Find<Button>(dialog, "apply").PerformClick();
                // Gives the apply time to reach the camera before the frame size is checked
                // against the new 80 by 60 region.
                Host.Wait(400);
                Assert.Equal(new Size(80, 60), first.Video.ImageSize);
                Assert.True(File.Exists(first.SavedProject));

                using (Host second = new Host("GigE:SAVE-1;GigE:SAVE-2", scene))
                {
                    // Sharing the VideoName lets the second host load the project that the first
                    // host saved when apply was clicked.
                    second.Video.VideoName = first.Video.VideoName;
                    second.Live("SAVE-2");
                    second.Video.BWaintScreenshot = true;
                    second.Video.MemoryScreenshot();
                    // The captured frame must be the scene cut at the saved ROI, so frame pixel
                    // (0,0) equals scene pixel (20,10).
                    Assert.Equal(Host.Datas(80, 60, (x, y) => Host.Gray(x + 20, y + 10)), second.Video.ScreenshotDatas);
                    Assert.Equal(3000, second.Video.ExposureValue);
                }
            }
        }

        [Fact]
        public void The_roi_being_edited_is_drawn_against_the_current_roi_in_normal_and_zoom_mode()
        {
            using (Host host = new Host("GigE:AOI-1", scene).Live("AOI-1"))
            {
                host.Video.SetROI(40, 20, 80, 60);
                frmCapinfo dialog = Host.PropertyDialog(host.Video);
                dialog.Location = new Point(720, 0);
                // Only X changes from 40 to 60 here, and nothing is applied, so the edited region
                // differs from the current one and is expected to show in blue at screen pixel
                // (20,30).
                Host.Find<NumericUpDown>(dialog, "X").Value = 60;
                Host.Wait(400);
                Assert.Equal(Color.FromArgb(0, 0, 255), host.Screen().GetPixel(20, 30));

                host.Video.ShowMode = VideoMode.ZoomMode;
                Host.Wait(400);
                Bitmap screen = host.Screen();
                // In zoom mode the blue edge is searched for along row 300 over columns 520 to 529
                // rather than at one exact pixel.
                Assert.Contains(Enumerable.Range(520, 10), x => screen.GetPixel(x, 300) == Color.FromArgb(0, 0, 255));
            }
        }

        [Fact]
        public void Snapshot_mode_turned_on_keeps_frames_coming_by_polling_every_WaitTimer()
        {
            int frames = 0;
            using (Host host = new Host("GigE:POLL-1", scene).Live("POLL-1"))
            {
                frmCapinfo dialog = Host.PropertyDialog(host.Video);
                Host.Find<CheckBox>(dialog, "usedSnapShot").Checked = true;
                Host.Find<NumericUpDown>(dialog, "WaitTimer").Value = 400;
                Host.Find<Button>(dialog, "apply").PerformClick();
                // Frames are counted through OverlayUpdate, which only fires while BOverlyDraw is
                // on.
                host.Video.BOverlyDraw = true;
                host.Video.OverlayUpdate += (sender, g) => Interlocked.Increment(ref frames);
                Host.Wait(1300);
                // Polling every 400 ms over 1300 ms gives about 3 frames; the range 2 to 4 allows
                // for timer jitter.
                Assert.InRange(frames, 2, 4);
            }
        }
    }
}
