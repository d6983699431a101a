using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PictureDis
{
    /// <summary>Standard About dialog (app icon + version info).</summary>
    sealed class AboutForm : Form
    {
        public const string SupportEmail = "support@screenshot-tool.example";

        /// <summary>
        /// The window ShowSingle last created; reset to null by that window's FormClosed handler,
        /// so a closed window gets replaced rather than activated.
        /// </summary>
        static AboutForm open;

        public static void ShowSingle()
        {
            // A live tracked window is brought to the front instead of a second one being opened.
            if (open != null && !open.IsDisposed) { open.Activate(); return; }
            open = new AboutForm();
            open.Show();
        }

        public static string Copyright
        {
            get
            {
                var a = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute));
                return a != null ? a.Copyright : "";
            }
        }

        internal static void OpenUrl(string url)
        {
            // UseShellExecute passes the string to the shell, so web and mailto links open in
            // their registered handler; any exception is ignored and nothing opens.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        public static string VersionText
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
        }

        public static string Details()
        {
            string exe = Application.ExecutablePath;
            string built = "";
            // The Built line shows the executable's last write time, and stays empty if that time
            // can't be read.
            try { DateTime t = File.GetLastWriteTime(exe); built = t.ToString("yyyy-MM-dd HH:mm"); } catch { }

            string os = "";
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (k != null)
                    {
                        string disp = k.GetValue("DisplayVersion") as string;
                        // A missing DisplayVersion gives "Windows  (build …)" with two spaces,
                        // which the Replace in the return collapses to one.
                        os = "Windows " + (disp ?? "") + " (build " + k.GetValue("CurrentBuild") + ")";
                    }
                }
            }
            catch { }
            // Used when the registry key is absent or reading it throws.
            if (os == "") os = Environment.OSVersion.VersionString;

            // Lines are CRLF-separated and their labels padded to one width so the values line up
            // in the Consolas details box.
            return "Version:   " + VersionText +
                   "\r\nBuilt:     " + built +
                   "\r\nRuntime:   .NET Framework (CLR " + Environment.Version + ")" +
                   "\r\nWindows:   " + os.Replace("  ", " ") +
                   "\r\nLocation:  " + exe;
        }

        public AboutForm()
        {
            Text = "About PictureDis";
            Icon = Ui.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true; TopMost = true;
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 9f);

            // p is the outer margin and w the client width; every control position below is
            // derived from these two values.
            int p = Ui.S(20);
            int w = Ui.S(520);
            ClientSize = new Size(w, Ui.S(300));

            // logo
            var pb = new PictureBox { Image = Icons.Logo(Ui.S(56)), SizeMode = PictureBoxSizeMode.AutoSize,
                Location = new Point(p, p) };
            Controls.Add(pb);

            // The text column starts right of the 56-unit logo plus a 16-unit gap.
            int tx = p + Ui.S(56) + Ui.S(16);
            var title = new Label { Text = "PictureDis", Font = new Font("Segoe UI Semibold", 16f),
                AutoSize = true, Location = new Point(tx, p - Ui.S(2)) };
            Controls.Add(title);
            var ver = new Label { Text = "Screenshot and markup tool\r\nVersion " + VersionText,
                ForeColor = Color.FromArgb(90, 90, 90), AutoSize = true, Location = new Point(tx, p + Ui.S(32)) };
            Controls.Add(ver);

            // copyright + support contact
            var copy = new Label { Text = Copyright + "\r\nAll rights reserved.", AutoSize = true,
                Location = new Point(p, p + Ui.S(80)) };
            Controls.Add(copy);
            var email = new LinkLabel { Text = "Email support", AutoSize = true,
                Location = new Point(w - p - Ui.S(130), p + Ui.S(80)) };
            // The body begins with blank lines for the user's own message, then Details;
            // EscapeDataString percent-encodes the spaces and CRLFs so subject and body survive
            // inside the mailto URI.
            email.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e)
            {
                OpenUrl("mailto:" + SupportEmail +
                    "?subject=" + Uri.EscapeDataString("PictureDis " + VersionText) +
                    "&body=" + Uri.EscapeDataString("\r\n\r\n---\r\nPictureDis\r\n" + Details()));
            };
            Controls.Add(email);
            var emailValue = new Label { Text = SupportEmail, ForeColor = Color.FromArgb(90, 90, 90),
                AutoSize = true, Location = new Point(w - p - Ui.S(130), p + Ui.S(98)) };
            Controls.Add(emailValue);

            // version details box (selectable, copyable)
            var box = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(245, 246, 248),
                Font = new Font("Consolas", 8.5f),
                Text = Details(),
                Location = new Point(p, p + Ui.S(124)),
                Size = new Size(w - p * 2, Ui.S(92)),
                WordWrap = false,
                TabStop = false
            };
            Controls.Add(box);

            // Top edge of the 30-unit-high button row, one margin above the client bottom.
            int bottom = ClientSize.Height - p - Ui.S(30);

            var web = new LinkLabel { Text = "screenshot-tool.example", AutoSize = true,
                Location = new Point(p, bottom + Ui.S(7)) };
            web.LinkClicked += delegate { OpenUrl("https://screenshot-tool.example"); };
            Controls.Add(web);

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK,
                Size = new Size(Ui.S(90), Ui.S(30)), Location = new Point(w - p - Ui.S(90), bottom) };
            ok.Click += delegate { Close(); };
            Controls.Add(ok);

            var support = new Button { Text = "♥ Support PictureDis…",
                Size = new Size(Ui.S(150), Ui.S(30)),
                Location = new Point(p + Ui.S(100), bottom) };
            support.Click += delegate { OpenUrl("https://screenshot-tool.example/#support"); };
            Controls.Add(support);

            var copyBtn = new Button { Text = "Copy info", Size = new Size(Ui.S(100), Ui.S(30)),
                Location = new Point(w - p - Ui.S(90) - Ui.S(8) - Ui.S(100), bottom) };
            copyBtn.Click += delegate
            {
                string err;
                // The button text changes only when the clipboard write succeeds; on failure err
                // is not shown and nothing visible happens.
                if (ClipboardUtil.TrySetText("PictureDis\r\n" + Details() + "\r\n" + Copyright, out err))
                    copyBtn.Text = "Copied ✓";
            };
            Controls.Add(copyBtn);
            // Both Enter and Esc trigger OK, which closes the window.
            AcceptButton = ok;
            CancelButton = ok;
            // Checks identity so closing a window ShowSingle does not track, such as Shot's,
            // leaves the tracked one in place.
            FormClosed += delegate { if (open == this) open = null; };
        }

        // Headless screenshot for verification (render to bitmap, save, exit)
        public static void Shot(string png)
        {
            // Ui.Init runs before the form is built, since the constructor reads from Ui.
            Ui.Init();
            using (var f = new AboutForm())
            {
                f.StartPosition = FormStartPosition.Manual;
                // Far off-screen so the window is created and laid out without being seen.
                f.Location = new Point(-5000, -5000);
                f.Show();
                // Pumps pending messages so the shown controls are created and painted before
                // DrawToBitmap reads them.
                Application.DoEvents();
                using (var bmp = new Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.Size));
                    bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                }
                // The text file takes the PNG's name with a .txt extension, e.g. about.png gives
                // about.txt.
                File.WriteAllText(Path.ChangeExtension(png, ".txt"), f.Text + "\r\n" + Copyright + "\r\n" + Details());
                f.Close();
            }
        }
    }
}
