using System;
using System.Drawing;

namespace AoIVideo.HikvisionMv
{
    /// <summary> data we need to save for each camera </summary>
    [Serializable]
    public struct HikvisionPorject
    {
        #region Preview Hardware

        /// <summary> auto mode, grab mode, normal mode </summary>
        public VideoMode showMode;

        /// <summary>
        /// As a struct, this is copied on assignment and when passed to a changed handler, so edits
        /// to a copy never reach the caller's settings.
        /// </summary>
        public int OffsetX;
        public int OffsetY;
        public int Width;
        public int Height;

        #endregion Preview Hardware

        #region Preview Software

        /// <summary>
        /// Each setting is held as both a raw int and a double; nothing here keeps the pair in
        /// agreement.
        /// </summary>
        public int exposureTimeRaw;
        public double exposureTime;

        public int gainRaw;
        public double gain;

        /// <summary> Gamma correction. </summary>
        public bool bGamma;

        public double gamma;

        //_colorFactor, color the image.
        public int RedValue;

        public int GreenValue;
        public int BlueValue;

        public Rectangle imageSize;

        public int NoiseReduction;

        public int AirspaceNoiseReduction;

        public int TemporalNoiseReduction;

        #endregion Preview Software

        /// <summary> Reverses the direction of the image (right to left). </summary>
        public bool ReverseX;

        /// <summary> Reverses the image in the Y direction (top to bottom). </summary>
        public bool ReverseY;

        /// <summary>
        /// In a default struct, pixelFormat, triggerEgde and LineSource are null, not empty.
        /// </summary>
        public string pixelFormat;

        public bool BlackLevelEnable;
        public int BlackLevel;

        public int triggerDelay;
        public string triggerEgde;
        public int Sharpness;
        public bool SharpnessEnable;
        public ushort PacketSize;
        public bool EnableFrame;
        public float FrameRate;
        public bool LineInverter;
        public string LineSource;
        public int WaitTimer;
        public bool usedSnapShot;
    }

    /// <summary> event for Hikvision camera </summary>
    public delegate void HikvisionProjcetChangedHalder(object sender, HikvisionPorject hikvisionPor);

    public delegate void SelectHikvisionHalder(object sender, string name);
}
