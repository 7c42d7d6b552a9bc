// STAND-IN for the Hikvision MVS SDK's .NET wrapper (MvCameraControl.Net.dll) and the cameras behind it.
// Written from the calls in src/ only: it simulates cameras that show a scene image, it is not the SDK.
// MVCAM_DEVICES lists the cameras ("GigE:SERIAL;USB:SERIAL", unset: one of each, empty: none),
// MVCAM_SCENE names the image they see (unset: a 640x480 gray gradient),
// MVCAM_LINE0_MS is the period of the simulated Line0 trigger pulses (unset: 500).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace MvCamCtrl.NET
{
    /// <summary>
    /// Each simulated camera keeps its features in one table per serial, shared by every MyCamera
    /// in the process, and every failure returns the same code -1. The SDK instead reports distinct
    /// MV_E_ error codes for different failures.
    /// </summary>
    public class MyCamera
    {
        public const int MV_OK = 0;
        public const uint MV_GIGE_DEVICE = 1;
        public const uint MV_USB_DEVICE = 4;
        private const int Refused = -1;

        public enum MV_CAM_TRIGGER_MODE { MV_TRIGGER_MODE_OFF, MV_TRIGGER_MODE_ON }
        /// <summary>
        /// The SDK's trigger source enum also lists Line1 to Line3 and a counter source and numbers
        /// software after them, so its software value is not 1 as here.
        /// </summary>
        public enum MV_CAM_TRIGGER_SOURCE { MV_TRIGGER_SOURCE_LINE0, MV_TRIGGER_SOURCE_SOFTWARE }
        /// <summary>
        /// The SDK's exposure auto enum also has once and continuous modes; this one only has off.
        /// </summary>
        public enum MV_CAM_EXPOSURE_AUTO_MODE { MV_EXPOSURE_AUTO_MODE_OFF }
        /// <summary>
        /// As with exposure, the SDK's gain mode enum also has once and continuous modes; only off
        /// exists here.
        /// </summary>
        public enum MV_CAM_GAIN_MODE { MV_GAIN_MODE_OFF }

        /// <summary>
        /// These values run 1, 2, 3 and so on and do not match the SDK, whose pixel type codes also
        /// encode the bits per pixel. Of these formats, the simulated devices accept only Mono8,
        /// RGB8_Packed and BayerRG8.
        /// </summary>
        public enum MvGvspPixelType : uint
        {
            PixelType_Gvsp_Mono8 = 1,
            PixelType_Gvsp_Mono10,
            PixelType_Gvsp_Mono10_Packed,
            PixelType_Gvsp_Mono12,
            PixelType_Gvsp_Mono12_Packed,
            PixelType_Gvsp_BayerGR8,
            PixelType_Gvsp_BayerRG8,
            PixelType_Gvsp_BayerGB8,
            PixelType_Gvsp_BayerBG8,
            PixelType_Gvsp_BayerGR10,
            PixelType_Gvsp_BayerRG10,
            PixelType_Gvsp_BayerGB10,
            PixelType_Gvsp_BayerBG10,
            PixelType_Gvsp_BayerGR12,
            PixelType_Gvsp_BayerRG12,
            PixelType_Gvsp_BayerGB12,
            PixelType_Gvsp_BayerBG12,
            PixelType_Gvsp_BayerGR10_Packed,
            PixelType_Gvsp_BayerRG10_Packed,
            PixelType_Gvsp_BayerGB10_Packed,
            PixelType_Gvsp_BayerBG10_Packed,
            PixelType_Gvsp_BayerGR12_Packed,
            PixelType_Gvsp_BayerRG12_Packed,
            PixelType_Gvsp_BayerGB12_Packed,
            PixelType_Gvsp_BayerBG12_Packed,
            PixelType_Gvsp_YCBCR411_8_CBYYCRYY,
            PixelType_Gvsp_YUV422_Packed,
            PixelType_Gvsp_YUV422_YUYV_Packed,
            PixelType_Gvsp_RGB8_Packed
        }

        public struct MV_CC_DEVICE_INFO_LIST
        {
            public uint nDeviceNum;
            public IntPtr[] pDeviceInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_CC_DEVICE_INFO
        {
            public uint nTLayerType;
            /// <summary>
            /// Only 64 bytes are carried here, holding the serial from the first byte. The SDK's
            /// device info has version and MAC address fields before this union, and its GigE part
            /// is much larger.
            /// </summary>
            public SPECIAL_INFO SpecialInfo;

            [StructLayout(LayoutKind.Sequential)]
            public struct SPECIAL_INFO
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
                public byte[] stGigEInfo;
            }
        }

        /// <summary>
        /// The SDK's GigE info struct holds IP settings, manufacturer, model and version strings
        /// ahead of the serial; here the serial is the only field, so it lines up with the first
        /// bytes written by Device.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_GIGE_DEVICE_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string chSerialNumber;
        }

        /// <summary>
        /// Like the GigE struct, the SDK's USB3 info has endpoint, vendor, product and name fields
        /// before the serial; here only the serial exists.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_USB3_DEVICE_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string chSerialNumber;
        }

        /// <summary>
        /// The SDK's frame info also carries the frame number, timestamps, frame length and lost
        /// packet count; only size and pixel type are filled in here.
        /// </summary>
        public struct MV_FRAME_OUT_INFO
        {
            public ushort nWidth;
            public ushort nHeight;
            public MvGvspPixelType enPixelType;
        }

        /// <summary>
        /// The SDK's int value struct also gives nMax and nMin; a caller here sees only the current
        /// value and increment.
        /// </summary>
        public struct MVCC_INTVALUE
        {
            public uint nCurValue;
            public uint nInc;
        }

        /// <summary>
        /// The SDK's float value struct also has fMax and fMin.
        /// </summary>
        public struct MVCC_FLOATVALUE
        {
            public float fCurValue;
        }

        public struct MVCC_ENUMVALUE
        {
            public uint nCurValue;
            public uint nSupportedNum;
            public uint[] nSupportValue;
        }

        public delegate void cbOutputdelegate(IntPtr pData, ref MV_FRAME_OUT_INFO pFrameInfo, IntPtr pUser);

        /// <summary> one simulated camera: its sensor sees the scene, its features are a table </summary>
        private sealed class Device
        {
            public readonly string Serial;
            public readonly IntPtr Info;
            public int SensorWidth;
            public int SensorHeight;
            public byte[] Scene; // R, G, B a pixel
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            public readonly Dictionary<string, uint> Increments = new Dictionary<string, uint>();
            public readonly Dictionary<string, uint[]> EnumChoices = new Dictionary<string, uint[]>();
            public MyCamera Owner;

            public Device(string serial, uint layer)
            {
                Serial = serial;
                MV_CC_DEVICE_INFO info = new MV_CC_DEVICE_INFO();
                info.nTLayerType = layer;
                info.SpecialInfo.stGigEInfo = new byte[64];
                System.Text.Encoding.ASCII.GetBytes(serial, 0, Math.Min(serial.Length, 63), info.SpecialInfo.stGigEInfo, 0);
                Info = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MV_CC_DEVICE_INFO)));
                Marshal.StructureToPtr(info, Info, false);
                LoadScene(Environment.GetEnvironmentVariable("MVCAM_SCENE"));

                Values["Width"] = (long)SensorWidth;
                Values["Height"] = (long)SensorHeight;
                Values["OffsetX"] = 0L;
                Values["OffsetY"] = 0L;
                foreach (string name in new[] { "Width", "Height", "OffsetX", "OffsetY" })
                    Increments[name] = 2;
                Values["PayloadSize"] = 0L; // computed when read
                Values["Sharpness"] = 0L;
                Values["BlackLevel"] = 0L;
                Values["GevSCPSPacketSize"] = 1500L;
                Values["ExposureTime"] = 5000f;
                Values["Gain"] = 0f;
                Values["Gamma"] = 1f;
                Values["AcquisitionFrameRate"] = 10f;
                Values["TriggerDelay"] = 0f;
                foreach (string name in new[] { "GammaEnable", "AcquisitionFrameRateEnable", "SharpnessEnable", "ReverseX", "ReverseY", "BlackLevelEnable" })
                    Values[name] = false;
                EnumChoices["PixelFormat"] = new[] { (uint)MvGvspPixelType.PixelType_Gvsp_Mono8, (uint)MvGvspPixelType.PixelType_Gvsp_RGB8_Packed, (uint)MvGvspPixelType.PixelType_Gvsp_BayerRG8 };
                EnumChoices["TriggerActivation"] = new uint[] { 0, 1 };
                EnumChoices["ExposureAuto"] = EnumChoices["GainAuto"] = new uint[] { 0, 1 };
                EnumChoices["TriggerMode"] = new[] { (uint)MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_OFF, (uint)MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON };
                EnumChoices["TriggerSource"] = new[] { (uint)MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_LINE0, (uint)MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE };
                foreach (KeyValuePair<string, uint[]> choice in EnumChoices)
                    Values[choice.Key] = choice.Value[0];
            }

            private void LoadScene(string path)
            {
                if (string.IsNullOrEmpty(path))
                {
                    SensorWidth = 640;
                    SensorHeight = 480;
                    Scene = new byte[SensorWidth * SensorHeight * 3];
                    for (int i = 0; i < Scene.Length; i++)
                    {
                        int pixel = i / 3;
                        Scene[i] = (byte)((pixel % SensorWidth + pixel / SensorWidth) * 255 / (SensorWidth + SensorHeight - 2));
                    }
                    return;
                }
                using (Bitmap image = new Bitmap(path))
                {
                    SensorWidth = image.Width;
                    SensorHeight = image.Height;
                    Scene = new byte[SensorWidth * SensorHeight * 3];
                    BitmapData data = image.LockBits(new Rectangle(0, 0, SensorWidth, SensorHeight), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    byte[] row = new byte[SensorWidth * 3];
                    for (int y = 0; y < SensorHeight; y++)
                    {
                        Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), row, 0, row.Length);
                        for (int x = 0; x < row.Length; x += 3)
                        {
                            int i = y * row.Length + x;
                            Scene[i] = row[x + 2];
                            Scene[i + 1] = row[x + 1];
                            Scene[i + 2] = row[x];
                        }
                    }
                    image.UnlockBits(data);
                }
            }

            /// <summary> refuses a value outside the feature's choices, or an ROI outside the sensor </summary>
            public bool Accepts(string name, object value)
            {
                uint[] choices;
                if (EnumChoices.TryGetValue(name, out choices))
                    return Array.IndexOf(choices, (uint)value) >= 0;
                switch (name)
                {
                    case "PayloadSize": return false;
                    case "Width": return Fits((long)value, 1, (long)Values["OffsetX"], SensorWidth);
                    case "OffsetX": return Fits((long)value, 0, (long)Values["Width"], SensorWidth);
                    case "Height": return Fits((long)value, 1, (long)Values["OffsetY"], SensorHeight);
                    case "OffsetY": return Fits((long)value, 0, (long)Values["Height"], SensorHeight);
                }
                return true;
            }

            private static bool Fits(long value, long least, long other, int sensor)
            {
                return value >= least && value + other <= sensor;
            }

            public int BytesPerPixel
            {
                get { return (uint)Values["PixelFormat"] == (uint)MvGvspPixelType.PixelType_Gvsp_RGB8_Packed ? 3 : 1; }
            }

            /// <summary> the scene cut to the ROI, flipped, in the pixel format </summary>
            public byte[] Frame(out MV_FRAME_OUT_INFO info)
            {
                int offsetX = (int)(long)Values["OffsetX"], offsetY = (int)(long)Values["OffsetY"];
                int width = (int)(long)Values["Width"], height = (int)(long)Values["Height"];
                bool reverseX = (bool)Values["ReverseX"], reverseY = (bool)Values["ReverseY"];
                int bytes = BytesPerPixel;
                byte[] frame = new byte[width * height * bytes];
                for (int y = 0; y < height; y++)
                {
                    int sceneY = offsetY + (reverseY ? height - 1 - y : y);
                    for (int x = 0; x < width; x++)
                    {
                        int s = (sceneY * SensorWidth + offsetX + (reverseX ? width - 1 - x : x)) * 3;
                        int f = (y * width + x) * bytes;
                        if (bytes == 3)
                        {
                            frame[f] = Scene[s];
                            frame[f + 1] = Scene[s + 1];
                            frame[f + 2] = Scene[s + 2];
                        }
                        else if ((uint)Values["PixelFormat"] == (uint)MvGvspPixelType.PixelType_Gvsp_BayerRG8)
                        {
                            frame[f] = Scene[s + x % 2 + y % 2]; // R G / G B cells
                        }
                        else
                        {
                            frame[f] = (byte)((Scene[s] * 299 + Scene[s + 1] * 587 + Scene[s + 2] * 114) / 1000);
                        }
                    }
                }
                info = new MV_FRAME_OUT_INFO();
                info.nWidth = (ushort)width;
                info.nHeight = (ushort)height;
                info.enPixelType = (MvGvspPixelType)(uint)Values["PixelFormat"];
                return frame;
            }
        }

        private static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();

        private Device device;
        private cbOutputdelegate callback;
        private IntPtr user;
        private volatile bool grabbing;
        private Thread grabThread;
        private int softTriggers;
        private IntPtr frameBuffer = IntPtr.Zero;
        private int frameBufferSize;

        public static int MV_CC_EnumDevices_NET(uint nTLayerType, ref MV_CC_DEVICE_INFO_LIST stDevList)
        {
            string listed = Environment.GetEnvironmentVariable("MVCAM_DEVICES");
            if (listed == null) listed = "GigE:MV-GIGE-0001;USB:MV-USB3-0001";
            List<IntPtr> found = new List<IntPtr>();
            lock (devices)
            {
                foreach (string entry in listed.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Trim().Split(new[] { ':' }, 2);
                    if (parts.Length != 2) continue;
                    uint layer = parts[0].Trim().Equals("USB", StringComparison.OrdinalIgnoreCase) ? MV_USB_DEVICE : MV_GIGE_DEVICE;
                    if ((nTLayerType & layer) == 0) continue;
                    string serial = parts[1].Trim();
                    Device known;
                    if (!devices.TryGetValue(serial, out known))
                        devices[serial] = known = new Device(serial, layer);
                    found.Add(known.Info);
                }
            }
            stDevList.nDeviceNum = (uint)found.Count;
            stDevList.pDeviceInfo = found.ToArray();
            return MV_OK;
        }

        public int MV_CC_CreateDevice_NET(ref MV_CC_DEVICE_INFO stDeviceInfo)
        {
            byte[] chars = stDeviceInfo.SpecialInfo.stGigEInfo;
            if (chars == null) return Refused;
            int end = Array.IndexOf(chars, (byte)0);
            string serial = System.Text.Encoding.ASCII.GetString(chars, 0, end < 0 ? chars.Length : end);
            lock (devices)
            {
                if (!devices.TryGetValue(serial, out device)) return Refused;
            }
            return MV_OK;
        }

        public bool MV_CC_IsDeviceConnected_NET()
        {
            return device != null && device.Owner == this;
        }

        public int MV_CC_OpenDevice_NET()
        {
            if (device == null) return Refused;
            lock (device)
            {
                if (device.Owner != null) return Refused;
                device.Owner = this;
            }
            return MV_OK;
        }

        public int MV_CC_CloseDevice_NET()
        {
            if (!MV_CC_IsDeviceConnected_NET()) return Refused;
            MV_CC_StopGrabbing_NET();
            callback = null;
            lock (device) device.Owner = null;
            return MV_OK;
        }

        public int MV_CC_DestroyDevice_NET()
        {
            if (MV_CC_IsDeviceConnected_NET()) MV_CC_CloseDevice_NET();
            device = null;
            return MV_OK;
        }

        private int Read<T>(string name, out T value)
        {
            value = default(T);
            if (!MV_CC_IsDeviceConnected_NET()) return Refused;
            lock (device)
            {
                object stored;
                if (!device.Values.TryGetValue(name, out stored) || !(stored is T)) return Refused;
                value = (T)stored;
                if (name == "PayloadSize")
                    value = (T)(object)((long)device.Values["Width"] * (long)device.Values["Height"] * device.BytesPerPixel);
            }
            return MV_OK;
        }

        private int Write(string name, object value)
        {
            if (!MV_CC_IsDeviceConnected_NET()) return Refused;
            lock (device)
            {
                object stored;
                if (!device.Values.TryGetValue(name, out stored) || stored.GetType() != value.GetType() || !device.Accepts(name, value)) return Refused;
                device.Values[name] = value;
            }
            return MV_OK;
        }

        public int MV_CC_GetIntValue_NET(string strKey, ref MVCC_INTVALUE pstValue)
        {
            long value;
            int nRet = Read(strKey, out value);
            if (nRet != MV_OK) return nRet;
            uint increment;
            pstValue.nCurValue = (uint)value;
            pstValue.nInc = device.Increments.TryGetValue(strKey, out increment) ? increment : 1;
            return MV_OK;
        }

        public int MV_CC_SetIntValueEx_NET(string strKey, long nValue)
        {
            return Write(strKey, nValue);
        }

        public int MV_CC_GetFloatValue_NET(string strKey, ref MVCC_FLOATVALUE pstValue)
        {
            return Read(strKey, out pstValue.fCurValue);
        }

        public int MV_CC_SetFloatValue_NET(string strKey, float fValue)
        {
            return Write(strKey, fValue);
        }

        public int MV_CC_GetBoolValue_NET(string strKey, ref bool pbValue)
        {
            return Read(strKey, out pbValue);
        }

        public int MV_CC_SetBoolValue_NET(string strKey, bool bValue)
        {
            return Write(strKey, bValue);
        }

        public int MV_CC_GetEnumValue_NET(string strKey, ref MVCC_ENUMVALUE pstValue)
        {
            int nRet = Read(strKey, out pstValue.nCurValue);
            if (nRet != MV_OK) return nRet;
            pstValue.nSupportValue = (uint[])device.EnumChoices[strKey].Clone();
            pstValue.nSupportedNum = (uint)pstValue.nSupportValue.Length;
            return MV_OK;
        }

        public int MV_CC_SetEnumValue_NET(string strKey, uint nValue)
        {
            return Write(strKey, nValue);
        }

        public int MV_CC_SetTriggerMode_NET(uint nValue)
        {
            return Write("TriggerMode", nValue);
        }

        public int MV_CC_SetTriggerSource_NET(uint nValue)
        {
            return Write("TriggerSource", nValue);
        }

        public int MV_CC_RegisterImageCallBack_NET(cbOutputdelegate cbOutput, IntPtr pUser)
        {
            if (!MV_CC_IsDeviceConnected_NET()) return Refused;
            callback = cbOutput;
            user = pUser;
            return MV_OK;
        }

        public int MV_CC_StartGrabbing_NET()
        {
            if (!MV_CC_IsDeviceConnected_NET() || grabbing) return Refused;
            softTriggers = 0;
            grabbing = true;
            grabThread = new Thread(Grab) { IsBackground = true, Name = "MyCamera stand-in " + device.Serial };
            grabThread.Start();
            return MV_OK;
        }

        public int MV_CC_StopGrabbing_NET()
        {
            if (!grabbing) return Refused;
            grabbing = false;
            if (Thread.CurrentThread != grabThread) grabThread.Join();
            return MV_OK;
        }

        public int MV_CC_TriggerSoftwareExecute_NET()
        {
            uint mode, source;
            if (!grabbing || Read("TriggerMode", out mode) != MV_OK || Read("TriggerSource", out source) != MV_OK
                || mode != (uint)MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON || source != (uint)MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE)
                return Refused;
            Interlocked.Increment(ref softTriggers);
            return MV_OK;
        }

        public int MV_CC_GetOneFrame_NET(IntPtr pData, uint nDataSize, ref MV_FRAME_OUT_INFO pFrameInfo)
        {
            if (!grabbing || pData == IntPtr.Zero) return Refused;
            byte[] frame;
            lock (device) frame = device.Frame(out pFrameInfo);
            if (frame.Length > nDataSize) return Refused;
            Marshal.Copy(frame, 0, pData, frame.Length);
            return MV_OK;
        }

        /// <summary> the camera's acquisition: free running, software or Line0 triggered </summary>
        private void Grab()
        {
            int line0;
            if (!int.TryParse(Environment.GetEnvironmentVariable("MVCAM_LINE0_MS"), out line0) || line0 <= 0) line0 = 500;
            Stopwatch clock = Stopwatch.StartNew();
            while (grabbing)
            {
                Thread.Sleep(5);
                uint mode, source;
                float rate;
                bool rateEnabled;
                Read("TriggerMode", out mode);
                Read("TriggerSource", out source);
                Read("AcquisitionFrameRate", out rate);
                Read("AcquisitionFrameRateEnable", out rateEnabled);
                if (mode == (uint)MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON && source == (uint)MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE)
                {
                    if (softTriggers > 0)
                    {
                        Interlocked.Decrement(ref softTriggers);
                        Deliver();
                    }
                    continue;
                }
                double period = mode == (uint)MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON ? line0 : (rateEnabled && rate > 0 ? 1000 / rate : 100);
                if (clock.ElapsedMilliseconds >= period)
                {
                    clock.Restart();
                    Deliver();
                }
            }
        }

        /// <summary> hands a frame to the registered callback; a buffer handed out is never freed </summary>
        private void Deliver()
        {
            cbOutputdelegate output = callback;
            if (output == null) return;
            MV_FRAME_OUT_INFO info;
            byte[] frame;
            lock (device) frame = device.Frame(out info);
            if (frame.Length > frameBufferSize)
            {
                frameBuffer = Marshal.AllocHGlobal(frame.Length);
                frameBufferSize = frame.Length;
            }
            Marshal.Copy(frame, 0, frameBuffer, frame.Length);
            output(frameBuffer, ref info, user);
        }
    }
}
