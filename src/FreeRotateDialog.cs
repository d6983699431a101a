using System;
using System.Drawing;
using System.Windows.Forms;

namespace PictureDis
{
    /// <summary>
    /// Picks a turn angle between -180° and 180°. Every change of the angle is handed to apply
    /// at once, so the editor can show a live preview behind the dialog.
    /// </summary>
    sealed class FreeRotateDialog : Form
    {
        readonly TrackBar slider;
        readonly Label value;

        public float Angle { get { return slider.Value; } }

        public FreeRotateDialog(Action<float> apply)
        {
            Text = "Free rotate";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            Font = SystemFonts.MessageBoxFont;
            int p = Ui.S(12);
            ClientSize = new Size(Ui.S(340), Ui.S(120));

            slider = new TrackBar { Minimum = -180, Maximum = 180, TickFrequency = 45, SmallChange = 1, LargeChange = 15,
                Location = new Point(p, p), Width = ClientSize.Width - p * 2 - Ui.S(60) };
            value = new Label { Text = "0°", AutoSize = true, Location = new Point(slider.Right + Ui.S(8), p + Ui.S(4)) };
            slider.ValueChanged += delegate { value.Text = slider.Value + "°"; apply(slider.Value); };
            Controls.Add(slider);
            Controls.Add(value);

            int bottom = ClientSize.Height - p - Ui.S(28);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK,
                Bounds = new Rectangle(ClientSize.Width - p * 2 - Ui.S(160), bottom, Ui.S(80), Ui.S(28)) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel,
                Bounds = new Rectangle(ClientSize.Width - p - Ui.S(80), bottom, Ui.S(80), Ui.S(28)) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>Moves the slider as a user would, which runs the live preview.</summary>
        internal void SetAngleForTest(float deg) { slider.Value = (int)Math.Round(deg); }
    }
}
