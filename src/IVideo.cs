/*
 * Declares the contract a host program uses to drive a video source, along with the enums and
 * delegates its members take. The interface covers finding and choosing a camera, opening and
 * closing it, starting and stopping capture, switching between the three trigger modes, live
 * display with an overlay, screenshots, ROI and property dialogs, and a group of induction
 * settings read and written as properties. The example form shows one calling order: Open, then
 * Start, FreeMode and LiveStart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AoIVideo
{
    /// <summary> how the camera delivers its frames </summary>
    public enum TriggerMode
    {
        FreeMode,
        SoftTrigger,
        HardwareTrigger
    }

    /// <summary> how the frame is drawn on the display control </summary>
    public enum VideoMode
    {
        NormalMode,
        ZoomMode
    }

    /// <summary> a triggered frame handed to the host </summary>
    public delegate void HardwareTrtigerHandler(object sender, Bitmap bitmap);

    /// <summary> the host draws its overlay over each frame </summary>
    public delegate void OverlayUpdateHandler(object sender, Graphics g);

    public delegate void ShowMessageInfoHanler(object sender, string message);

    /// <summary> the contract a host program drives a video source through </summary>
    public interface IVideo
    {
        byte HardwareTrtigerFrequency { get; set; }
        byte NowHardwareSerial { get; set; }
        bool BackVideoMode { get; set; }
        bool BOverlyDraw { get; set; }
        bool BDelectStrat { get; set; }
        int StratXValue { get; set; }
        int StratYValue { get; set; }
        float ZoomValue { get; set; }
        bool BWaintScreenshot { get; set; }
        double ExposureValue { get; set; }
        Size ShowSize { get; set; }
        Size ImageSize { get; }
        VideoMode ShowMode { get; set; }
        string DeviceName { get; set; }
        string VideoName { get; set; }
        string FilePath { get; set; }
        Bitmap ScreenshotBitmap { get; }
        /// <summary>
        /// ScreenshotDatas is a two-dimensional byte array, the same shape that SetShowDatas takes.
        /// </summary>
        byte[,] ScreenshotDatas { get; }
        bool BInduction { get; set; }
        bool BInductionReverse { get; set; }
        float InductionGray { get; set; }
        byte DivisionGray { get; set; }
        Rectangle InductionRect { get; set; }
        int InductionInterval { get; set; }
        int InductionDelectTimer { get; set; }
        int InductionStable { get; set; }

        /// <summary>
        /// Raised with a Bitmap for each triggered frame; the example form ignores calls whose
        /// bitmap is null.
        /// </summary>
        event HardwareTrtigerHandler HardwareTrtiger;
        event OverlayUpdateHandler OverlayUpdate;
        event MouseEventHandler MouseDown;
        event MouseEventHandler MouseMove;
        event MouseEventHandler MouseUp;
        event MouseEventHandler MouseDoubleClick;
        event EventHandler MouseEnter;
        event EventHandler MouseLeave;
        event ShowMessageInfoHanler ShowMessageInfo;

        /// <summary>
        /// Returns camera handles and names through two out lists; ConfigCamera takes one handle
        /// and one name.
        /// </summary>
        void GetAllCamera(out List<object> CameraHanlderList, out List<string> CameraNameList);
        void ConfigCamera(object CameraHanlder, string CameraName);
        void SelectVideoDlg();
        void Open();
        void Open(int index);
        void Open(string name);
        void Close();
        void Close(object CameraHanlder);
        /// <summary>
        /// Start and Stop return an int, which the example form discards.
        /// </summary>
        int Start();
        int Stop();
        void ReLoadProject();
        void FreeMode();
        void SoftTrigger();
        void HardwareTrigger();
        void LiveStart();
        void LiveStop();
        /// <summary>
        /// The result is read afterwards through ScreenshotBitmap; the example form sets
        /// BWaintScreenshot to true only for the duration of this call.
        /// </summary>
        void MemoryScreenshot();
        void CustomOverlayUpdate();
        void CustomOverlayUpdate(Bitmap drawBitmap);
        void SetShowImage(Bitmap showBitmap);
        void SetShowDatas(byte[,] showDatas);
        void SetROI(int offsetX, int offsetY, int imageWidth, int imageHeight);
        void ShowVideoPropertyDlg();
        /// <summary>
        /// The average gray of the given area comes back through the avgGray out parameter.
        /// </summary>
        void ReadImageGray(Bitmap sourceBitmap, Rectangle rectAcea, byte tempGray, out float avgGray);
    }
}
