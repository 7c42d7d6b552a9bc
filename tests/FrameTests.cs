/*
 * Checks what HikvisionControl puts on screen and hands to the host for simulated frames. It
 * covers RGB8 and BayerRG8 colour, software and Line0 triggers, and still pictures that replace
 * the live image. Screen reads the panel back from the real screen, so each assertion compares a
 * screen or screenshot pixel with the scene's colour at the same position.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AoIVideo.HikvisionMv.Tests
{
    public class FrameTests
    {
        private static readonly string scene = Host.Scene(160, 120, Host.GrayColor);

        /// <summary>
        /// R follows the column block, G the row block and B both, so a swapped channel or shifted
        /// pixel shows up. At (35,65) the colour is (111, 170, 25): 3*37 = 111, 6*71 = 426 mod 256
        /// = 170, and 111 + 426 = 537 mod 256 = 25.
        /// </summary>
        private static Color Colour(int x, int y)
        {
            return Color.FromArgb(Host.Gray(x, 0), Host.Gray(0, y), Host.Gray(x, y));
        }

        [Fact]
        public void A_colour_camera_shows_the_scene_live_in_RGB8_and_BayerRG8_and_screenshots_its_first_byte_a_pixel()
        {
            using (Host host = new Host("GigE:RGB-1", Host.Scene(158, 120, Colour)).Live("RGB-1"))
            {
                frmCapinfo dialog = Host.PropertyDialog(host.Video);
                // The pixel format is changed the way a user would: pick it in the property
                // dialog, apply, then close the dialog before waiting for new frames.
                Host.Find<ComboBox>(dialog, "pixelFormat").SelectedItem = "PixelType_Gvsp_RGB8_Packed";
                Host.Find<Button>(dialog, "apply").PerformClick();
                dialog.Close();
                Host.Wait(400);
                Bitmap screen = host.Screen();
                Assert.Equal(Colour(35, 65), screen.GetPixel(35, 65));
                // The bottom-right scene pixel checks that the full 158x120 frame reaches the
                // panel.
                Assert.Equal(Colour(157, 119), screen.GetPixel(157, 119));

                host.Video.BWaintScreenshot = true;
                host.Video.MemoryScreenshot();
                // The test expects one byte per pixel equal to the blue component, not the first
                // byte the camera sends, which is R.
                Assert.Equal(Host.Datas(158, 120, (x, y) => Colour(x, y).B), host.Video.ScreenshotDatas);

                dialog = Host.PropertyDialog(host.Video);
                Host.Find<ComboBox>(dialog, "pixelFormat").SelectedItem = "PixelType_Gvsp_BayerRG8";
                Host.Find<Button>(dialog, "apply").PerformClick();
                dialog.Close();
                Host.Wait(400);
                // (35,25) lies inside the 10-pixel block spanning x 30 to 39 and y 20 to 29, so
                // every Bayer cell around it carries the same colour and interpolation should give
                // it back exactly.
                Assert.Equal(Colour(35, 25), host.Screen().GetPixel(35, 25));
            }
        }

        [Fact]
        public void SoftTrigger_hands_the_host_one_triggered_frame_a_MemoryScreenshot()
        {
            int events = 0;
            Bitmap handed = null;
            using (Host host = new Host("GigE:SOFT-1", scene).Live("SOFT-1"))
            {
                host.Video.HardwareTrtiger += (sender, bitmap) =>
                {
                    Interlocked.Increment(ref events);
                    handed = (Bitmap)bitmap.Clone();
                };
                host.Video.SoftTrigger();
                Host.Wait(300);
                // A soft trigger alone is expected to raise no HardwareTrtiger event; only the
                // MemoryScreenshot that follows should hand over one frame.
                Assert.Equal(0, events);

                host.Video.MemoryScreenshot();
                Host.Wait(300);
                Assert.Equal(1, events);
                // Gray(95,65) = 9*37 + 6*71 = 759, and 759 mod 256 = 247.
                Assert.Equal(Host.GrayColor(95, 65), handed.GetPixel(95, 65));
            }
        }

        [Fact]
        public void HardwareTrigger_hands_on_every_HardwareTrtigerFrequency_th_Line0_frame()
        {
            int events = 0;
            // Pulses every 100 ms give about ten Line0 frames in the one-second wait, and handing
            // out every second one gives about five. The range 3 to 6 leaves room for the grab
            // loop's 5 ms sleeps and timing spread.
            Environment.SetEnvironmentVariable("MVCAM_LINE0_MS", "100");
            try
            {
                using (Host host = new Host("GigE:LINE-1", scene).Live("LINE-1"))
                {
                    host.Video.HardwareTrtiger += (sender, bitmap) =>
                    {
                        if (bitmap != null) Interlocked.Increment(ref events);
                    };
                    host.Video.HardwareTrtigerFrequency = 2;
                    host.Video.HardwareTrigger();
                    Host.Wait(1000);
                    Assert.InRange(events, 3, 6);
                }
            }
            finally
            {
                // The simulated camera reads this variable each time grabbing starts, so it is
                // cleared even on failure; later tests then get the 500 ms default.
                Environment.SetEnvironmentVariable("MVCAM_LINE0_MS", null);
            }
        }

        [Fact]
        public void SetShowImage_and_SetShowDatas_replace_the_live_picture_until_null()
        {
            using (Host host = new Host("GigE:SHOW-1", scene).Live("SHOW-1"))
            {
                Bitmap still = new Bitmap(100, 100, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(still))
                    g.Clear(Color.FromArgb(200, 200, 200));
                host.Video.SetShowImage(still);
                Host.Wait(500);
                Assert.Equal(Color.FromArgb(200, 200, 200), host.Screen().GetPixel(50, 50));

                host.Video.SetShowImage(null);
                Host.Wait(300);
                // Null brings back the live picture, and the test expects panel pixel (50,50) to
                // be scene pixel (50,50), drawn unscaled.
                Assert.Equal(Host.GrayColor(50, 50), host.Screen().GetPixel(50, 50));

                host.Video.SetShowDatas(Host.Datas(100, 100, (x, y) => 123));
                Host.Wait(500);
                Assert.Equal(Color.FromArgb(123, 123, 123), host.Screen().GetPixel(50, 50));

                host.Video.SetShowDatas(null);
                Host.Wait(300);
                Assert.Equal(Host.GrayColor(50, 50), host.Screen().GetPixel(50, 50));
            }
        }
    }
}
