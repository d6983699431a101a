using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace PictureDis
{
    /// <summary>
    /// A capture floating on top of everything at 1:1, right where it was grabbed, with a thin
    /// gap round it. Drag to move; a click without a drag hides it; right-click for its menu.
    /// </summary>
    sealed class ClipForm : Form
    {
        readonly Bitmap img;
        readonly int gap = Math.Max(1, Ui.S(1f));
        bool pressed, dragged;
        Point pressAt, startLocation;

        /// <param name="location">Where the picture's top-left corner goes on the screen.</param>
        public ClipForm(Bitmap image, Point location)
        {
            img = image;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Ui.Accent;
            Bounds = new Rectangle(location.X - gap, location.Y - gap, img.Width + gap * 2, img.Height + gap * 2);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Mark it up…", null, delegate { MarkUp(); });
            menu.Items.Add("Copy", null, delegate { ClipboardUtil.SetImage(img); });
            menu.Items.Add("Save as…", null, delegate { Save(); });
            ContextMenuStrip = menu;
        }

        Point PicturePosition { get { return new Point(Left + gap, Top + gap); } }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawImage(img, new Rectangle(gap, gap, img.Width, img.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Screen coordinates, because the window itself moves under the mouse while dragging.
            pressed = true; dragged = false;
            pressAt = MousePosition; startLocation = Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!pressed) return;
            Point now = MousePosition;
            if (!dragged && (Math.Abs(now.X - pressAt.X) > 3 || Math.Abs(now.Y - pressAt.Y) > 3)) dragged = true;
            if (dragged) Location = new Point(startLocation.X + now.X - pressAt.X, startLocation.Y + now.Y - pressAt.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!pressed || e.Button != MouseButtons.Left) return;
            pressed = false;
            if (!dragged) HideClip();
        }

        /// <summary>Hide it, keeping it for Show last hidden.</summary>
        public void HideClip()
        {
            Hide();
            ClipManager.NoteHidden(this);
        }

        // The clip goes into the editor; "Done – float it" brings it back in the same place.
        void MarkUp()
        {
            if (App.Current == null) return;
            App.Current.OpenEditor(new Bitmap(img), false, PicturePosition);
            Close();
        }

        void Save()
        {
            using (var sd = new SaveFileDialog())
            {
                sd.Filter = "PNG picture (*.png)|*.png";
                sd.FileName = "Screenshot " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".png";
                sd.AddExtension = true;
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try { img.Save(sd.FileName, ImageFormat.Png); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Couldn't save the picture:\n\n" + ex.Message, "PictureDis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            img.Dispose();
        }
    }

    /// <summary>Owns every floating clip: the shown ones and the hidden ones kept for later.</summary>
    static class ClipManager
    {
        static readonly List<ClipForm> all = new List<ClipForm>();
        static readonly List<ClipForm> hidden = new List<ClipForm>();   // oldest first

        public static List<ClipForm> All { get { return all; } }
        public static List<ClipForm> Hidden { get { return hidden; } }
        public static int VisibleCount { get { return all.Count(c => c.Visible); } }

        public static ClipForm Add(Bitmap img, Point screenPos)
        {
            var c = new ClipForm(img, screenPos);
            all.Add(c);
            c.FormClosed += delegate { all.Remove(c); hidden.Remove(c); };
            c.Show();
            return c;
        }

        internal static void NoteHidden(ClipForm c)
        {
            hidden.Remove(c);
            if (all.Contains(c)) hidden.Add(c);
        }

        /// <summary>The most recently hidden clip comes back where it was.</summary>
        public static void ShowLastHidden()
        {
            if (hidden.Count == 0) return;
            ClipForm c = hidden[hidden.Count - 1];
            hidden.RemoveAt(hidden.Count - 1);
            c.Show();
        }

        public static void ShowAll()
        {
            foreach (ClipForm c in hidden) c.Show();
            hidden.Clear();
        }

        public static void HideAll()
        {
            foreach (ClipForm c in all.Where(c => c.Visible).ToList()) c.HideClip();
        }

        public static void ClearHidden()
        {
            foreach (ClipForm c in hidden.ToList()) c.Close();
        }

        public static void ClearAll()
        {
            foreach (ClipForm c in all.ToList()) c.Close();
        }

        /// <summary>Adds the "Windows" submenu; its label is brought up to date as the menu opens.</summary>
        public static ToolStripMenuItem AttachWindowsMenu(ContextMenuStrip menu)
        {
            var win = new ToolStripMenuItem("Windows");
            ToolStripItem last = win.DropDownItems.Add("Show last hidden", null, delegate { ShowLastHidden(); });
            ToolStripItem showAll = win.DropDownItems.Add("Show all", null, delegate { ShowAll(); });
            ToolStripItem hideAll = win.DropDownItems.Add("Hide all", null, delegate { HideAll(); });
            win.DropDownItems.Add(new ToolStripSeparator());
            ToolStripItem clearHidden = win.DropDownItems.Add("Clear hidden", null, delegate { ClearHidden(); });
            ToolStripItem clearAll = win.DropDownItems.Add("Clear all", null, delegate { ClearAll(); });
            menu.Items.Add(win);
            menu.Opening += delegate
            {
                int shown = VisibleCount;
                win.Text = "Windows (" + shown + " showing, " + hidden.Count + " hidden)";
                last.Enabled = showAll.Enabled = clearHidden.Enabled = hidden.Count > 0;
                hideAll.Enabled = shown > 0;
                clearAll.Enabled = all.Count > 0;
            };
            return win;
        }
    }
}
