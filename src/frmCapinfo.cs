/*
 * Builds a scrolling two-column table of label and editor rows, each filled from a field of the
 * given HikvisionPorject and wired to a change handler. Most handlers write the new value into
 * project and send it to the camera right away, by feature name, through MyCamera's float, bool,
 * int or enum setters. The four ROI rows only update project.imageSize and raise ShowAoiRect, and
 * pixel format, packet size, snapshot mode and wait time only change project; Apply then raises
 * SendInfo with project. The choices for enum features are read from the camera while the form is
 * built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using MvCamCtrl.NET;

namespace AoIVideo.HikvisionMv
{
    /// <summary>
    /// camera property dialog: the camera's values go to the camera as they change;
    /// ROI, pixel format, packet size and snapshot mode are sent with Apply
    /// </summary>
    public class frmCapinfo : Form
    {
        private MyCamera camera;
        private HikvisionPorject project;
        private TableLayoutPanel table;

        public event Action<bool, Rectangle> ShowAoiRect;
        public event Action<HikvisionPorject> SendInfo;

        public frmCapinfo(MyCamera camera, string deviceName, HikvisionPorject project)
        {
            this.camera = camera;
            this.project = project;
            Text = deviceName;
            ClientSize = new Size(360, 660);
            table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            Controls.Add(table);

            // Exposure time shows no decimals; the double in project becomes a decimal for the
            // editor, and each change goes to the camera as a float.
            AddNumber("exposureTime", "Exposure time", (decimal)project.exposureTime, 0, v => { this.project.exposureTime = (double)v; camera.MV_CC_SetFloatValue_NET("ExposureTime", (float)v); });
            AddNumber("gain", "Gain", (decimal)project.gain, 2, v => { this.project.gain = (double)v; camera.MV_CC_SetFloatValue_NET("Gain", (float)v); });
            AddCheck("bGamma", "Gamma enable", project.bGamma, v => { this.project.bGamma = v; camera.MV_CC_SetBoolValue_NET("GammaEnable", v); });
            AddNumber("gamma", "Gamma", (decimal)project.gamma, 2, v => { this.project.gamma = (double)v; camera.MV_CC_SetFloatValue_NET("Gamma", (float)v); });
            AddCheck("EnableFrame", "Frame rate enable", project.EnableFrame, v => { this.project.EnableFrame = v; camera.MV_CC_SetBoolValue_NET("AcquisitionFrameRateEnable", v); });
            AddNumber("FrameRate", "Frame rate", (decimal)project.FrameRate, 2, v => { this.project.FrameRate = (float)v; camera.MV_CC_SetFloatValue_NET("AcquisitionFrameRate", (float)v); });
            AddCheck("SharpnessEnable", "Sharpness enable", project.SharpnessEnable, v => { this.project.SharpnessEnable = v; camera.MV_CC_SetBoolValue_NET("SharpnessEnable", v); });
            // Sharpness is stored as an int and sent as a long through the int setter, the same as
            // black level.
            AddNumber("Sharpness", "Sharpness", project.Sharpness, 0, v => { this.project.Sharpness = (int)v; camera.MV_CC_SetIntValueEx_NET("Sharpness", (long)v); });

            // ROI edits don't reach the camera from this form; each one only raises ShowAoiRect
            // with the updated rectangle.
            AddNumber("X", "ROI offset X", project.imageSize.X, 0, v => { this.project.imageSize.X = (int)v; ShowAoi(); });
            AddNumber("Y", "ROI offset Y", project.imageSize.Y, 0, v => { this.project.imageSize.Y = (int)v; ShowAoi(); });
            AddNumber("width", "ROI width", project.imageSize.Width, 0, v => { this.project.imageSize.Width = (int)v; ShowAoi(); });
            AddNumber("height", "ROI height", project.imageSize.Height, 0, v => { this.project.imageSize.Height = (int)v; ShowAoi(); });

            AddCheck("ReverseX", "Reverse X", project.ReverseX, v => { this.project.ReverseX = v; camera.MV_CC_SetBoolValue_NET("ReverseX", v); });
            AddCheck("ReverseY", "Reverse Y", project.ReverseY, v => { this.project.ReverseY = v; camera.MV_CC_SetBoolValue_NET("ReverseY", v); });
            AddCheck("BlackLevelEnable", "Black level enable", project.BlackLevelEnable, v => { this.project.BlackLevelEnable = v; camera.MV_CC_SetBoolValue_NET("BlackLevelEnable", v); });
            AddNumber("BlackLevel", "Black level", project.BlackLevel, 0, v => { this.project.BlackLevel = (int)v; camera.MV_CC_SetIntValueEx_NET("BlackLevel", (long)v); });
            // Pixel format items are the MvGvspPixelType member names for the values the camera
            // supports; the chosen name is stored in project as text and is not sent here.
            AddChoice("pixelFormat", "Pixel format", "PixelFormat", v => Enum.GetName(typeof(MyCamera.MvGvspPixelType), v), project.pixelFormat, v => this.project.pixelFormat = v);
            // Trigger edge items are the raw supported numbers as text, and Convert.ToUInt32 turns
            // the chosen text back into a number, so picking "1" sends 1 to TriggerActivation.
            AddChoice("triggerEgde", "Trigger edge", "TriggerActivation", v => v.ToString(), project.triggerEgde, v => { this.project.triggerEgde = v; camera.MV_CC_SetEnumValue_NET("TriggerActivation", Convert.ToUInt32(v)); });
            AddNumber("triggerDelay", "Trigger delay", project.triggerDelay, 0, v => { this.project.triggerDelay = (int)v; camera.MV_CC_SetFloatValue_NET("TriggerDelay", (float)v); });
            AddNumber("PacketSize", "Packet size", project.PacketSize, 0, v => this.project.PacketSize = (ushort)v);
            AddCheck("usedSnapShot", "Snapshot (polling) mode", project.usedSnapShot, v => this.project.usedSnapShot = v);
            AddNumber("WaitTimer", "Wait time (ms)", project.WaitTimer, 0, v => this.project.WaitTimer = (int)v);

            Button apply = new Button { Name = "apply", Text = "Apply" };
            // Apply passes project on only when a handler is attached; it sends nothing to the
            // camera by itself.
            apply.Click += (s, e) => { if (SendInfo != null) SendInfo(this.project); };
            AddRow("", apply);
        }

        private void ShowAoi()
        {
            // After each ROI edit, any listener gets the true flag and the current imageSize,
            // meaning offsets X and Y plus width and height.
            if (ShowAoiRect != null) ShowAoiRect(true, project.imageSize);
        }

        private void AddRow(string label, Control control)
        {
            // With two columns the table fills its cells row by row, so each label lands in the
            // left cell and its control in the right; the empty label keeps the Apply button in
            // the right column.
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(control);
        }

        private void AddNumber(string name, string label, decimal value, int decimals, Action<decimal> changed)
        {
            // Maximum is set before Value and the minimum stays at 0, so a value from project must
            // lie between 0 and 10000000 or setting Value throws.
            NumericUpDown number = new NumericUpDown { Name = name, Maximum = 10000000, DecimalPlaces = decimals, Value = value };
            // The handler is attached after the initial value is set, so building the form sends
            // nothing to the camera; check boxes and choices follow the same order.
            number.ValueChanged += (s, e) => changed(number.Value);
            AddRow(label, number);
        }

        private void AddCheck(string name, string label, bool value, Action<bool> changed)
        {
            CheckBox check = new CheckBox { Name = name, Checked = value };
            check.CheckedChanged += (s, e) => changed(check.Checked);
            AddRow(label, check);
        }

        /// <summary> the values the camera takes for an enum feature </summary>
        private void AddChoice(string name, string label, string feature, Func<uint, string> text, string value, Action<string> changed)
        {
            ComboBox choice = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            MyCamera.MVCC_ENUMVALUE stParam = new MyCamera.MVCC_ENUMVALUE();
            // If the camera can't report the feature, the list stays empty and no value can be
            // picked.
            if (camera.MV_CC_GetEnumValue_NET(feature, ref stParam) == MyCamera.MV_OK)
            {
                for (int i = 0; i < stParam.nSupportedNum; i++)
                    choice.Items.Add(text(stParam.nSupportValue[i]));
            }
            // When value is not among the items, nothing is selected.
            choice.SelectedItem = value;
            choice.SelectedIndexChanged += (s, e) => changed((string)choice.SelectedItem);
            AddRow(label, choice);
        }
    }
}
