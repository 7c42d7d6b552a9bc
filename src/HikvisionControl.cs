/*
 * Drives one machine-vision camera through the MvCamCtrl.NET SDK and paints its frames into a
 * WinForms control. A frame arrives in one of two ways. In callback mode the SDK calls
 * RegisterImageCallBackEx_NET. In polling mode (usedSnapShot) FrameFeature or MemoryScreenshot
 * calls GetOneFrame. Either way CopyFrame decodes the raw bytes into imageBuffer, and
 * FuntionCallBack is queued on the thread pool: it fills a three-slot Bitmap ring, serves
 * snapshots, raises HardwareTrtiger and repaints through CustomOverlayUpdate. Camera settings live
 * in a HikvisionPorject value that is loaded from, applied to and saved as
 * "<FilePath>\<VideoName>.bin". Call order matters: an Open overload, then Start, then LiveStart
 * before anything can be painted. A 200 ms timer separately rebuilds a downsampled grey "second
 * image" from sourceDatas for the current pan and zoom.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

using MvCamCtrl.NET;

namespace AoIVideo.HikvisionMv
{
    /// <summary>
    /// Implements IVideo for a single camera. Its state is shared between the UI thread, the SDK
    /// callback thread, the grab thread, thread-pool workers and the display timer. That state is
    /// coordinated mainly through bool flags such as bInFuntionCallBack and bsnapBitmap, with locks
    /// only around the back buffer and the second image.
    /// </summary>
    public class HikvisionControl : IVideo

    {
        /// <summary>
        /// Target control: its size sets disWidth/disHeight, its Graphics backs the buffered
        /// painter, and its mouse events are re-raised by this class.
        /// </summary>
        private Control disControl;
        /// <summary>
        /// Filled by MV_CC_EnumDevices_NET in GetAllCamera and the Open overloads; pDeviceInfo
        /// holds one native pointer per enumerated device.
        /// </summary>
        private MyCamera.MV_CC_DEVICE_INFO_LIST m_pDeviceList;
        /// <summary>
        /// SDK handle; null means no camera is usable. Each Open variant and ConfigCamera set it
        /// back to null when opening fails, and most public calls return early on null.
        /// </summary>
        private MyCamera m_pMyCamera;

        /// <summary>
        /// Back buffer allocated from bc by LiveStart and on resize; CustomOverlayUpdate draws a
        /// whole frame into it and Render copies it onto the control in one step.
        /// </summary>
        private BufferedGraphics buffereGh;
        private BufferedGraphicsContext bc;

        private bool isAvail;
        private bool isReadable;

        /// <summary>
        /// Size of the frame currently held in imageBuffer; a frame with a different size makes the
        /// frame paths reallocate imageBuffer and update imageSize.
        /// </summary>
        private int imageWidth;
        private int imageHeight;

        /// <summary>
        /// Thread running FrameFeature in polling mode; created by Start or TemCapinfo_SendInfo and
        /// restarted by FreeMode once it has exited.
        /// </summary>
        private Thread m_grabThread;

        /// <summary>
        /// The constructor only wires events and allocates the empty ring; no camera is touched
        /// until an Open overload and Start are called.
        /// </summary>
        public HikvisionControl(Control disControl)
        {
            this.disControl = disControl;

            // Initial display size; after this it is refreshed only by DisControl_SizeChanged once
            // LiveStart has created bc.
            disWidth = disControl.Width;
            disHeight = disControl.Height;
            // The control's mouse events are re-raised through this class's own events, so
            // subscribers attach to the IVideo object instead of the control.
            this.disControl.MouseDown += DisControl_MouseDown;
            this.disControl.MouseEnter += DisControl_MouseEnter;
            this.disControl.MouseLeave += DisControl_MouseLeave;
            this.disControl.MouseDoubleClick += DisControl_MouseDoubleClick;
            this.disControl.MouseUp += DisControl_MouseUp;
            this.disControl.MouseMove += DisControl_MouseMove;

            this.disControl.SizeChanged += DisControl_SizeChanged;
            ShowMessageDelegate = ShowMessageBox;

            // Created stopped: SetShowImage and SetShowDatas enable it. With AutoReset on it
            // recomputes the second image every 200 ms on a thread-pool thread until disabled.
            changeShowImageTimer = new System.Timers.Timer(200);
            changeShowImageTimer.Elapsed += ChangeShowImageTimer_Elapsed;
            changeShowImageTimer.AutoReset = true;


            // Ring of maxbufferBitmaps (3) slots, filled lazily by FuntionCallBack, which writes
            // slot indexbufferBitmaps and then advances it round-robin.
            bufferBitmaps = new Bitmap[maxbufferBitmaps];
            indexbufferBitmaps = 0;
        }

        /// <summary>
        /// Crops and downsamples sourceDatas to the part visible at the current pan
        /// (stratXValue/stratYValue) and zoom. The resulting grey bitmap, its crop offset and its
        /// scale are kept for CustomOverlayUpdate to place. Everything is done under
        /// lockShowSecond, so FuntionCallBack never draws a showSecondImage whose offsets belong to
        /// another pass.
        /// </summary>
        private void ChangeShowImageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (lockShowSecond)
            {
                byte[,] showDatas;
                // The out arguments overwrite the cutOffsetDx, cutOffsetDy and showSecondZoom
                // fields that the painter uses to undo the crop and downsampling.
                GetShowDatas(sourceDatas, stratXValue, stratYValue, zoomValue, disWidth, disHeight, out showDatas, out cutOffsetDx, out cutOffsetDy, out showSecondZoom);
                showSecondImage = DatasToShowImage(showDatas);
                // From now on FuntionCallBack in free-run mode paints showSecondImage instead of
                // the live frame, until SetShowImage or SetShowDatas is called with null.
                bShowSecondImage = true;
            }
        }

        private delegate void ShowMessageHandler(string messageValue);
        /// <summary>
        /// Holds ShowMessageBox, which shows a modal message box with a fixed caption.
        /// </summary>
        private ShowMessageHandler ShowMessageDelegate = null;

        private void ShowMessageBox(string value)
        {
            MessageBox.Show(value, "Err Infotion");
        }

        /// <summary>
        /// Reallocates the back buffer at the new control size. Nothing happens before LiveStart
        /// has created bc, so disWidth/disHeight keep their constructor values until then.
        /// </summary>
        private void DisControl_SizeChanged(object sender, EventArgs e)
        {
            if (bc != null)
            {
                buffereGh = bc.Allocate(disControl.CreateGraphics(), disControl.DisplayRectangle);
                disWidth = disControl.Width;
                disHeight = disControl.Height;
            }
        }

        private System.Timers.Timer changeShowImageTimer = null;
        /// <summary>
        /// Guards showSecondImage together with cutOffsetDx, cutOffsetDy and showSecondZoom, which
        /// are always written and read as a set.
        /// </summary>
        private object lockShowSecond = new object();
        /// <summary>
        /// Grey snapshot as [row, column]. It is written by FuntionCallBack snapshots, SetShowImage
        /// and SetShowDatas, and read by the timer, ScreenshotBitmap and ScreenshotDatas.
        /// </summary>
        private byte[,] sourceDatas = null;
        private int disWidth = 0;
        private int disHeight = 0;

        /// <summary>
        /// Progress marker: ToBimap sets values 100 to 106 and ToBimap24 sets 200 to 206 before
        /// each GDI+ step, so after an exception the value shows which step was reached.
        /// </summary>
        private int errNo = 0;
        private TriggerMode triggerMode = TriggerMode.FreeMode;
        /// <summary>
        /// Snapshot request flag. MemoryScreenshot sets it, the frame path clears it once it has
        /// captured the frame, and the wait loops in MemoryScreenshot poll it.
        /// </summary>
        private bool bsnapBitmap = false;
        /// <summary>
        /// Working copy of the camera settings. LoadProject or GetProject fills it, SetProject
        /// pushes it to the camera, and TemCapinfo_SendInfo replaces and saves it.
        /// </summary>
        private HikvisionPorject temHikvisionPorject = default(HikvisionPorject);
        private bool bShowAoi = false;
        private Rectangle rectAoi = new Rectangle();
        private object lockBuffereGh = new object();
        private uint numDevices = 0;
        private int temImageWidth = 0;
        private int temImageHeight = 0;
        private int temPixelSize = 0;
        private bool bColorBitmap = false;
        private Size imageSize = Size.Empty;
        /// <summary>
        /// Ring size; indexbufferBitmaps stays in 0..maxbufferBitmaps-1.
        /// </summary>
        private byte maxbufferBitmaps = 3;
        private byte indexbufferBitmaps = 0;
        private Bitmap[] bufferBitmaps = null;
        private string deviceName = "";
        private bool bShowSecondImage = false;
        private Bitmap showSecondImage = null;
        /// <summary>
        /// Scale of showSecondImage relative to sourceDatas, always a power of two no greater than
        /// 1 (see GetShowDatas).
        /// </summary>
        private float showSecondZoom = 1.0f;
        /// <summary>
        /// Source pixel column and row where the second image's crop starts.
        /// </summary>
        private int cutOffsetDx = 0;
        private int cutOffsetDy = 0;
        /// <summary>
        /// Re-entrancy flag for CustomOverlayUpdate: a call arriving while another is painting
        /// returns at once instead of queuing.
        /// </summary>
        private bool bInCustomOverlay = false;
        /// <summary>
        /// true: frames are polled with GetOneFrame by FrameFeature or MemoryScreenshot. false: the
        /// SDK pushes frames to RegisterImageCallBackEx_NET. Start and TemCapinfo_SendInfo take it
        /// from the project.
        /// </summary>
        private bool usedSnapShot = true;
        /// <summary>
        /// Set while FuntionCallBack runs. Producers do not queue another worker while it is set,
        /// so frames arriving during processing are not shown; a later frame can overwrite
        /// imageBuffer instead.
        /// </summary>
        private bool bInFuntionCallBack = false;
        /// <summary>
        /// Bytes per pixel, 1 for mono and 3 for anything else. temSizePixeFormat is the latest
        /// frame's value; sizePixeformat is the value imageBuffer is currently sized for.
        /// </summary>
        private int temSizePixeFormat = 1;
        private int sizePixeformat = 1;
        /// <summary>
        /// Delay in milliseconds from the project. FuntionCallBack sleeps this long in callback
        /// mode, and FrameFeature uses it as its poll interval when it is at least 100.
        /// </summary>
        private ushort waitTimer = 0;

        /// <summary>
        /// Expands a one-byte-per-pixel bitmap to 24bpp by writing each source byte into the B, G
        /// and R bytes of the target. The source byte is taken as a grey level, which matches the
        /// (i,i,i) palettes built by this class.
        /// </summary>
        private unsafe Bitmap ToBimap24(Bitmap bitmap)
        {
            int height = bitmap.Height;
            int width = bitmap.Width;

            errNo = 200;
            int fpoint = Image.GetPixelFormatSize(PixelFormat.Format24bppRgb) / 8;
            errNo = 201;
            Bitmap temBitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            errNo = 202;
            // The source is locked in its own format, so for an 8bpp indexed bitmap the bytes read
            // are palette indices, not looked-up colours.
            BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
            errNo = 203;
            BitmapData temBitmapData = temBitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            errNo = 204;
            int SourRemain = bitmapData.Stride;
            // Padding after each source row: the source advances one byte per pixel. Example:
            // width 10, stride 12, so 2 bytes are skipped per row.
            int SourOffset = SourRemain - width;
            int temRemain = temBitmapData.Stride;
            // Target padding: with width 10, 30 bytes are written and the stride is 32, so 2 bytes
            // are skipped before the next row.
            int temOffset = temRemain - width * fpoint;
            byte* sourecPointer = (byte*)bitmapData.Scan0;

            byte* temPointer = (byte*)temBitmapData.Scan0;

            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {

                    *temPointer = *sourecPointer;
                    temPointer[1] = *sourecPointer;
                    temPointer[2] = *sourecPointer;

                    sourecPointer++;
                    temPointer += fpoint;
                }
                temPointer += temOffset;
                sourecPointer += SourOffset;
            }
            errNo = 205;
            bitmap.UnlockBits(bitmapData);
            errNo = 206;
            temBitmap.UnlockBits(temBitmapData);

            return temBitmap;
        }

        /// <summary>
        /// Returns a new bitmap detached from the one passed in, so the result no longer changes
        /// when FuntionCallBack refills that ring slot. One-byte formats are sent to ToBimap24.
        /// Other formats keep the same pixel format, and the first three bytes of each pixel are
        /// copied.
        /// </summary>
        private unsafe Bitmap ToBimap(Bitmap bitmap)
        {
            int height = bitmap.Height;
            int width = bitmap.Width;
            errNo = 100;

            // Bytes per pixel from the format: 8bpp gives 1, 24bpp gives 3, 32bpp gives 4.
            int fpoint = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
            if (fpoint == 1)
            {
                return ToBimap24(bitmap);
            }
            errNo = 101;
            Bitmap temBitmap = new Bitmap(width, height, bitmap.PixelFormat);
            errNo = 102;
            BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
            errNo = 103;
            BitmapData temBitmapData = temBitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
            errNo = 104;
            int SourRemain = bitmapData.Stride;
            // Row padding is stride minus the bytes actually stepped over. Example: width 10 at 3
            // bytes is 30, stride 32, so 2 are skipped.
            int SourOffset = SourRemain - width * fpoint;
            int temRemain = temBitmapData.Stride;
            int temOffset = temRemain - width * fpoint;
            byte* sourecPointer = (byte*)bitmapData.Scan0;

            byte* temPointer = (byte*)temBitmapData.Scan0;

            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {

                    *temPointer = *sourecPointer;
                    temPointer[1] = sourecPointer[1];
                    temPointer[2] = sourecPointer[2];

                    sourecPointer += fpoint;
                    temPointer += fpoint;
                }
                temPointer += temOffset;
                sourecPointer += SourOffset;
            }
            errNo = 105;
            bitmap.UnlockBits(bitmapData);
            errNo = 106;
            temBitmap.UnlockBits(temBitmapData);


            return temBitmap;
        }

        /// <summary>
        /// This and the following DisControl_ handlers forward the control's event, with the
        /// original sender, only when someone has subscribed.
        /// </summary>
        private void DisControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (MouseMove != null)
            {
                MouseMove(sender, e);
            }
        }

        private void DisControl_MouseUp(object sender, MouseEventArgs e)
        {
            if (MouseUp != null)
            {
                MouseUp(sender, e);
            }
        }

        private void DisControl_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (MouseDoubleClick != null)
            {
                MouseDoubleClick(sender, e);
            }
        }

        private void DisControl_MouseLeave(object sender, EventArgs e)
        {
            if (MouseLeave != null)
            {
                MouseLeave(sender, e);
            }
        }

        private void DisControl_MouseEnter(object sender, EventArgs e)
        {
            if (MouseEnter != null)
            {
                MouseEnter(sender, e);
            }
        }

        private void DisControl_MouseDown(object sender, MouseEventArgs e)
        {
            if (MouseDown != null)
            {
                MouseDown(sender, e);
            }
        }

        /// <summary>
        /// Per-frame handler that works on temBitmap. In hardware-trigger mode it keeps only every
        /// hardwareTrtigerFrequency-th frame. It ends live view with a detached copy when liveStop
        /// is set, serves a pending snapshot, raises HardwareTrtiger and repaints.
        /// </summary>
        private void VideoStreamFuntion(Bitmap sourecBit)
        {
            if (triggerMode == TriggerMode.HardwareTrigger)
            {
                // Decimation example: with frequency 3 the counter becomes 1 and 2 (frame
                // skipped), then 3, which resets it to 0 and processes the frame, so one frame in
                // three is kept. A frequency of 0 or 1 keeps every frame.
                nowHardwareSerial++;
                if (nowHardwareSerial < hardwareTrtigerFrequency)
                {
                    return;
                }
                else
                {
                    nowHardwareSerial = 0;
                }
            }

            if (liveStart)
            {
                if (liveStop)
                {
                    temBitmap = ToBimap(temBitmap);
                    liveStart = false;
                }
            }
            else
            {
                if (liveStop) liveStop = false;
            }

            if (bsnapBitmap)
            {
                snapBitmap = ToBimap(temBitmap);
                bsnapBitmap = false;
            }

            // HardwareTrtiger fires for every kept hardware-triggered frame, and for
            // soft-triggered frames only when no caller is blocking in MemoryScreenshot.
            // BeginInvoke runs the handler on the thread pool, so the frame path does not wait for
            // it.
            if (HardwareTrtiger != null && (triggerMode == TriggerMode.HardwareTrigger || (!bWaintScreenshot && triggerMode == TriggerMode.SoftTrigger)))
            {
                snapBitmap = temBitmap;
                HardwareTrtiger.BeginInvoke(null, snapBitmap, null, null);
            }
            // While detection (bDelectStrat) is on, the display is refreshed only in free-run
            // mode; triggered frames go to the event alone.
            if (!bDelectStrat || triggerMode == TriggerMode.FreeMode)
                CustomOverlayUpdate();
        }

        private byte hardwareTrtigerFrequency = 1;
        /// <summary>
        /// Keep one frame in this many in hardware-trigger mode; see the counter in
        /// FuntionCallBack.
        /// </summary>
        public byte HardwareTrtigerFrequency
        {
            get
            {
                return hardwareTrtigerFrequency;
            }

            set
            {
                hardwareTrtigerFrequency = value;
            }
        }
        private byte nowHardwareSerial = 0;
        /// <summary>
        /// Frames counted since the last kept hardware-triggered frame; callers can reset it to
        /// realign the decimation phase.
        /// </summary>
        public byte NowHardwareSerial
        {
            get
            {
                return nowHardwareSerial;
            }

            set
            {
                nowHardwareSerial = value;
            }
        }

        /// <summary>
        /// temBitmap is the ring slot most recently filled; snapBitmap is the bitmap last handed to
        /// HardwareTrtiger. In FuntionCallBack snapBitmap refers to a ring slot, not a copy.
        /// </summary>
        private Bitmap temBitmap = null;
        private Bitmap snapBitmap = null;
        /// <summary>
        /// Set by LiveStart and cleared by LiveStop; FuntionCallBack fills ring bitmaps only while
        /// it is true.
        /// </summary>
        private bool liveStart = false;
        private bool liveStop = false;
        private object lockBufferGh = new object();

        /// <summary>
        /// 自定义辅助线
        /// </summary>
        /// <param name="drawBitmap">传入显示的图片</param>
        public void CustomOverlayUpdate(Bitmap drawBitmap)
        {
            // Paints one frame. It clears the back buffer, applies the pan translation and zoom
            // scale, then draws the image, the AOI rectangle and the caller's overlay, and finally
            // calls Render. Overlapping calls from other threads are dropped through the flag
            // rather than waited for.
            if (bInCustomOverlay) return;
            bInCustomOverlay = true;

            lock (lockBufferGh)
            {
                try
                {
                    // buffereGh exists only after LiveStart. Before that this line throws, the
                    // empty catch absorbs the exception, and nothing is drawn.
                    buffereGh.Graphics.Clear(Color.Transparent);
                    buffereGh.Graphics.ResetTransform();
                    buffereGh.Graphics.TranslateTransform(stratXValue, stratYValue);

                    if (bShowSecondImage)
                    {
                        // The second image is already cropped and downsampled by showSecondZoom,
                        // and scaling by zoomValue/showSecondZoom returns it to screen size.
                        // Example: zoom 0.25 gives showSecondZoom 0.25, so the scale is 1. The
                        // next translation places source pixel cutOffsetDx at
                        // cutOffsetDx*zoomValue on screen.
                        buffereGh.Graphics.ScaleTransform(zoomValue / showSecondZoom, zoomValue / showSecondZoom);
                        buffereGh.Graphics.TranslateTransform(cutOffsetDx * showSecondZoom, cutOffsetDy * showSecondZoom);
                    }
                    else
                    {
                        buffereGh.Graphics.ScaleTransform(zoomValue, zoomValue);
                    }

                    if (drawBitmap != null)
                    {
                        switch (showMode)
                        {
                            // NormalMode draws the bitmap at native pixel size under the
                            // transform; ZoomMode stretches the whole bitmap onto the control's
                            // DisplayRectangle, still under the transform.
                            case VideoMode.NormalMode:
                                buffereGh.Graphics.DrawImage(drawBitmap, 0, 0);
                                break;
                            case VideoMode.ZoomMode:
                                buffereGh.Graphics.DrawImage(drawBitmap, disControl.DisplayRectangle, new Rectangle(0, 0, drawBitmap.Width, drawBitmap.Height), GraphicsUnit.Pixel);
                                break;
                        }
                    }


                    if (bShowAoi)
                    {
                        switch (showMode)
                        {
                            case VideoMode.NormalMode:
                                // The AOI is held in sensor coordinates; subtracting the ROI
                                // origin set by SetAoiOffset moves it into the cropped image's
                                // coordinates.
                                buffereGh.Graphics.DrawRectangle(Pens.Blue, new Rectangle(rectAoi.X - temHikvisionPorject.OffsetX, rectAoi.Y - temHikvisionPorject.OffsetY, rectAoi.Width, rectAoi.Height));

                                break;
                            case VideoMode.ZoomMode:
                                // Scale is control width over ROI width, used for both axes.
                                // Example: an 800 px control and a 1600 px ROI give 0.5, so an AOI
                                // at (200,100) sized 40×20 is drawn at (100,50) sized 20×10.
                                float zoomv = disWidth * 1.0f / (temHikvisionPorject.Width);

                                RectangleF temRectShow = new RectangleF(rectAoi.X, rectAoi.Y, rectAoi.Width, rectAoi.Height);
                                temRectShow.X *= zoomv;
                                temRectShow.Y *= zoomv;
                                temRectShow.Width *= zoomv;
                                temRectShow.Height *= zoomv;

                                buffereGh.Graphics.DrawRectangle(Pens.Blue, temRectShow.X, temRectShow.Y, temRectShow.Width, temRectShow.Height);
                                break;

                        }

                    }

                    if (bShowSecondImage)
                    {
                        // Undoes the second-image translation and scale, then applies plain
                        // zoomValue. This gives the overlay the same pan-plus-zoom coordinate
                        // system it gets when no second image is shown.
                        buffereGh.Graphics.TranslateTransform(-cutOffsetDx * showSecondZoom, -cutOffsetDy * showSecondZoom);
                        buffereGh.Graphics.ScaleTransform(showSecondZoom / zoomValue, showSecondZoom / zoomValue);
                        buffereGh.Graphics.ScaleTransform(zoomValue, zoomValue);
                    }

                    // The caller's OverlayUpdate handler receives the back-buffer Graphics, with a
                    // null sender, so its drawing becomes part of the same frame before Render. It
                    // runs only when BOverlyDraw is on.
                    if (bOverlyDraw && OverlayUpdate != null && buffereGh != null)
                    {
                        OverlayUpdate(null, buffereGh.Graphics);
                    }

                    if (buffereGh != null)
                    {
                        buffereGh.Render();
                        GC.Collect();
                    }
                }
                catch (Exception)
                {
                }
            }
            // Reached even after a caught exception, so a failed paint never blocks later ones.
            bInCustomOverlay = false;
        }
        private bool backVideoMode = false;
        public bool BackVideoMode
        {
            get { return backVideoMode; }
            set { backVideoMode = value; }
        }

        private bool bOverlyDraw = false;
        public bool BOverlyDraw
        {
            get { return bOverlyDraw; }
            set { bOverlyDraw = value; }
        }

        /// <summary>
        /// Repaints the most recently filled ring bitmap.
        /// </summary>
        public void CustomOverlayUpdate()
        {
            CustomOverlayUpdate(temBitmap);
        }

        private bool bDelectStrat = false;
        /// <summary>
        /// When on, triggered frames are not displayed. In free-run mode a snapshot with no waiting
        /// caller also raises HardwareTrtiger from FuntionCallBack.
        /// </summary>
        public bool BDelectStrat
        {
            get
            { return bDelectStrat; }
            set
            { bDelectStrat = value; }
        }

        private int stratXValue = 0;
        /// <summary>
        /// Pan offsets in screen pixels; together with ZoomValue they drive both the painter's
        /// transform and the second-image crop.
        /// </summary>
        public int StratXValue
        {
            get { return stratXValue; }
            set { stratXValue = value; }
        }

        private int stratYValue = 0;
        public int StratYValue
        {
            get { return stratYValue; }
            set { stratYValue = value; }
        }

        private float zoomValue = 1.0f;
        public float ZoomValue
        {
            get { return zoomValue; }
            set { zoomValue = value; }
        }

        private bool bWaintScreenshot = false;
        /// <summary>
        /// When true, MemoryScreenshot blocks up to 500 ms for its frame, and soft-triggered frames
        /// stop raising HardwareTrtiger through the regular path.
        /// </summary>
        public bool BWaintScreenshot
        {
            get { return bWaintScreenshot; }
            set { bWaintScreenshot = value; }
        }



        private double exposureValue = 0;
        public double ExposureValue
        {
            get
            {
                // The getter reads the live ExposureTime when a camera is open and the read
                // returns MV_OK; otherwise it returns the last cached value.
                MyCamera.MVCC_FLOATVALUE stParam = new MyCamera.MVCC_FLOATVALUE();
                if (m_pMyCamera != null && m_pMyCamera.MV_CC_GetFloatValue_NET("ExposureTime", ref stParam) == MyCamera.MV_OK)
                    exposureValue = stParam.fCurValue;
                return exposureValue;
            }
            set
            {

                // The setter caches the value first, so it is kept even without a camera; the SDK
                // result of the write is not checked.
                exposureValue = value;
                if (m_pMyCamera != null)
                    m_pMyCamera.MV_CC_SetFloatValue_NET("ExposureTime", (float)exposureValue);
            }
        }
        /// <summary>
        /// The callback delegate is kept in a field so the garbage collector cannot reclaim it
        /// while native code still holds the function pointer.
        /// </summary>
        private MyCamera.cbOutputdelegate OutputDelegate = null;
        /// <summary>
        /// Enumerates GigE and USB cameras without opening any. It returns each device-info struct
        /// boxed as an object, plus its serial number, in two lists. For the two transport types
        /// handled, index i in both lists refers to the same device, and ConfigCamera takes such a
        /// pair.
        /// </summary>
        public void GetAllCamera(out List<object> CameraHanlderList, out List<string> CameraNameList)
        {
            CameraHanlderList = new List<object>();
            CameraNameList = new List<string>();
            int nRet = 0;
            // The SDK result is not checked; the device count is taken from the list structure
            // instead.
            nRet = MyCamera.MV_CC_EnumDevices_NET(MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE, ref m_pDeviceList);
            numDevices = m_pDeviceList.nDeviceNum;

            if (numDevices == 0)
            {
                return;
            }

            for (int i = 0; i < m_pDeviceList.nDeviceNum; i++)
            {
                // Each entry is a native pointer that is marshalled into a managed copy of the
                // device-info struct.
                MyCamera.MV_CC_DEVICE_INFO device = (MyCamera.MV_CC_DEVICE_INFO)Marshal.PtrToStructure(m_pDeviceList.pDeviceInfo[i], typeof(MyCamera.MV_CC_DEVICE_INFO));
                IntPtr ptrTemp = new IntPtr();
                switch (device.nTLayerType)
                {
                    case MyCamera.MV_GIGE_DEVICE:
                        // The address of the transport-specific block inside SpecialInfo is
                        // reinterpreted as the matching info struct to read the serial number.
                        ptrTemp = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stGigEInfo, 0);
                        MyCamera.MV_GIGE_DEVICE_INFO StructGigEInfo = (MyCamera.MV_GIGE_DEVICE_INFO)Marshal.PtrToStructure(ptrTemp, typeof(MyCamera.MV_GIGE_DEVICE_INFO));
                        CameraNameList.Add(StructGigEInfo.chSerialNumber);
                        break;
                    case MyCamera.MV_USB_DEVICE:
                        ptrTemp = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stGigEInfo, 0);
                        MyCamera.MV_USB3_DEVICE_INFO StructUsbInfo = (MyCamera.MV_USB3_DEVICE_INFO)Marshal.PtrToStructure(ptrTemp, typeof(MyCamera.MV_USB3_DEVICE_INFO));
                        CameraNameList.Add(StructUsbInfo.chSerialNumber);
                        break;

                }
                CameraHanlderList.Add(device);
            }
        }
        /// <summary>
        /// 链接指定相机
        /// </summary>
        public void ConfigCamera(object CameraHanlder, string CameraName)
        {
            // Casts the object from GetAllCamera back to the device-info struct; any other object
            // type throws InvalidCastException.
            MyCamera.MV_CC_DEVICE_INFO device = (MyCamera.MV_CC_DEVICE_INFO)CameraHanlder;
            deviceName = CameraName;
            if (m_pMyCamera == null)
            {
                m_pMyCamera = new MyCamera();
            }

            // m_pMyCamera stays non-null only when OpenDevice succeeded during this call. A create
            // failure, an open failure, or a handle that already reports connected all leave it
            // null.
            bool connectSucceeded = false;
            int nRet = m_pMyCamera.MV_CC_CreateDevice_NET(ref device);
            if (nRet == MyCamera.MV_OK)
            {
                if (!m_pMyCamera.MV_CC_IsDeviceConnected_NET())
                {

                    nRet = m_pMyCamera.MV_CC_OpenDevice_NET();
                    if (nRet != MyCamera.MV_OK)
                    {
                        m_pMyCamera.MV_CC_DestroyDevice_NET();
                    }
                    else
                    {
                        connectSucceeded = true;
                    }
                }
            }
            if (!connectSucceeded)
            {
                m_pMyCamera = null;
            }
        }
        /// <summary>
        /// The argument is ignored; the single camera held by this instance is closed.
        /// </summary>
        public void Close(object CameraHanlder)
        {
            Close();
        }

        /// <summary>
        /// Applies a new ROI through the same path as the settings form. TemCapinfo_SendInfo sees a
        /// changed imageSize, stops grabbing, aligns and writes the rectangle, restarts grabbing
        /// and saves the project.
        /// </summary>
        public void SetROI(int offsetX, int offsetY, int imageWidth, int imageHeight)
        {
            if (m_pMyCamera == null) return;
            HikvisionPorject hikvisionPorject = temHikvisionPorject;
            hikvisionPorject.imageSize = new Rectangle(offsetX, offsetY, imageWidth, imageHeight);
            TemCapinfo_SendInfo(hikvisionPorject);
        }

        /// <summary>
        /// Reads or resizes the display control itself; an empty Size is returned when there is
        /// none.
        /// </summary>
        public Size ShowSize
        {
            get
            {
                if (disControl != null)
                    return disControl.Size;
                else
                    return new Size();
            }
            set
            {
                if (disControl != null)
                    disControl.Size = value;
            }
        }

        /// <summary>
        /// Size of the last decoded frame; it stays Size.Empty until the first frame arrives.
        /// </summary>
        public Size ImageSize
        {
            get { return imageSize; }
        }


        private VideoMode showMode = VideoMode.NormalMode;
        public VideoMode ShowMode
        {
            get { return showMode; }
            set
            {
                if (showMode == value) return;
                showMode = value;
            }
        }

        public string DeviceName
        {
            get { return deviceName; }
            set { deviceName = value; }
        }

        public event HardwareTrtigerHandler HardwareTrtiger;
        public event OverlayUpdateHandler OverlayUpdate;
        public event MouseEventHandler MouseDown;
        public event MouseEventHandler MouseMove;
        public event MouseEventHandler MouseUp;
        public event MouseEventHandler MouseDoubleClick;
        public event EventHandler MouseEnter;
        public event EventHandler MouseLeave;
        public event ShowMessageInfoHanler ShowMessageInfo;
        private string name = "";
        public string VideoName
        {
            get { return name; }
            set { name = value; }
        }

        private string filePath = "";
        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }


        /// <summary>
        /// Builds a new 8bpp grey bitmap from sourceDatas on every read, so each caller gets its
        /// own bitmap; null when no snapshot exists.
        /// </summary>
        public Bitmap ScreenshotBitmap
        {
            get
            {
                if (sourceDatas != null)
                {
                    return DatasToShowImage(sourceDatas);
                }
                else return null;
            }
        }

        /// <summary>
        /// In callback mode this turns on the camera's trigger with Line0 as the source, pausing
        /// 100 ms when leaving free run. In polling mode only the mode flag changes, which also
        /// ends the FrameFeature loop because that loop runs only in free-run mode.
        /// </summary>
        public void HardwareTrigger()
        {
            if (!usedSnapShot)
            {
                m_pMyCamera.MV_CC_SetTriggerSource_NET((uint)MyCamera.MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_LINE0);
                m_pMyCamera.MV_CC_SetTriggerMode_NET((uint)MyCamera.MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON);
                if (triggerMode == TriggerMode.FreeMode)
                    Thread.Sleep(100);
            }
            triggerMode = TriggerMode.HardwareTrigger;
        }

        /// <summary>
        /// Callback mode switches the camera's trigger off. Polling mode restarts the grab thread
        /// if it has exited; this needs m_grabThread to have been created by Start.
        /// </summary>
        public void FreeMode()
        {
            if (!usedSnapShot)
            {
                m_pMyCamera.MV_CC_SetTriggerMode_NET((uint)MyCamera.MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_OFF);
            }
            else
            {
                if (!m_grabThread.IsAlive)
                {
                    bFeatre = true;
                    m_grabThread = new System.Threading.Thread(new System.Threading.ThreadStart(FrameFeature));
                    m_grabThread.Start();
                }
            }
            triggerMode = TriggerMode.FreeMode;
        }

        /// <summary>
        /// Like HardwareTrigger, but the trigger source is software, so frames come only from
        /// MV_CC_TriggerSoftwareExecute_NET in MemoryScreenshot.
        /// </summary>
        public void SoftTrigger()
        {
            if (!usedSnapShot)
            {
                m_pMyCamera.MV_CC_SetTriggerSource_NET((uint)MyCamera.MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE);
                m_pMyCamera.MV_CC_SetTriggerMode_NET((uint)MyCamera.MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON);
                if (triggerMode == TriggerMode.FreeMode)
                    Thread.Sleep(100);
            }
            triggerMode = TriggerMode.SoftTrigger;
        }

        /// <summary>
        /// Requests one frame according to the mode: nothing in hardware-trigger mode; a software
        /// trigger or a direct GetOneFrame in soft-trigger mode; and in free run, the next live
        /// frame. With BWaintScreenshot set, it busy-waits up to 500 ms for the frame path to clear
        /// bsnapBitmap.
        /// </summary>
        public void MemoryScreenshot()
        {
            if (m_pMyCamera == null) return;
            switch (triggerMode)
            {
                case TriggerMode.HardwareTrigger:
                    break;

                case TriggerMode.SoftTrigger:

                    if (!usedSnapShot)
                    {

                        if (bWaintScreenshot)
                        {
                            Stopwatch sw = new Stopwatch();
                            sw.Start();

                            // The flag is raised before the trigger, so the triggered frame
                            // already finds the request when it reaches the frame path.
                            bsnapBitmap = true;
                            m_pMyCamera.MV_CC_TriggerSoftwareExecute_NET();
                            // Spins without sleeping. The loop ends when FuntionCallBack clears
                            // bsnapBitmap after taking the snapshot, or after 500 ms.
                            while (bsnapBitmap)
                            {
                                if (sw.ElapsedMilliseconds > 500)
                                {
                                    break;
                                }
                            }
                            // Clearing the flag after a timeout stops a late frame from being
                            // taken as this snapshot.
                            bsnapBitmap = false;
                            sw.Stop();
                        }
                        else
                        {
                            m_pMyCamera.MV_CC_TriggerSoftwareExecute_NET();
                        }
                    }
                    else
                    {
                        MyCamera.MVCC_INTVALUE stParam = new MyCamera.MVCC_INTVALUE();

                        // The payload size is read from the camera before each grab and passed to
                        // GetOneFrame as the buffer length.
                        int nRet = m_pMyCamera.MV_CC_GetIntValue_NET("PayloadSize", ref stParam);
                        temPayloadSize = stParam.nCurValue;

                        // A failed grab is retried once; after a second failure no frame is
                        // processed, but the wait below is skipped too.
                        nRet = m_pMyCamera.MV_CC_GetOneFrame_NET(m_pRawBuffer, temPayloadSize, ref temFrameOutInfo);
                        if (nRet != MyCamera.MV_OK)
                        {
                            nRet = m_pMyCamera.MV_CC_GetOneFrame_NET(m_pRawBuffer, temPayloadSize, ref temFrameOutInfo);
                        }
                        if (nRet == MyCamera.MV_OK)
                        {
                            if (IsMonoData(temFrameOutInfo.enPixelType))
                            {
                                temSizePixeFormat = 1;
                                bColorBitmap = false;

                            }
                            else
                            {
                                temSizePixeFormat = 3;
                                bColorBitmap = true;
                            }

                            // imageBuffer is reallocated only when size or bytes per pixel change.
                            // Example: a 1280×1024 colour frame needs 1280*1024*3 = 3,932,160
                            // bytes.
                            if (imageBuffer == null || temSizePixeFormat != sizePixeformat || imageWidth != temFrameOutInfo.nWidth || imageHeight != temFrameOutInfo.nHeight)
                            {

                                imageHeight = temFrameOutInfo.nHeight;
                                imageWidth = temFrameOutInfo.nWidth;
                                sizePixeformat = temSizePixeFormat;
                                imageBuffer = new byte[imageHeight * imageWidth * sizePixeformat];
                                imageSize = new System.Drawing.Size(imageWidth, imageHeight);
                            }

                            CopyFrame(m_pRawBuffer, temFrameOutInfo.enPixelType);



                            // No new worker is queued while one is running, so this frame may be
                            // overwritten in imageBuffer by a later one before it is shown.
                            if (!bInFuntionCallBack)
                                ThreadPool.QueueUserWorkItem(new WaitCallback(FuntionCallBack));
                        }

                        if (nRet == MyCamera.MV_OK)
                        {

                            // The frame has already been queued to FuntionCallBack; this waits up
                            // to 500 ms for that worker to clear bsnapBitmap.
                            if (bWaintScreenshot)
                            {
                                Stopwatch sw = new Stopwatch();
                                sw.Start();

                                bsnapBitmap = true;

                                while (bsnapBitmap)
                                {
                                    if (sw.ElapsedMilliseconds > 500)
                                    {
                                        break;
                                    }
                                }
                                bsnapBitmap = false;
                                sw.Stop();
                            }
                        }

                    }
                    break;
                // In free run the next live frame serves the request. Without waiting, the flag
                // stays set until a frame clears it.
                case TriggerMode.FreeMode:
                    if (bWaintScreenshot)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();

                        bsnapBitmap = true;

                        while (bsnapBitmap)
                        {
                            if (sw.ElapsedMilliseconds > 500)
                            {
                                break;
                            }
                        }
                        bsnapBitmap = false;
                        sw.Stop();
                    }
                    else
                    {
                        bsnapBitmap = true;
                    }
                    break;

            }
        }

        /// <summary>
        /// Opens the first enumerated device that can be created and opened, naming it after its
        /// serial number. If a created handle already reports connected, the search stops with no
        /// camera and deviceName becomes VideoName. With no devices it returns and leaves
        /// m_pMyCamera unchanged.
        /// </summary>
        public void Open()
        {
            int nRet = 0;
            nRet = MyCamera.MV_CC_EnumDevices_NET(MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE, ref m_pDeviceList);
            numDevices = m_pDeviceList.nDeviceNum;

            if (numDevices == 0)
            {
                return;
            }

            bool connectSucceeded = false;
            for (int i = 0; i < m_pDeviceList.nDeviceNum; i++)
            {
                MyCamera.MV_CC_DEVICE_INFO device = (MyCamera.MV_CC_DEVICE_INFO)Marshal.PtrToStructure(m_pDeviceList.pDeviceInfo[i], typeof(MyCamera.MV_CC_DEVICE_INFO));
                IntPtr ptrTemp = new IntPtr();
                switch (device.nTLayerType)
                {
                    case MyCamera.MV_GIGE_DEVICE:
                        ptrTemp = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stGigEInfo, 0);
                        MyCamera.MV_GIGE_DEVICE_INFO StructGigEInfo = (MyCamera.MV_GIGE_DEVICE_INFO)Marshal.PtrToStructure(ptrTemp, typeof(MyCamera.MV_GIGE_DEVICE_INFO));
                        deviceName = StructGigEInfo.chSerialNumber;
                        break;
                    case MyCamera.MV_USB_DEVICE:
                        ptrTemp = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stGigEInfo, 0);
                        MyCamera.MV_USB3_DEVICE_INFO StructUsbInfo = (MyCamera.MV_USB3_DEVICE_INFO)Marshal.PtrToStructure(ptrTemp, typeof(MyCamera.MV_USB3_DEVICE_INFO));
                        deviceName = StructUsbInfo.chSerialNumber;
                        break;

                }
                if (m_pMyCamera == null)
                {
                    m_pMyCamera = new MyCamera();
                }
                // A device whose handle cannot be created is skipped; the same MyCamera object is
                // reused for the next device.
                nRet = m_pMyCamera.MV_CC_CreateDevice_NET(ref device);
                if (nRet != MyCamera.MV_OK)
                {
                    continue;
                }
                if (!m_pMyCamera.MV_CC_IsDeviceConnected_NET())
                {

                    nRet = m_pMyCamera.MV_CC_OpenDevice_NET();
                    if (nRet != MyCamera.MV_OK)
                    {
                        // The handle is destroyed before the next device is tried, so the reused
                        // MyCamera object never holds two devices.
                        m_pMyCamera.MV_CC_DestroyDevice_NET();
                        continue;
                    }
                    else
                    {
                        connectSucceeded = true;
                    }
                }
                else
                {
                    deviceName = name;
                    connectSucceeded = false;
                }
                break;
            }
            // After a failure m_pMyCamera is null, which makes Start and the other guarded calls
            // no-ops.
            if (!connectSucceeded)
            {
                if (m_pMyCamera != null) m_pMyCamera = null;
            }

        }

        /// <summary>
        /// Opens the device at the given position in the same enumeration order as GetAllCamera. An
        /// index at or past the device count returns without touching m_pMyCamera.
        /// </summary>
        public void Open(int index)
        {
            int nRet = 0;
            nRet = MyCamera.MV_CC_EnumDevices_NET(MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE, ref m_pDeviceList);
            numDevices = m_pDeviceList.nDeviceNum;

            if (numDevices <= index)
            {
                return;
            }

            bool connectSucceeded = false;
            MyCamera.MV_CC_DEVICE_INFO device = (MyCamera.MV_CC_DEVICE_INFO)Marshal.PtrToStructure(m_pDeviceList.pDeviceInfo[index], typeof(MyCamera.MV_CC_DEVICE_INFO));
            IntPtr ptrTemp = new IntPtr();
            switch (device.nTLayerType)
            {
                case MyCamera.MV_GIGE_DEVICE:
                    ptrTemp = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stGigEInfo, 0);
                    MyCamera.MV_GIGE_DEVICE_INFO StructGigEInfo = (MyCamera.MV_GIGE_DEVICE_INFO)Marshal.PtrToStructure(ptrTemp, typeof(MyCamera.MV_GIGE_DEVICE_INFO));
                    deviceName = StructGigEInfo.chSerialNumber;
                    break;
                case MyCamera.MV_USB_DEVICE:
                    ptrTemp = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stGigEInfo, 0);
                    MyCamera.MV_USB3_DEVICE_INFO StructUsbInfo = (MyCamera.MV_USB3_DEVICE_INFO)Marshal.PtrToStructure(ptrTemp, typeof(MyCamera.MV_USB3_DEVICE_INFO));
                    deviceName = StructUsbInfo.chSerialNumber;
                    break;

            }
            if (m_pMyCamera == null)
            {
                m_pMyCamera = new MyCamera();
            }
            nRet = m_pMyCamera.MV_CC_CreateDevice_NET(ref device);
            if (nRet == MyCamera.MV_OK)
            {
                if (!m_pMyCamera.MV_CC_IsDeviceConnected_NET())
                {

                    nRet = m_pMyCamera.MV_CC_OpenDevice_NET();
                    if (nRet != MyCamera.MV_OK)
                    {
                        m_pMyCamera.MV_CC_DestroyDevice_NET();
                    }
                    else
                    {
                        // On success deviceName is replaced by the VideoName field, overriding the
                        // serial number stored above.
                        deviceName = name;
                        connectSucceeded = true;
                    }
                }
            }
            if (!connectSucceeded)
            {
                if (m_pMyCamera != null) m_pMyCamera = null;
            }


        }

        /// <summary>
        /// Opens the device whose serial number equals the argument (CompareTo returns 0). Inside
        /// this method the parameter hides the name field, so deviceName receives the requested
        /// serial number, not VideoName.
        /// </summary>
        public void Open(string name)
        {
            int nRet = 0;
            nRet = MyCamera.MV_CC_EnumDevices_NET(MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE, ref m_pDeviceList);
            numDevices = m_pDeviceList.nDeviceNum;

            if (numDevices == 0)
            {
                return;
            }

            bool connectSucceeded = false;
            for (int i = 0; i < m_pDeviceList.nDeviceNum; i++)
            {
                MyCamera.MV_CC_DEVICE_INFO device = (MyCamera.MV_CC_DEVICE_INFO)Marshal.PtrToStructure(m_pDeviceList.pDeviceInfo[i], typeof(MyCamera.MV_CC_DEVICE_INFO));
                IntPtr ptrTemp = new IntPtr();
                switch (device.nTLayerType)
                {
                    case MyCamera.MV_GIGE_DEVICE:
                        ptrTemp = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stGigEInfo, 0);
                        MyCamera.MV_GIGE_DEVICE_INFO StructGigEInfo = (MyCamera.MV_GIGE_DEVICE_INFO)Marshal.PtrToStructure(ptrTemp, typeof(MyCamera.MV_GIGE_DEVICE_INFO));
                        if (name.CompareTo(StructGigEInfo.chSerialNumber) == 0)
                        {
                            connectSucceeded = true;
                        }
                        break;
                    case MyCamera.MV_USB_DEVICE:
                        ptrTemp = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stGigEInfo, 0);
                        MyCamera.MV_USB3_DEVICE_INFO StructUsbInfo = (MyCamera.MV_USB3_DEVICE_INFO)Marshal.PtrToStructure(ptrTemp, typeof(MyCamera.MV_USB3_DEVICE_INFO));
                        if (name.CompareTo(StructUsbInfo.chSerialNumber) == 0)
                        {
                            connectSucceeded = true;

                        }
                        break;

                }
                // connectSucceeded first means "serial matched" and is then reset so that it means
                // "opened".
                if (connectSucceeded)
                {
                    connectSucceeded = false;
                    if (m_pMyCamera == null)
                    {
                        m_pMyCamera = new MyCamera();
                    }
                    nRet = m_pMyCamera.MV_CC_CreateDevice_NET(ref device);
                    if (nRet == MyCamera.MV_OK)
                    {
                        if (!m_pMyCamera.MV_CC_IsDeviceConnected_NET())
                        {

                            nRet = m_pMyCamera.MV_CC_OpenDevice_NET();
                            if (nRet != MyCamera.MV_OK)
                            {
                                m_pMyCamera.MV_CC_DestroyDevice_NET();
                                // If opening the matched device fails, the search continues with
                                // the remaining devices.
                                continue;
                            }
                            else
                            {
                                deviceName = name;
                                connectSucceeded = true;
                            }
                        }
                    }

                    // After a match the search stops even when the handle could not be created or
                    // already reported connected; in those cases no camera is kept.
                    break;
                }

            }
            if (!connectSucceeded)
            {
                if (m_pMyCamera != null) m_pMyCamera = null;
            }


        }

        /// <summary>
        /// Closes and destroys the device but keeps the MyCamera object assigned, so later null
        /// checks still see a camera.
        /// </summary>
        public void Close()
        {
            if (m_pMyCamera != null)
            {
                m_pMyCamera.MV_CC_CloseDevice_NET();
                m_pMyCamera.MV_CC_DestroyDevice_NET();
            }
        }

        /// <summary>
        /// Needs a successful Open first; without a camera it returns 0 and does nothing. Settings
        /// come from the saved file when one loads, otherwise from the camera's current values. The
        /// capture mode is then set up and grabbing started, and the result of StartGrabbing is
        /// returned.
        /// </summary>
        public int Start()
        {
            int nRet = 0;
            if (m_pMyCamera != null)
            {
                if (LoadProject())
                {
                    SetProject();
                }
                else
                {
                    GetProject();
                }


                usedSnapShot = temHikvisionPorject.usedSnapShot;
                waitTimer = (ushort)temHikvisionPorject.WaitTimer;

                MyCamera.MVCC_INTVALUE stParam = new MyCamera.MVCC_INTVALUE();

                nRet = m_pMyCamera.MV_CC_GetIntValue_NET("PayloadSize", ref stParam);
                temPayloadSize = stParam.nCurValue;

                // Unmanaged frame buffer sized to the current payload; GetOneFrame writes into it
                // in both polling paths.
                m_pRawBuffer = Marshal.AllocCoTaskMem(Convert.ToInt32(temPayloadSize));


                if (!usedSnapShot)
                {
                    OutputDelegate = new MyCamera.cbOutputdelegate(RegisterImageCallBackEx_NET);
                    nRet = m_pMyCamera.MV_CC_RegisterImageCallBack_NET(OutputDelegate, IntPtr.Zero);

                }
                else
                {
                    // In polling mode the thread is only created here; FreeMode starts it, because
                    // an unstarted thread reports IsAlive false.
                    m_grabThread = new System.Threading.Thread(FrameFeature);
                }

                nRet = m_pMyCamera.MV_CC_StartGrabbing_NET();
            }
            return nRet;
        }

        /// <summary>
        /// Pushes the saved settings to the camera; no SDK result is checked, so a rejected value
        /// leaves the camera's own value in place. Auto exposure and auto gain are switched off
        /// first, so the fixed ExposureTime and Gain take effect.
        /// </summary>
        private void SetProject()
        {
            int nRet = 0;
            MyCamera.MVCC_INTVALUE stParam = new MyCamera.MVCC_INTVALUE();
            //曝光
            nRet = m_pMyCamera.MV_CC_SetEnumValue_NET("ExposureAuto", (uint)MyCamera.MV_CAM_EXPOSURE_AUTO_MODE.MV_EXPOSURE_AUTO_MODE_OFF);

            nRet = m_pMyCamera.MV_CC_SetFloatValue_NET("ExposureTime", (float)temHikvisionPorject.exposureTime);
            //增益
            nRet = m_pMyCamera.MV_CC_SetEnumValue_NET("GainAuto", (uint)MyCamera.MV_CAM_GAIN_MODE.MV_GAIN_MODE_OFF);

            nRet = m_pMyCamera.MV_CC_SetFloatValue_NET("Gain", (float)temHikvisionPorject.gain);
            //伽马
            nRet = m_pMyCamera.MV_CC_SetBoolValue_NET("GammaEnable", temHikvisionPorject.bGamma);
            if (temHikvisionPorject.bGamma)
                nRet = m_pMyCamera.MV_CC_SetFloatValue_NET("Gamma", (float)temHikvisionPorject.gamma);
            //帧率
            nRet = m_pMyCamera.MV_CC_SetBoolValue_NET("AcquisitionFrameRateEnable", temHikvisionPorject.EnableFrame);
            if (temHikvisionPorject.EnableFrame)
                nRet = m_pMyCamera.MV_CC_SetFloatValue_NET("AcquisitionFrameRate", temHikvisionPorject.FrameRate);

            //锐化
            nRet = m_pMyCamera.MV_CC_SetBoolValue_NET("SharpnessEnable", temHikvisionPorject.SharpnessEnable);
            if (temHikvisionPorject.SharpnessEnable)
                nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("Sharpness", temHikvisionPorject.Sharpness);

            //图像尺寸
            Rectangle imageSize = new Rectangle();
            // Fallback alignment steps, replaced by the camera's own Width and Height increments
            // (nInc) read below.
            int smallX = 4;
            int smallY = 2;
            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("OffsetX", ref stParam);
            imageSize.X = Convert.ToInt32(stParam.nCurValue);
            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("OffsetY", ref stParam);
            imageSize.Y = Convert.ToInt32(stParam.nCurValue);
            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("Width", ref stParam);
            imageSize.Width = Convert.ToInt32(stParam.nCurValue);
            smallX = Convert.ToInt32(stParam.nInc);
            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("Height", ref stParam);
            imageSize.Height = Convert.ToInt32(stParam.nCurValue);
            smallY = Convert.ToInt32(stParam.nInc);

            //设置图像尺寸
            if (temHikvisionPorject.imageSize != imageSize)
            {
                Rectangle temRect = temHikvisionPorject.imageSize;
                // Each value is rounded down to its increment. Example: with an increment of 8, X
                // 13 becomes 8 and width 1003 becomes 1000.
                temRect.X -= temRect.X % smallX;
                temRect.Width -= temRect.Width % smallX;
                temRect.Y -= temRect.Y % smallY;
                temRect.Height -= temRect.Height % smallY;

                temHikvisionPorject.imageSize = temRect;

                // When the offset shrinks, the offset is written before the width; otherwise the
                // width comes first. This keeps offset + width within the sensor at every step.
                // Example on a 2048 px sensor, going from X 1024 W 1024 to X 0 W 2048: the offset
                // goes first (0+1024), then the width (0+2048). Writing the width first would ask
                // for 1024+2048.
                if (imageSize.X > temRect.X)
                {
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("OffsetX", temRect.X);
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("Width", temRect.Width);
                }
                else
                {
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("Width", temRect.Width);
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("OffsetX", temRect.X);
                }

                if (imageSize.Y > temRect.Y)
                {
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("OffsetY", temRect.Y);
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("Height", temRect.Height);
                }
                else
                {
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("Height", temRect.Height);
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("OffsetY", temRect.Y);
                }

            }
            //反转
            nRet = m_pMyCamera.MV_CC_SetBoolValue_NET("ReverseX", temHikvisionPorject.ReverseX);

            nRet = m_pMyCamera.MV_CC_SetBoolValue_NET("ReverseY", temHikvisionPorject.ReverseY);

           

            //黑电平
            nRet = m_pMyCamera.MV_CC_SetBoolValue_NET("BlackLevelEnable", temHikvisionPorject.BlackLevelEnable);
            if (temHikvisionPorject.BlackLevelEnable)
                nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("BlackLevel", temHikvisionPorject.BlackLevel);

            //像素格式
            MyCamera.MvGvspPixelType enValue = (MyCamera.MvGvspPixelType)Enum.Parse(typeof(MyCamera.MvGvspPixelType), temHikvisionPorject.pixelFormat);
            nRet = m_pMyCamera.MV_CC_SetEnumValue_NET("PixelFormat", (uint)enValue);

            //触发边沿
            nRet = m_pMyCamera.MV_CC_SetEnumValue_NET("TriggerActivation", Convert.ToUInt32(temHikvisionPorject.triggerEgde));

            //触发延时 
            nRet = m_pMyCamera.MV_CC_SetFloatValue_NET("TriggerDelay", temHikvisionPorject.triggerDelay);

            //设置数据包大小
            nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("GevSCPSPacketSize", temHikvisionPorject.PacketSize);
            // Keeps the AOI reference in step with the ROI just applied.
            SetAoiOffset();
        }

        /// <summary> the AOI is drawn against the current ROI </summary>
        private void SetAoiOffset()
        {
            // Copies the ROI origin and width into the fields CustomOverlayUpdate uses. NormalMode
            // subtracts the origin, and ZoomMode scales by control width over this width.
            temHikvisionPorject.OffsetX = temHikvisionPorject.imageSize.X;
            temHikvisionPorject.OffsetY = temHikvisionPorject.imageSize.Y;
            temHikvisionPorject.Width = temHikvisionPorject.imageSize.Width;
        }
        /// <summary>
        /// The reverse of SetProject: turns auto exposure and auto gain off, then reads the
        /// camera's current values into temHikvisionPorject. Values are read even for features
        /// whose enable flag is off, so the saved project carries them. The ROI is taken as-is,
        /// without alignment.
        /// </summary>
        private void GetProject()
        {
            //相机参数
            bool bValue = false;
            int nRet = 0;
            MyCamera.MVCC_FLOATVALUE stFloatValue = new MyCamera.MVCC_FLOATVALUE();
            MyCamera.MVCC_INTVALUE stIntValue = new MyCamera.MVCC_INTVALUE();

            //曝光
            nRet = m_pMyCamera.MV_CC_SetEnumValue_NET("ExposureAuto", (uint)MyCamera.MV_CAM_EXPOSURE_AUTO_MODE.MV_EXPOSURE_AUTO_MODE_OFF);

            nRet = m_pMyCamera.MV_CC_GetFloatValue_NET("ExposureTime", ref stFloatValue);
            temHikvisionPorject.exposureTime = stFloatValue.fCurValue;
            //增益
            nRet = m_pMyCamera.MV_CC_SetEnumValue_NET("GainAuto", (uint)MyCamera.MV_CAM_GAIN_MODE.MV_GAIN_MODE_OFF);

            nRet = m_pMyCamera.MV_CC_GetFloatValue_NET("Gain", ref stFloatValue);
            temHikvisionPorject.gain = stFloatValue.fCurValue;
            //伽马
            nRet = m_pMyCamera.MV_CC_GetBoolValue_NET("GammaEnable", ref bValue);
            temHikvisionPorject.bGamma = bValue;

            nRet = m_pMyCamera.MV_CC_GetFloatValue_NET("Gamma", ref stFloatValue);
            temHikvisionPorject.gamma = stFloatValue.fCurValue;
            //帧率
            nRet = m_pMyCamera.MV_CC_GetBoolValue_NET("AcquisitionFrameRateEnable", ref bValue);
            temHikvisionPorject.EnableFrame = bValue;

            nRet = m_pMyCamera.MV_CC_GetFloatValue_NET("AcquisitionFrameRate", ref stFloatValue);
            temHikvisionPorject.FrameRate = stFloatValue.fCurValue;

            //锐化
            nRet = m_pMyCamera.MV_CC_GetBoolValue_NET("SharpnessEnable", ref bValue);
            temHikvisionPorject.SharpnessEnable = bValue;

            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("Sharpness", ref stIntValue);
            temHikvisionPorject.Sharpness = (int)stIntValue.nCurValue;
            //图像尺寸
            Rectangle imageSize = new Rectangle();
            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("OffsetX", ref stIntValue);
            imageSize.X = Convert.ToInt32(stIntValue.nCurValue);
            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("OffsetY", ref stIntValue);
            imageSize.Y = Convert.ToInt32(stIntValue.nCurValue);
            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("Width", ref stIntValue);
            imageSize.Width = Convert.ToInt32(stIntValue.nCurValue);
            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("Height", ref stIntValue);
            imageSize.Height = Convert.ToInt32(stIntValue.nCurValue);
            temHikvisionPorject.imageSize = imageSize;

            //反转

            nRet = m_pMyCamera.MV_CC_GetBoolValue_NET("ReverseX", ref bValue);
            temHikvisionPorject.ReverseX = bValue;

            nRet = m_pMyCamera.MV_CC_GetBoolValue_NET("ReverseY", ref bValue);
            temHikvisionPorject.ReverseY = bValue;


            //黑电平
            nRet = m_pMyCamera.MV_CC_GetBoolValue_NET("BlackLevelEnable", ref bValue);
            temHikvisionPorject.BlackLevelEnable = bValue;

            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("BlackLevel", ref stIntValue);
            temHikvisionPorject.BlackLevel = (int)stIntValue.nCurValue;

            //像素格式
            MyCamera.MVCC_ENUMVALUE stEnumValue = new MyCamera.MVCC_ENUMVALUE();

            nRet = m_pMyCamera.MV_CC_GetEnumValue_NET("PixelFormat", ref stEnumValue);
            // Stores the member name that SetProject parses back; Enum.GetName returns null for a
            // value with no member.
            temHikvisionPorject.pixelFormat = Enum.GetName(typeof(MyCamera.MvGvspPixelType), stEnumValue.nCurValue);
            //触发边沿
            nRet = m_pMyCamera.MV_CC_GetEnumValue_NET("TriggerActivation", ref stEnumValue);
            temHikvisionPorject.triggerEgde = stEnumValue.nCurValue.ToString();
            //触发延时 
            nRet = m_pMyCamera.MV_CC_GetFloatValue_NET("TriggerDelay", ref stFloatValue);
            // The float trigger delay is truncated to an int for the project.
            temHikvisionPorject.triggerDelay = (int)stFloatValue.fCurValue;
            //设置数据包大小
            nRet = m_pMyCamera.MV_CC_GetIntValue_NET("GevSCPSPacketSize", ref stIntValue);
            // The packet size is narrowed to ushort.
            temHikvisionPorject.PacketSize = (ushort)stIntValue.nCurValue;
            SetAoiOffset();
        }

        //是否是黑白图像
        private bool IsMonoData(MyCamera.MvGvspPixelType enGvspPixelType)
        {
            // Only these five mono types count as one byte per pixel. Every other type, including
            // any that IsColorData does not list, is treated as three bytes per pixel by the frame
            // paths.
            switch (enGvspPixelType)
            {
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_Mono8:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_Mono10:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_Mono10_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_Mono12:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_Mono12_Packed:
                    return true;
                default:
                    return false;
            }
        }
        // 是否是彩色图像
        private bool IsColorData(MyCamera.MvGvspPixelType enGvspPixelType)
        {
            // Lists the Bayer, YUV and RGB8 packed types as colour.
            switch (enGvspPixelType)
            {
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGR8:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerRG8:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGB8:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerBG8:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGR10:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerRG10:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGB10:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerBG10:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGR12:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerRG12:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGB12:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerBG12:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGR10_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerRG10_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGB10_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerBG10_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGR12_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerRG12_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGB12_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerBG12_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_YCBCR411_8_CBYYCRYY:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_YUV422_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_YUV422_YUYV_Packed:
                case MyCamera.MvGvspPixelType.PixelType_Gvsp_RGB8_Packed:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Scratch copy of a raw Bayer frame, one byte per pixel, reused while the frame size stays
        /// the same.
        /// </summary>
        private byte[] rawBayerBuffer = null;

        // Bayer 8 位图像按 2x2 单元转为 RGB, 其余格式原样复制
        private void CopyFrame(IntPtr pData, MyCamera.MvGvspPixelType enPixelType)
        {
            // The position in this array is the index of the red sample inside a 2×2 cell ordered
            // top-left, top-right, bottom-left, bottom-right. RG8 gives 0, GR8 1, GB8 2 and BG8 3.
            // Any other type gives -1.
            int nRed = Array.IndexOf(new[] { MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerRG8, MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGR8,
                MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerGB8, MyCamera.MvGvspPixelType.PixelType_Gvsp_BayerBG8 }, enPixelType);
            if (nRed < 0)
            {
                // Non-Bayer frames are copied raw as width×height×sizePixeformat bytes: one byte
                // per pixel for mono, three for colour.
                Marshal.Copy(pData, imageBuffer, 0, imageHeight * imageWidth * sizePixeformat);
                return;
            }
            if (rawBayerBuffer == null || rawBayerBuffer.Length != imageHeight * imageWidth) rawBayerBuffer = new byte[imageHeight * imageWidth];
            byte[] raw = rawBayerBuffer;
            Marshal.Copy(pData, raw, 0, raw.Length);
            byte[] cell = new byte[4]; // 左上, 右上, 左下, 右下
            for (int y = 0; y < imageHeight; y++)
            {
                for (int x = 0; x < imageWidth; x++)
                {
                    for (int i = 0; i < 4; i++)
                        cell[i] = raw[Math.Min((y & ~1) + i / 2, imageHeight - 1) * imageWidth + Math.Min((x & ~1) + i % 2, imageWidth - 1)];
                    int index = (y * imageWidth + x) * 3;
                    // All four pixels of a cell read the same samples, so each 2×2 block gets one
                    // identical RGB colour.
                    imageBuffer[index] = cell[nRed];
                    // With the red index r in 0..3, r^3 is the diagonally opposite sample (blue)
                    // and r^1, r^2 are the other two (green), which are averaged. Example for BG8
                    // (r=3): red is cell[3], green averages cell[2] and cell[1], blue is cell[0].
                    // Output order is R,G,B.
                    imageBuffer[index + 1] = (byte)((cell[nRed ^ 1] + cell[nRed ^ 2]) / 2);
                    imageBuffer[index + 2] = cell[nRed ^ 3];
                }
            }
        }

        /// <summary>
        /// SDK frame callback for callback mode. It sizes imageBuffer, copies the frame out of
        /// pData synchronously, and leaves bitmap building and painting to a thread-pool
        /// FuntionCallBack.
        /// </summary>
        private void RegisterImageCallBackEx_NET(IntPtr pData, ref MyCamera.MV_FRAME_OUT_INFO pFrameInfo, IntPtr pUser)
        {
            if (IsMonoData(pFrameInfo.enPixelType))
            {
                temSizePixeFormat = 1;
                bColorBitmap = false;

            }
            else
            {
                temSizePixeFormat = 3;
                bColorBitmap = true;
            }

            if (imageBuffer == null || temSizePixeFormat != sizePixeformat || imageWidth != pFrameInfo.nWidth || imageHeight != pFrameInfo.nHeight)
            {

                imageHeight = pFrameInfo.nHeight;
                imageWidth = pFrameInfo.nWidth;
                sizePixeformat = temSizePixeFormat;
                imageBuffer = new byte[imageHeight * imageWidth * sizePixeformat];
                imageSize = new System.Drawing.Size(imageWidth, imageHeight);
            }
            CopyFrame(pData, pFrameInfo.enPixelType);



            if (!bInFuntionCallBack)
                ThreadPool.QueueUserWorkItem(new WaitCallback(FuntionCallBack));

        }

        /// <summary>
        /// Writes temHikvisionPorject with BinaryFormatter to "&lt;filePath&gt;\&lt;name&gt;.bin",
        /// replacing any earlier file; LoadProject reads the same path.
        /// </summary>
        private void SaveProject()
        {
            string temName = filePath + "\\" + name + ".bin";

            using (FileStream fs = new System.IO.FileStream(temName, FileMode.Create, FileAccess.Write))
            {
                fs.Seek(0, SeekOrigin.Begin);
                BinaryFormatter bFormat = new BinaryFormatter();
                bFormat.Serialize(fs, temHikvisionPorject);
            }
        }

        private uint temPayloadSize = 0;

        /// <summary>
        /// Frame description filled by GetOneFrame; shared by FrameFeature and the polling branch
        /// of MemoryScreenshot.
        /// </summary>
        private MyCamera.MV_FRAME_OUT_INFO temFrameOutInfo = new MyCamera.MV_FRAME_OUT_INFO();

        /// <summary>
        /// Worker that turns imageBuffer into a displayable frame. It applies the optional delay
        /// and hardware decimation, fills the current ring slot while live, serves a pending
        /// snapshot, raises HardwareTrtiger, repaints and advances the ring.
        /// </summary>
        private void FuntionCallBack(object ob)
        {
            bInFuntionCallBack = true;
            // The delay applies only in callback mode; polling mode already sleeps in
            // FrameFeature.
            if (waitTimer != 0 && !usedSnapShot)
                Thread.Sleep(waitTimer);
            if (triggerMode == TriggerMode.HardwareTrigger)
            {
                nowHardwareSerial++;
                if (nowHardwareSerial < hardwareTrtigerFrequency)
                {
                    // The busy flag must be cleared on this early return as well, or producers
                    // would never queue another worker.
                    bInFuntionCallBack = false;
                    return;
                }
                else
                {
                    nowHardwareSerial = 0;
                }
            }

            // When not live, temBitmap keeps referring to the last bitmap built, and the snapshot
            // and events below use that older frame.
            if (liveStart)
            {
                temBitmap = bufferBitmaps[indexbufferBitmaps];

                if (sizePixeformat == 3)
                {
                    // The slot bitmap is reused unless its size or pixel format no longer matches
                    // the frame.
                    if (temBitmap == null || (temBitmap.Width != imageWidth) || (temBitmap.Height != imageHeight) || temBitmap.PixelFormat != PixelFormat.Format24bppRgb)
                    {
                        temBitmap = new Bitmap(imageWidth, imageHeight, PixelFormat.Format24bppRgb);
                        bufferBitmaps[indexbufferBitmaps] = temBitmap;
                    }


                    BitmapData bitmapData = temBitmap.LockBits(new System.Drawing.Rectangle(0, 0, imageWidth, imageHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

                    IntPtr bmpData = bitmapData.Scan0;
                    int width = imageWidth * 3;
                    if (rgbImageBuffer == null || rgbImageBuffer.Length != imageBuffer.Length) rgbImageBuffer = new byte[imageBuffer.Length];
                    // CopyFrame leaves pixels as R,G,B, while GDI+ 24bpp memory is B,G,R, so bytes
                    // 0 and 2 are swapped into a separate buffer.
                    for (int i = 0; i < imageBuffer.Length; i += 3)
                    {
                        rgbImageBuffer[i] = imageBuffer[i + 2];
                        rgbImageBuffer[i + 1] = imageBuffer[i + 1];
                        rgbImageBuffer[i + 2] = imageBuffer[i];
                    }
                    // The single-copy fast path applies only when rows have no padding. The stride
                    // is a multiple of 4, so width 1280 (3840 bytes) qualifies, but width 1 (3
                    // bytes, stride 4) is copied row by row.
                    if (width == bitmapData.Stride)
                    {
                        Marshal.Copy(rgbImageBuffer, 0, bmpData, bitmapData.Stride * imageHeight);
                    }
                    else
                    {
                        for (int i = 0; i < temBitmap.Height; i++)
                        {
                            Marshal.Copy(rgbImageBuffer, i * width, new IntPtr(bmpData.ToInt64() + i * bitmapData.Stride), width);
                        }
                    }
                    temBitmap.UnlockBits(bitmapData);
                }
                else
                {

                    if (temBitmap == null || (temBitmap.Width != imageWidth) || (temBitmap.Height != imageHeight) || temBitmap.PixelFormat != PixelFormat.Format8bppIndexed)
                    {
                        temBitmap = new Bitmap(imageWidth, imageHeight, PixelFormat.Format8bppIndexed);
                        // An 8bpp indexed bitmap needs a palette; mapping index i to grey (i,i,i)
                        // makes each byte display as its grey level.
                        ColorPalette cp = temBitmap.Palette;
                        for (int i = 0; i < 256; i++)
                        {
                            cp.Entries[i] = Color.FromArgb(i, i, i);
                        }
                        temBitmap.Palette = cp;
                        bufferBitmaps[indexbufferBitmaps] = temBitmap;
                    }
                    BitmapData bitmapData = temBitmap.LockBits(new System.Drawing.Rectangle(0, 0, imageWidth, imageHeight), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);

                    IntPtr bmpData = bitmapData.Scan0;
                    int width = imageWidth;
                    if (width == bitmapData.Stride)
                    {
                        Marshal.Copy(imageBuffer, 0, bmpData, bitmapData.Stride * imageHeight);
                    }
                    else
                    {
                        for (int i = 0; i < temBitmap.Height; i++)
                        {
                            // Row-by-row copy when the stride includes padding: each source row of
                            // imageWidth bytes goes to the start of its padded target row.
                            Marshal.Copy(imageBuffer, i * width, new IntPtr(bmpData.ToInt64() + i * bitmapData.Stride), imageWidth);
                        }
                    }
                    temBitmap.UnlockBits(bitmapData);

                }


            }

            // snapBitmap is the ring slot itself; after three more frames the ring wraps and this
            // bitmap is rewritten.
            snapBitmap = temBitmap;
            if (bsnapBitmap)
            {
                // The snapshot keeps only the first byte of each pixel, which is the blue byte for
                // 24bpp frames and the grey level for 8bpp frames.
                sourceDatas = ToDatas(temBitmap);
                bsnapBitmap = false;
                // In free run with detection on and no waiting caller, the snapshot itself raises
                // HardwareTrtiger.
                if (HardwareTrtiger != null && triggerMode == TriggerMode.FreeMode && bDelectStrat && !bWaintScreenshot)
                {
                    HardwareTrtiger.BeginInvoke(null, snapBitmap, null, null);
                }
            }

            if (HardwareTrtiger != null && (triggerMode == TriggerMode.HardwareTrigger || (!bWaintScreenshot && triggerMode == TriggerMode.SoftTrigger)))
            {
                HardwareTrtiger.BeginInvoke(null, snapBitmap, null, null);
            }



            // In free run with a second image set, the downsampled still image is painted instead
            // of the live frame. The lock stops the timer from replacing it during the paint.
            if (bShowSecondImage && triggerMode == TriggerMode.FreeMode)
            {
                lock (lockShowSecond)
                {
                    CustomOverlayUpdate(showSecondImage);
                }
            }
            else
            {
                if (!bDelectStrat || triggerMode == TriggerMode.FreeMode)
                    CustomOverlayUpdate(bufferBitmaps[indexbufferBitmaps]);
            }

            // Advances the ring 0, 1, 2, 0, so the next frame writes a different slot.
            indexbufferBitmaps++;
            if (indexbufferBitmaps >= maxbufferBitmaps)
                indexbufferBitmaps = 0;


            bInFuntionCallBack = false;
        }

        private byte[] rgbImageBuffer = null;
        private byte[] imageBuffer = null;
        /// <summary>
        /// Allocated with AllocCoTaskMem by Start and again when TemCapinfo_SendInfo changes ROI or
        /// format.
        /// </summary>
        private IntPtr m_pRawBuffer = IntPtr.Zero;
        /// <summary>
        /// Keep-running flag for FrameFeature; cleared by Stop and when switching to callback mode.
        /// </summary>
        private bool bFeatre = true;


        private DateTime befferTimer = DateTime.Now;
        private TimeSpan temTimeSpan = new TimeSpan();
        /// <summary>
        /// frmCapinfo form opened by ShowVideoPropertyDlg; reused until it is disposed.
        /// </summary>
        private frmCapinfo temCapinfo = null;



        /// <summary>
        /// Despite the name, returns the percentage of pixels in rectAcea whose first byte is at
        /// least tempGray. Example: a 10×10 region with 25 such pixels gives 25. The rectangle must
        /// lie inside the bitmap for LockBits, and an empty rectangle gives 0/0, which is NaN.
        /// </summary>
        public unsafe void ReadImageGray(Bitmap sourceBitmap, Rectangle rectAcea, byte tempGray, out float avgGray)
        {
            avgGray = 0;

            int fpoint = Image.GetPixelFormatSize(sourceBitmap.PixelFormat) / 8;
            BitmapData bitmapData = sourceBitmap.LockBits(rectAcea, System.Drawing.Imaging.ImageLockMode.ReadOnly, sourceBitmap.PixelFormat);
            int SourRemain = bitmapData.Stride;
            // A sub-rectangle lock keeps the full bitmap stride, so skipping stride minus the
            // region's row bytes lands on the region's next row.
            int SourOffset = SourRemain - rectAcea.Width * fpoint;
            byte* sourecPointer = (byte*)bitmapData.Scan0;

            for (int i = 0; i < rectAcea.Height; i++)
            {
                for (int j = 0; j < rectAcea.Width; j++)
                {

                    if (*sourecPointer >= tempGray) avgGray++;
                    sourecPointer += fpoint;
                }
                sourecPointer += SourOffset;
            }

            avgGray = (avgGray) / (rectAcea.Height * rectAcea.Width) * 100;

            sourceBitmap.UnlockBits(bitmapData);
        }

        /// <summary>
        /// Reads the settings from the file SaveProject writes. It returns false when the file is
        /// missing or any exception occurs, including types rejected by ProjectBinder; in that case
        /// temHikvisionPorject is left unchanged.
        /// </summary>
        private bool LoadProject()
        {
            string temName = filePath + "\\" + name + ".bin";
            try
            {
                if (File.Exists(temName))
                {
                    using (FileStream fs = new System.IO.FileStream(temName, FileMode.Open, FileAccess.Read))
                    {
                        fs.Seek(0, SeekOrigin.Begin);
                        BinaryFormatter bFormat = new BinaryFormatter();
                        bFormat.Binder = new ProjectBinder();
                        temHikvisionPorject = (HikvisionPorject)bFormat.Deserialize(fs);
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves the types named in the stream, allowing only types from the assembly that
        /// defines HikvisionPorject, value types, string, and arrays of value types. Any other
        /// type, or one that cannot be resolved, throws SerializationException, which LoadProject
        /// turns into false.
        /// </summary>
        private sealed class ProjectBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type != null &&
                    (type.Assembly == typeof(HikvisionPorject).Assembly
                     || type.IsValueType
                     || type == typeof(string)
                     || (type.IsArray && type.GetElementType().IsValueType)))
                {
                    return type;
                }
                throw new SerializationException("Type not allowed: " + typeName);
            }
        }

        /// <summary>
        /// Clears the loop flag, so the polling thread exits after its current iteration, then
        /// stops grabbing. Returns the SDK code, or 0 without a camera.
        /// </summary>
        public int Stop()
        {
            int nRet = 0;
            bFeatre = false;
            if (m_pMyCamera != null)
            {
                nRet = m_pMyCamera.MV_CC_StopGrabbing_NET();
            }
            return nRet;
        }

        /// <summary>
        /// Creates a new buffered-graphics context and back buffer matching the control's
        /// DisplayRectangle. This must run before frames can be painted, and it also lets resizes
        /// reallocate the buffer.
        /// </summary>
        public void LiveStart()
        {
            lock (lockBuffereGh)
            {
                bc = new BufferedGraphicsContext();
                buffereGh = bc.Allocate(disControl.CreateGraphics(), disControl.DisplayRectangle);
            }
            liveStart = true;
        }
        /// <summary>
        /// Stops refreshing the ring; frames still raise events and repaint, using bitmaps already
        /// in the ring.
        /// </summary>
        public void LiveStop()
        {
            liveStart = false;
        }

        /// <summary>
        /// Keeps one frmCapinfo instance, wiring its events only when creating it. Its SendInfo
        /// event applies settings through TemCapinfo_SendInfo, and its AOI event feeds the overlay.
        /// </summary>
        public void ShowVideoPropertyDlg()
        {
            if (temCapinfo == null || temCapinfo.IsDisposed)
            {
                temCapinfo = new frmCapinfo(m_pMyCamera, deviceName, temHikvisionPorject);
                temCapinfo.ShowAoiRect += TemCapinfo_ShowAoiRect;
                temCapinfo.SendInfo += TemCapinfo_SendInfo;
                temCapinfo.FormClosed += TemCapinfo_FormClosed;
            }
            temCapinfo.TopMost = true;
            temCapinfo.Show();

        }

        /// <summary>
        /// Closing the form also hides the AOI rectangle.
        /// </summary>
        private void TemCapinfo_FormClosed(object sender, FormClosedEventArgs e)
        {
            bShowAoi = false;
        }

        /// <summary>
        /// Applies settings sent by the form or by SetROI. Only ROI, pixel format, packet size and
        /// capture mode are written to the camera here, with grabbing stopped around the change and
        /// restarted after it. All fields are then stored, the AOI offsets refreshed and the
        /// project saved.
        /// </summary>
        private void TemCapinfo_SendInfo(HikvisionPorject hikvisionPorject)
        {
            bool reStart = false;
            int nRet = 0;
            if (temHikvisionPorject.imageSize != hikvisionPorject.imageSize ||
                temHikvisionPorject.pixelFormat != hikvisionPorject.pixelFormat || temHikvisionPorject.PacketSize != hikvisionPorject.PacketSize)
            {
                reStart = true;
                nRet = m_pMyCamera.MV_CC_StopGrabbing_NET();

                Rectangle oRect = temHikvisionPorject.imageSize;
                Rectangle nRect = hikvisionPorject.imageSize;
                int smallX = 4;
                int smallY = 4;
                MyCamera.MVCC_INTVALUE stParam = new MyCamera.MVCC_INTVALUE();
                nRet = m_pMyCamera.MV_CC_GetIntValue_NET("Width", ref stParam);

                smallX = Convert.ToInt32(stParam.nInc);
                nRet = m_pMyCamera.MV_CC_GetIntValue_NET("Height", ref stParam);

                smallY = Convert.ToInt32(stParam.nInc);
                // The new ROI is rounded down to the camera's increments, as in SetProject; for
                // example, with a step of 4, Y 10 becomes 8.
                nRect.X -= nRect.X % smallX;
                nRect.Width -= nRect.Width % smallX;
                nRect.Y -= nRect.Y % smallY;
                nRect.Height -= nRect.Height % smallY;
                hikvisionPorject.imageSize = nRect;

                // Compared with the old ROI to pick the write order that keeps offset + size
                // within the sensor; see SetProject.
                if (oRect.X > nRect.X)
                {
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("OffsetX", nRect.X);
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("Width", nRect.Width);
                }
                else
                {
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("Width", nRect.Width);
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("OffsetX", nRect.X);
                }

                if (oRect.Y > nRect.Y)
                {
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("OffsetY", nRect.Y);
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("Height", nRect.Height);
                }
                else
                {
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("Height", nRect.Height);
                    nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("OffsetY", nRect.Y);

                }

                //设置数据包大小
                nRet = m_pMyCamera.MV_CC_SetIntValueEx_NET("GevSCPSPacketSize", hikvisionPorject.PacketSize);

                //设置像素格式
                MyCamera.MvGvspPixelType enValue = (MyCamera.MvGvspPixelType)Enum.Parse(typeof(MyCamera.MvGvspPixelType), hikvisionPorject.pixelFormat);
                nRet = m_pMyCamera.MV_CC_SetEnumValue_NET("PixelFormat", (uint)enValue);


                nRet = m_pMyCamera.MV_CC_GetIntValue_NET("PayloadSize", ref stParam);
                temPayloadSize = stParam.nCurValue;

                // Payload size can change with ROI or format, so a new frame buffer of the new
                // size is allocated for GetOneFrame.
                m_pRawBuffer = Marshal.AllocCoTaskMem(Convert.ToInt32(temPayloadSize));
            }

            if (temHikvisionPorject.usedSnapShot != hikvisionPorject.usedSnapShot)
            {
                if (!reStart)
                {
                    reStart = true;
                    nRet = m_pMyCamera.MV_CC_StopGrabbing_NET();
                }
                // The old project used callback mode and the new one polls: the callback is
                // unregistered, and a grab thread is created and started only in free run.
                if (!temHikvisionPorject.usedSnapShot)
                {
                    nRet = m_pMyCamera.MV_CC_RegisterImageCallBack_NET(null, IntPtr.Zero);
                    m_grabThread = new System.Threading.Thread(FrameFeature);
                    bFeatre = true;
                    if (triggerMode == TriggerMode.FreeMode)
                        m_grabThread.Start();
                }
                else
                {
                    // Going from polling to callback mode: the loop flag stops the grab thread and
                    // the stored delegate is registered.
                    bFeatre = false;
                    OutputDelegate = new MyCamera.cbOutputdelegate(RegisterImageCallBackEx_NET);
                    nRet = m_pMyCamera.MV_CC_RegisterImageCallBack_NET(OutputDelegate, IntPtr.Zero);
                }

            }
            if (reStart)
            {
                nRet = m_pMyCamera.MV_CC_StartGrabbing_NET();
            }
            temHikvisionPorject = hikvisionPorject;
            usedSnapShot = temHikvisionPorject.usedSnapShot;
            waitTimer = (ushort)temHikvisionPorject.WaitTimer;
            SetAoiOffset();
            // Saved to "<FilePath>\<VideoName>.bin", so the next Start loads these settings.
            SaveProject();
        }

        /// <summary>
        /// Polling loop that runs while the mode is free run and bFeatre is set. Each pass sleeps
        /// max(100, waitTimer) ms, so at most about ten frames per second are taken at the default.
        /// Each grabbed frame is handled the same way as in the SDK callback.
        /// </summary>
        private void FrameFeature()
        {
            int nRet = 0;
            while (triggerMode == TriggerMode.FreeMode && bFeatre)
            {
                if (waitTimer < 100)
                    Thread.Sleep(100);
                else
                    Thread.Sleep(waitTimer);
                nRet = m_pMyCamera.MV_CC_GetOneFrame_NET(m_pRawBuffer, temPayloadSize, ref temFrameOutInfo);

                if (nRet == MyCamera.MV_OK)
                {
                    if (IsMonoData(temFrameOutInfo.enPixelType))
                    {
                        temSizePixeFormat = 1;
                        bColorBitmap = false;

                    }
                    else
                    {
                        temSizePixeFormat = 3;
                        bColorBitmap = true;
                    }

                    if (imageBuffer == null || temSizePixeFormat != sizePixeformat || imageWidth != temFrameOutInfo.nWidth || imageHeight != temFrameOutInfo.nHeight)
                    {

                        imageHeight = temFrameOutInfo.nHeight;
                        imageWidth = temFrameOutInfo.nWidth;
                        sizePixeformat = temSizePixeFormat;
                        imageBuffer = new byte[imageHeight * imageWidth * sizePixeformat];
                        imageSize = new System.Drawing.Size(imageWidth, imageHeight);
                    }

                    CopyFrame(m_pRawBuffer, temFrameOutInfo.enPixelType);

                    if (!bInFuntionCallBack)
                        ThreadPool.QueueUserWorkItem(new WaitCallback(FuntionCallBack));
                }
            }
        }

        /// <summary>
        /// Stores the AOI from the form in sensor coordinates and whether to draw it.
        /// </summary>
        private void TemCapinfo_ShowAoiRect(bool bShowDraw, Rectangle rectAoi)
        {
            bShowAoi = bShowDraw;
            this.rectAoi = rectAoi;
        }

        /// <summary>
        /// Lists the serial numbers of the enumerated cameras; choosing one calls Open(string) with
        /// that serial.
        /// </summary>
        public void SelectVideoDlg()
        {
            List<object> handles;
            List<string> names;
            GetAllCamera(out handles, out names);
            using (frmSelectVideo selectVideo = new frmSelectVideo(names))
            {
                selectVideo.SelectHikvision += (sender, name) => Open(name);
                selectVideo.ShowDialog();
            }
        }

        private bool bInduction = false;
        /// <summary>
        /// The induction settings below are stored values; only InductionDelectTimer does more than
        /// store its value.
        /// </summary>
        public bool BInduction
        {
            get
            { return bInduction; }
            set
            { bInduction = value; }
        }

        private bool bInductionReverse = false;
        public bool BInductionReverse
        {
            get { return bInductionReverse; }
            set { bInductionReverse = value; }
        }

        private float inductionGray = 0;
        public float InductionGray
        {
            get
            { return inductionGray; }
            set
            { inductionGray = value; }
        }
        private float temInductionGray = 0;

        private byte divisionGray = 100;
        public byte DivisionGray
        {
            get
            { return divisionGray; }
            set
            { divisionGray = value; }
        }

        private Rectangle inductionRect = new Rectangle();
        public Rectangle InductionRect
        {
            get
            { return inductionRect; }
            set
            { inductionRect = value; }
        }
        private bool bDownInduction = false;

        private int inductionInterval = 0;
        public int InductionInterval
        {
            get
            { return inductionInterval; }
            set
            { inductionInterval = value; }
        }
        private int temInductionInterval = 0;
        private int inductionDelectTimer = 0;
        public int InductionDelectTimer
        {
            get
            { return inductionDelectTimer; }
            // The first assignment creates a one-shot timer with this interval, and later ones
            // change the interval. System.Timers.Timer rejects an interval of zero or less with
            // ArgumentException.
            set
            {
                inductionDelectTimer = value;
                if (InductionDelectInTimer == null)
                {
                    InductionDelectInTimer = new System.Timers.Timer(inductionDelectTimer);
                    InductionDelectInTimer.AutoReset = false;
                }
                else
                    InductionDelectInTimer.Interval = value;
            }
        }

        private Font InductionFont = new System.Drawing.Font("宋体", 24);


        private System.Timers.Timer InductionDelectInTimer = null;

        private int inductionStable = 0;

        public int InductionStable
        {
            get { return inductionStable; }
            set { inductionStable = value; }
        }
        private int temInductionStable = 0;

        /// <summary>
        /// Returns the stored array itself, so callers see later snapshots replace it but must not
        /// modify it expecting a private copy.
        /// </summary>
        public byte[,] ScreenshotDatas
        {
            get
            {
                return sourceDatas;
            }
        }

        /// <summary>
        /// Converts the bitmap to a grey array (first byte per pixel) and restarts the timer, so
        /// the second image is rebuilt within 200 ms. Disabling before enabling resets the interval
        /// count. Null stops the timer and hides the second image.
        /// </summary>
        public void SetShowImage(Bitmap showBitmap)
        {
            if (showBitmap != null)
            {
                sourceDatas = ToDatas(showBitmap);
                if (changeShowImageTimer.Enabled) changeShowImageTimer.Enabled = false;
                changeShowImageTimer.Enabled = true;
            }
            else
            {
                if (changeShowImageTimer.Enabled) changeShowImageTimer.Enabled = false;
                bShowSecondImage = false;
                showSecondImage = null;
            }
        }

        /// <summary>
        /// Re-applies the saved settings file. If it cannot be read, the current settings are
        /// written out instead, creating the file.
        /// </summary>
        public void ReLoadProject()
        {
            if (LoadProject())
            {
                SetProject();
            }
            else
            {
                SaveProject();
            }
        }

        /// <summary>
        /// Like SetShowImage but takes the array directly, by reference. Null also disposes the
        /// second image and clears sourceDatas, so ScreenshotBitmap then returns null.
        /// </summary>
        public void SetShowDatas(byte[,] showDatas)
        {
            if (showDatas != null)
            {
                sourceDatas = showDatas;
                if (changeShowImageTimer.Enabled) changeShowImageTimer.Enabled = false;
                changeShowImageTimer.Enabled = true;
            }
            else
            {
                if (changeShowImageTimer.Enabled) changeShowImageTimer.Enabled = false;
                bShowSecondImage = false;
                if (showSecondImage != null)
                {
                    showSecondImage.Dispose();
                    showSecondImage = null;
                }
                if (sourceDatas != null)
                {
                    sourceDatas = null;
                }
            }
        }

        /// <summary>
        /// 图像转换
        /// </summary>
        private unsafe byte[,] ToDatas(Bitmap bitmap)
        {
            // Copies the first byte of each pixel into [row, column]: the palette index for 8bpp,
            // the blue byte for 24bpp.
            int height = bitmap.Height;
            int width = bitmap.Width;
            byte[,] rdatas = new byte[height, width];

            int fpoint = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
            BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
            int SourRemain = bitmapData.Stride;
            int SourOffset = SourRemain - width * fpoint;
            byte* sourecPointer = (byte*)bitmapData.Scan0;

            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    rdatas[i, j] = *sourecPointer;
                    sourecPointer += fpoint;
                }
                sourecPointer += SourOffset;
            }

            bitmap.UnlockBits(bitmapData);

            return rdatas;
        }

        /// <summary>
        /// 图像转换
        /// </summary>
        private unsafe Bitmap DatasToShowImage(byte[,] datas)
        {
            // Inverse of ToDatas: dimension 0 is the height and dimension 1 the width, written
            // into a new 8bpp grey bitmap. Null input gives null.
            Bitmap temBitmap = null;
            if (datas != null)
            {
                int width = datas.GetLength(1);
                int height = datas.GetLength(0);

                temBitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

                System.Drawing.Imaging.ColorPalette cp = temBitmap.Palette;
                for (int i = 0; i < 256; i++)
                {
                    cp.Entries[i] = Color.FromArgb(i, i, i);
                }
                temBitmap.Palette = cp;




                BitmapData bitmapData = temBitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, temBitmap.PixelFormat);
                int SourRemain = bitmapData.Stride;
                // Skips row padding; for example, width 10 with stride 12 skips 2 bytes per row.
                int SourOffset = SourRemain - width;
                byte* sourecPointer = (byte*)bitmapData.Scan0;

                for (int i = 0; i < height; i++)
                {
                    for (int j = 0; j < width; j++)
                    {
                        *sourecPointer = datas[i, j];
                        sourecPointer++;
                    }
                    sourecPointer += SourOffset;
                }

                temBitmap.UnlockBits(bitmapData);
            }
            return temBitmap;
        }

        /// <summary>
        /// Works out which part of sourceDatas is visible when the image is panned by (dx,dy) and
        /// zoomed by ds on an mW×mH display. That part is returned downsampled by a power of two,
        /// so the remaining zoom stays above 0.5. dx1 and dy1 give the crop origin in source pixels
        /// and ds1 the downsampling factor. When nothing is visible, showDatas is null and ds1 is
        /// 1.
        /// </summary>
        private void GetShowDatas(byte[,] sourceDatas, int dx, int dy, float ds, int mW, int mH, out byte[,] showDatas, out int dx1, out int dy1, out float ds1)
        {

            showDatas = null;
            ds1 = 1.0f;
            dx1 = 0;
            dy1 = 0;
            int sourcewidth = sourceDatas.GetLength(1);
            int sourceheight = sourceDatas.GetLength(0);

            float dsv = ds;
            float tembs = ds1;
            // Halves the factor until the remaining zoom exceeds 0.5. Example: ds 0.3 gives tembs
            // 0.5; ds 0.25 gives 0.25; ds 1 gives 1. ds must be above zero, since doubling zero or
            // a negative value never passes 0.5.
            while (dsv <= 0.5)
            {
                tembs /= 2;
                dsv *= 2;
            }

            // Visible extent in source pixels from the pan origin to the right or bottom edge of
            // the display.
            float widthValue = (mW - dx) / ds;
            float heightValue = (mH - dy) / ds;

            int width = 0;
            int height = 0;
            if (dx < 0)
            {
                // A negative pan shifts the image left, so the crop starts at source column
                // -dx/ds. Example: dx -200 and ds 0.5 give dx1 400.
                dx1 = (int)(-dx / ds);

                // Output width is the smaller of the visible extent and the remaining source,
                // times tembs. Example: mW 800, dx -200, ds 0.5 give widthValue 2000. With a 3000
                // px source and dx1 400, 2600 remain. tembs is 0.5, so the width is 1000.
                width = (widthValue < (sourcewidth - dx1)) ? (int)(widthValue * tembs) : (int)((sourcewidth - dx1) * tembs);

            }
            else
            {
                dx1 = 0;
                width = (widthValue < sourcewidth) ? (int)(widthValue * tembs) : (int)(sourcewidth * tembs);
            }

            if (dy < 0)
            {
                dy1 = (int)(-dy / ds);

                height = (heightValue < (sourceheight - dy1)) ? (int)(heightValue * tembs) : (int)((sourceheight - dy1) * tembs);
            }
            else
            {
                dy1 = 0;
                height = (heightValue < sourceheight) ? (int)(heightValue * tembs) : (int)(sourceheight * tembs);
            }


            if (height > 0 && width > 0)
            {
                // Source step per output pixel: tembs 0.5 gives 2, so every second pixel of every
                // second row is taken, without averaging.
                int showds = (int)(1 / tembs);
                if (showds == 0) showds = 1;

                showDatas = new byte[height, width];
                ds1 = tembs;

                // Both the source and target bounds are checked, so float rounding in width and
                // height cannot read past sourceDatas.
                for (int i = dy1, j = 0; i < sourceheight && j < height; i += showds, j++)
                {
                    int m = dx1;
                    int k = 0;
                    while (m < sourcewidth && k < width)
                    {

                        showDatas[j, k] = sourceDatas[i, m];
                        m += showds;
                        k++;
                    }
                }

            }
        }
    }
}
