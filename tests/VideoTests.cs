/*
 * Tests of HikvisionControl against simulated cameras described by a device string such as
 * "GigE:LIST-1;USB:LIST-2". They check enumeration, opening by index or serial, screenshots, live
 * drawing with panning and zoom, start and stop, exposure, overlays, gray statistics and mouse
 * event forwarding. Most tests wrap a Host in using, and several wait a fixed time because frames
 * arrive in the background. Two hosts on the same device string see each other's open cameras and
 * stored exposure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AoIVideo.HikvisionMv.Tests
{
    public class VideoTests
    {
        private static readonly string scene = Host.Scene(160, 120, Host.GrayColor);

        [Fact]
        public void GetAllCamera_lists_the_serials_and_nothing_when_no_camera_is_attached()
        {
            List<object> handles;
            List<string> names;
            using (Host host = new Host("GigE:LIST-1;USB:LIST-2", scene))
            {
                // With two devices listed, names come back as their serials in list order, with
                // one handle per name.
                host.Video.GetAllCamera(out handles, out names);
                Assert.Equal(new[] { "LIST-1", "LIST-2" }, names);
                Assert.Equal(2, handles.Count);

                // A blank MVCAM_DEVICES value is expected to make enumeration return empty lists
                // rather than null.
                Environment.SetEnvironmentVariable("MVCAM_DEVICES", " ");
                host.Video.GetAllCamera(out handles, out names);
                Assert.Empty(names);
                Assert.Empty(handles);
            }
        }

        [Fact]
        public void Open_takes_the_first_free_camera_and_a_wrong_index_or_serial_leaves_none()
        {
            using (Host first = new Host("GigE:FREE-1;USB:FREE-2", scene))
            using (Host second = new Host("GigE:FREE-1;USB:FREE-2", scene))
            using (Host third = new Host("GigE:FREE-1;USB:FREE-2", scene))
            {
                // The first host takes FREE-1, so the second host's Open without arguments falls
                // through to the next free camera, FREE-2.
                first.Video.Open();
                second.Video.Open();
                Assert.Equal("FREE-1", first.Video.DeviceName);
                Assert.Equal("FREE-2", second.Video.DeviceName);

                // Index 2 is past the two listed devices, NO-SUCH-CAMERA is unknown, and FREE-1 is
                // held by the first host. None of the three calls may leave a camera open.
                third.Video.Open(2);
                third.Video.Open("NO-SUCH-CAMERA");
                third.Video.Open("FREE-1");
                third.Video.MemoryScreenshot();
                Assert.Equal("", third.Video.DeviceName);
                // With no camera open, Start is expected to return 0 and a screenshot to leave
                // ScreenshotDatas null.
                Assert.Equal(0, third.Video.Start());
                Assert.Null(third.Video.ScreenshotDatas);
            }
        }

        [Fact]
        public void MemoryScreenshot_takes_the_frame_in_free_and_soft_trigger_mode()
        {
            byte[,] expected = Host.Datas(160, 120, Host.Gray);
            using (Host host = new Host("GigE:GRAB-1", scene).Live("GRAB-1"))
            {
                // With BWaintScreenshot true, MemoryScreenshot is expected to return only once the
                // frame data is filled.
                host.Video.BWaintScreenshot = true;
                host.Video.MemoryScreenshot();
                Assert.Equal(expected, host.Video.ScreenshotDatas);
                Assert.Equal(new Size(160, 120), host.Video.ScreenshotBitmap.Size);

                // Clearing the data first makes the following assertion prove that a fresh capture
                // took place.
                host.Video.SetShowDatas(null);
                host.Video.BWaintScreenshot = false;
                host.Video.MemoryScreenshot();
                // With BWaintScreenshot false the call does not wait for the frame, so the test
                // waits 300 ms itself.
                Host.Wait(300);
                Assert.Equal(expected, host.Video.ScreenshotDatas);

                host.Video.SetShowDatas(null);
                host.Video.SoftTrigger();
                host.Video.BWaintScreenshot = true;
                host.Video.MemoryScreenshot();
                Assert.Equal(expected, host.Video.ScreenshotDatas);
            }
        }

        [Fact]
        public void Live_view_draws_the_frame_panned_and_in_zoom_mode_stretched_to_the_resized_control()
        {
            using (Host host = new Host("GigE:VIEW-1", scene).Live("VIEW-1"))
            {
                // At offset 0, screen pixel (95,65) shows scene pixel (95,65).
                Assert.Equal(Host.GrayColor(95, 65), host.Screen().GetPixel(95, 65));
                host.Video.StratXValue = 20;
                host.Video.StratYValue = 10;
                Host.Wait(300);
                // After the start values are set to 20 and 10, the image is shifted by them, so
                // screen (95,65) shows scene (75,55).
                Assert.Equal(Host.GrayColor(75, 55), host.Screen().GetPixel(95, 65));

                host.Video.StratXValue = 0;
                host.Video.StratYValue = 0;
                host.Video.ShowMode = VideoMode.ZoomMode;
                // Zoom stretches the 160 by 120 frame five times into 800 by 600, so screen
                // (775,575) maps to scene (155,115).
                host.Form.ClientSize = new Size(800, 600);
                Host.Wait(400);
                Assert.Equal(Host.GrayColor(155, 115), host.Screen().GetPixel(775, 575));
            }
        }

        [Fact]
        public void Stop_ends_the_frames_Start_resumes_them_and_ReLoadProject_saves_the_camera_settings()
        {
            int frames = 0;
            using (Host host = new Host("GigE:STOP-1", scene).Live("STOP-1"))
            {
                host.Video.BOverlyDraw = true;
                host.Video.OverlayUpdate += (sender, g) => Interlocked.Increment(ref frames);
                host.Video.Stop();
                // The 200 ms pause lets frames already in flight finish before the counter is
                // reset.
                Host.Wait(200);
                frames = 0;
                Host.Wait(400);
                Assert.Equal(0, frames);

                host.Video.Start();
                Host.Wait(400);
                Assert.True(frames > 0);

                // Nothing is saved until ReLoadProject is called.
                Assert.False(File.Exists(host.SavedProject));
                host.Video.ReLoadProject();
                Assert.True(File.Exists(host.SavedProject));
            }
        }

        [Fact]
        public void ExposureValue_set_reaches_the_camera()
        {
            using (Host first = new Host("GigE:EXPO-1", scene))
            {
                first.Video.Open("EXPO-1");
                first.Video.ExposureValue = 1234;
                // The exposure must survive Close and a fresh open by another host, so it is held
                // by the camera and not by the control instance.
                first.Video.Close();
            }
            using (Host second = new Host("GigE:EXPO-1", scene))
            {
                second.Video.Open("EXPO-1");
                Assert.Equal(1234, second.Video.ExposureValue);
            }
        }

        [Fact]
        public void OverlayUpdate_draws_over_each_frame_only_with_BOverlyDraw()
        {
            int drawn = 0;
            using (Host host = new Host("GigE:OVER-1", scene).Live("OVER-1"))
            {
                host.Video.OverlayUpdate += (sender, g) =>
                {
                    Interlocked.Increment(ref drawn);
                    g.FillRectangle(Brushes.Red, 0, 0, 20, 20);
                };
                Host.Wait(300);
                // The handler is attached but BOverlyDraw is still off, so no frame may call it.
                Assert.Equal(0, drawn);

                host.Video.BOverlyDraw = true;
                Host.Wait(300);
                Assert.True(drawn > 0);
                // The handler's red 20 by 20 square covers screen pixel (10,10).
                Assert.Equal(Color.FromArgb(255, 0, 0), host.Screen().GetPixel(10, 10));

                host.Video.Stop();
                Host.Wait(200);
                drawn = 0;
                // With frames stopped, CustomOverlayUpdate is expected to call the handler exactly
                // once on demand.
                host.Video.CustomOverlayUpdate();
                Assert.Equal(1, drawn);
            }
        }

        [Fact]
        public void ReadImageGray_gives_the_share_of_pixels_at_or_above_the_gray()
        {
            Bitmap bitmap = new Bitmap(10, 10, PixelFormat.Format24bppRgb);
            // Columns 0 to 3 get gray 100, and the rest get 99, just below the threshold.
            for (int y = 0; y < 10; y++)
                for (int x = 0; x < 10; x++)
                    bitmap.SetPixel(x, y, x < 4 ? Color.FromArgb(100, 100, 100) : Color.FromArgb(99, 99, 99));
            // Built on a bare Panel with no camera, because ReadImageGray only works on the given
            // bitmap.
            HikvisionControl video = new HikvisionControl(new Panel());
            float percent;
            // 40 of 100 pixels are at or above 100, so the result is a percentage (40) and not a
            // fraction.
            video.ReadImageGray(bitmap, new Rectangle(0, 0, 10, 10), 100, out percent);
            Assert.Equal(40, percent);
            // The rectangle spans columns 2 to 5, of which only columns 2 and 3 reach 100, giving
            // 50.
            video.ReadImageGray(bitmap, new Rectangle(2, 3, 4, 5), 100, out percent);
            Assert.Equal(50, percent);
        }

        [Fact]
        public void Mouse_events_of_the_display_control_reach_the_host()
        {
            List<string> seen = new List<string>();
            // An empty device list and no scene are enough, because only event forwarding is
            // tested.
            using (Host host = new Host("", null))
            {
                host.Video.MouseDown += (sender, e) => seen.Add("Down " + e.X);
                host.Video.MouseMove += (sender, e) => seen.Add("Move " + e.X);
                host.Video.MouseUp += (sender, e) => seen.Add("Up " + e.X);
                host.Video.MouseDoubleClick += (sender, e) => seen.Add("DoubleClick " + e.X);
                host.Video.MouseEnter += (sender, e) => seen.Add("Enter");
                host.Video.MouseLeave += (sender, e) => seen.Add("Leave");
                MouseEventArgs at = new MouseEventArgs(MouseButtons.Left, 1, 7, 9, 0);
                foreach (string name in new[] { "Enter", "Down", "Move", "Up", "DoubleClick", "Leave" })
                {
                    object args = name == "Enter" || name == "Leave" ? EventArgs.Empty : at;
                    // Calls the panel's protected Control.OnMouse methods through reflection to
                    // raise each event as user input would. Enter and Leave take plain EventArgs
                    // and the rest take MouseEventArgs.
                    typeof(Control).GetMethod("OnMouse" + name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(host.Panel, new[] { args });
                }
            }
            // Events must reach the host in the order raised, with the X coordinate 7 passed
            // through unchanged.
            Assert.Equal(new[] { "Enter", "Down 7", "Move 7", "Up 7", "DoubleClick 7", "Leave" }, seen);
        }
    }
}
