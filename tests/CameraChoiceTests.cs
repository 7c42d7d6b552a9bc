/*
 * Drives HikvisionControl against simulated cameras to check which camera ends up open: one picked
 * in the select dialog, one held through a handle from GetAllCamera, and one opened by serial. It
 * also checks that SetROI crops the delivered frames. Each test names its own serials, so
 * per-serial camera state does not carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AoIVideo.HikvisionMv.Tests
{
    public class CameraChoiceTests
    {
        /// <summary>
        /// A 160x120 scene of gray blocks. Because R, G and B are equal, a Mono8 frame keeps each
        /// value: 100 gives (100*299 + 100*587 + 100*114)/1000 = 100.
        /// </summary>
        private static readonly string scene = Host.Scene(160, 120, Host.GrayColor);

        /// <summary> answers the select dialog as a user would, once it shows </summary>
        private static void Answer(int index, string button)
        {
            EventHandler answer = null;
            // The handler removes itself before clicking, so it answers exactly one dialog. While
            // no frmSelectVideo is open it returns and waits for the next Idle, so it must be
            // registered before SelectVideoDlg is called.
            answer = (sender, e) =>
            {
                frmSelectVideo dialog = Application.OpenForms.OfType<frmSelectVideo>().FirstOrDefault();
                if (dialog == null) return;
                Application.Idle -= answer;
                Host.Find<ListBox>(dialog, "cameraList").SelectedIndex = index;
                Host.Find<Button>(dialog, button).PerformClick();
            };
            Application.Idle += answer;
        }

        [Fact]
        public void SelectVideoDlg_opens_the_chosen_camera_and_Cancel_opens_none()
        {
            using (Host host = new Host("GigE:PICK-1;USB:PICK-2", scene))
            {
                Answer(1, "cancel");
                host.Video.SelectVideoDlg();
                Assert.Equal("", host.Video.DeviceName);

                Answer(1, "ok");
                host.Video.SelectVideoDlg();
                Assert.Equal("PICK-2", host.Video.DeviceName);
                host.Video.Start();
                host.Video.FreeMode();
                host.Video.LiveStart();
                host.Video.BWaintScreenshot = true;
                host.Video.MemoryScreenshot();
                // The simulated camera starts in its first pixel format, Mono8, so the screenshot
                // should hold the scene's gray values unchanged.
                Assert.Equal(Host.Datas(160, 120, Host.Gray), host.Video.ScreenshotDatas);
            }
        }

        [Fact]
        public void Close_with_the_handle_frees_the_camera_ConfigCamera_connected()
        {
            List<object> handles;
            List<string> names;
            using (Host first = new Host("GigE:HANDLE-1", scene))
            using (Host second = new Host("GigE:HANDLE-1", scene))
            {
                first.Video.GetAllCamera(out handles, out names);
                first.Video.ConfigCamera(handles[0], names[0]);
                // The simulated device already has first's control as its owner, so this open is
                // refused and DeviceName is expected to stay empty.
                second.Video.Open("HANDLE-1");
                Assert.Equal("", second.Video.DeviceName);

                first.Video.Close(handles[0]);
                second.Video.Open("HANDLE-1");
                Assert.Equal("HANDLE-1", second.Video.DeviceName);
            }
        }

        [Fact]
        public void SetROI_gives_frames_of_the_roi_rounded_to_the_camera_increments()
        {
            using (Host host = new Host("GigE:ROI-1", scene).Live("ROI-1"))
            {
                // The simulated camera's ROI increment is 2, and the expected frame shows each
                // value rounded down: 21 to 20, 11 to 10, 83 to 82 and 61 to 60. So frame pixel
                // (0,0) is scene pixel (20,10).
                host.Video.SetROI(21, 11, 83, 61);
                Host.Wait(400);
                Assert.Equal(new Size(82, 60), host.Video.ImageSize);
                host.Video.BWaintScreenshot = true;
                host.Video.MemoryScreenshot();
                Assert.Equal(Host.Datas(82, 60, (x, y) => Host.Gray(x + 20, y + 10)), host.Video.ScreenshotDatas);
            }
        }
    }
}
