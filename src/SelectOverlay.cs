/*
 * ScreenGrab copies a screen rectangle into a 24-bit bitmap and crops an existing bitmap to 32-bit
 * ARGB. SelectOverlay is a borderless topmost form covering the virtual screen that shows a frozen
 * screenshot dimmed and lets the user drag an area or, in window mode, click one of the supplied
 * window rectangles. On success it stores the rectangle in Result, in client coordinates relative
 * to the virtual screen's top-left, and sets DialogResult to OK; Esc or a right click cancels.
 * Drawing follows the fields pressed, dragging, mouse, sel and hover: Bright chooses the undimmed
 * rectangle, and Change invalidates only the UiRects regions from before and after each state
 * change, so OnPaint redraws small clipped areas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PictureDis
{
    static class ScreenGrab
    {
        public static Bitmap Grab(Rectangle r)
        {
            // CopyFromScreen reads from screen coordinates (r.X, r.Y) into the bitmap's origin;
            // the 24-bit format carries no alpha.
            var bmp = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(r.X, r.Y, 0, 0, r.Size, CopyPixelOperation.SourceCopy);
            return bmp;
        }

        public static Bitmap Crop(Bitmap src, Rectangle r)
        {
            // The source region r maps pixel for pixel onto a bitmap of r's size whose origin is
            // r's top-left.
            var bmp = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
                g.DrawImage(src, new Rectangle(0, 0, r.Width, r.Height), r, GraphicsUnit.Pixel);
            return bmp;
        }
    }

    /// <summary>
    /// Full-screen translucent area selector over the frozen virtual screen.
    /// </summary>
    class SelectOverlay : Form
    {
        /// <summary>
        /// Drawn only inside the bright rectangle, to show it undimmed.
        /// </summary>
        readonly Bitmap frozen;     // un-dimmed copy
        /// <summary>
        /// Drawn everywhere else; built once in the constructor so each paint just copies pixels.
        /// </summary>
        readonly Bitmap dim;        // dimmed copy
        readonly bool windowMode;
        /// <summary>
        /// Window rectangles in client coordinates, clipped to the screen and kept in the given
        /// order; WindowAt returns the first one containing the point, so that order decides which
        /// overlapping window wins.
        /// </summary>
        readonly List<Rectangle> windows = new List<Rectangle>();
        /// <summary>
        /// Virtual screen bounds in screen coordinates; its X and Y convert between screen and
        /// client coordinates.
        /// </summary>
        readonly Rectangle virt;
        readonly Font labelFont;
        readonly Font hintFont;
        /// <summary>
        /// pressed is set by a left MouseDown; dragging turns on only after the pointer moves more
        /// than 3 pixels from start.
        /// </summary>
        bool pressed, dragging;
        Point start, mouse;
        Rectangle sel;              // drag selection (client coords)
        Rectangle hover;            // window mode hover (client coords)

        /// <summary>
        /// Written only just before DialogResult becomes OK.
        /// </summary>
        public Rectangle Result;

        public SelectOverlay(Bitmap screen, Rectangle virtualScreen, bool windowMode, List<Rectangle> winRects)
        {
            virt = virtualScreen;
            this.windowMode = windowMode;
            int w = screen.Width, h = screen.Height;
            var all = new Rectangle(0, 0, w, h);

            frozen = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            dim = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(frozen))
                g.DrawImage(screen, all, all, GraphicsUnit.Pixel);
            using (Graphics g = Graphics.FromImage(dim))
            {
                g.DrawImage(frozen, all, all, GraphicsUnit.Pixel);
                // Black at alpha 120 of 255 over the whole copy darkens it by roughly half.
                using (var b = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                    g.FillRectangle(b, all);
            }
            foreach (Rectangle r0 in winRects)
            {
                Rectangle r = r0;
                // Example: a virtual screen at (-1920, 0) and a window at (-1900, 100) gives (20,
                // 100) in client coordinates.
                r.Offset(-virt.X, -virt.Y);
                r.Intersect(all);
                // Rectangles 4 pixels or less wide or high after clipping are dropped, which also
                // drops windows lying wholly off-screen.
                if (r.Width > 4 && r.Height > 4) windows.Add(r);
            }

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = virt;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            Cursor = Cursors.Cross;
            // With Opaque and UserPaint the background is never erased, so OnPaint must fill each
            // clip itself, which it does from dim first.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            labelFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            hintFont = new Font("Segoe UI", 11f);
        }

        /// <summary>
        /// Puts the overlay in the dragging state with selection r and no mouse input; it does not
        /// set Result or DialogResult or repaint.
        /// </summary>
        internal void TestSelect(Rectangle r)
        {
            dragging = true;
            sel = r;
            mouse = new Point(r.Right, r.Bottom);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The cursor is read after showing so the first paint puts the guides and hover at the
            // real pointer.
            Bounds = virt;
            Activate();
            mouse = PointToClient(Cursor.Position);
            if (windowMode) hover = WindowAt(mouse);
            Invalidate();
        }

        // The rectangle that should currently be drawn "bright": the drag selection, or
        // the window under the cursor in window mode. In area mode without a drag there is
        // nothing bright — only the guides are drawn.
        Rectangle Bright()
        {
            if (dragging) return sel;
            if (windowMode) return hover;
            return Rectangle.Empty;
        }

        Rectangle LabelRect(Rectangle r)
        {
            // Example: a selection near the bottom gets its 120×24 label 6 above its top; if that
            // would go past the top, the label moves inside the top edge, and it is shifted left
            // to fit the right edge, then clamped at 0.
            int lw = Ui.S(120), lh = Ui.S(24), pad = Ui.S(6);
            int x = r.Left; int y = r.Bottom + pad;
            if (y + lh > ClientSize.Height) y = r.Top - lh - pad;
            if (y < 0) y = r.Top + pad;
            if (x + lw > ClientSize.Width) x = ClientSize.Width - lw;
            if (x < 0) x = 0;
            return new Rectangle(x, y, lw, lh);
        }

        Rectangle HintRect()
        {
            // The hint is centred horizontally, 24 units below the top of the monitor under the
            // cursor; that monitor's bounds are moved into client coordinates first.
            Rectangle wr = Screen.FromPoint(new Point(mouse.X + virt.X, mouse.Y + virt.Y)).Bounds;
            wr.Offset(-virt.X, -virt.Y);
            int hw = Ui.S(460), hh = Ui.S(36);
            return new Rectangle(wr.Left + (wr.Width - hw) / 2, wr.Top + Ui.S(24), hw, hh);
        }

        // The rectangles covered by the bright border, guide lines, label and hint in the
        // current state.
        List<Rectangle> UiRects()
        {
            var rs = new List<Rectangle>();
            Rectangle b = Bright();
            if (!b.IsEmpty)
            {
                // Inflated so the invalidated area fully covers the border drawn on the
                // rectangle's edge.
                Rectangle o = b; o.Inflate(Ui.S(4), Ui.S(4));
                rs.Add(o);
                if (dragging)                                   // label only while dragging
                {
                    Rectangle l = LabelRect(b); l.Inflate(2, 2);
                    rs.Add(l);
                }
            }
            if (!windowMode && !dragging)
            {
                // 5-pixel strips centred on the cursor cover the 1-pixel dashed guides.
                rs.Add(new Rectangle(0, mouse.Y - 2, ClientSize.Width, 5));       // guides
                rs.Add(new Rectangle(mouse.X - 2, 0, 5, ClientSize.Height));
            }
            if (!dragging)
            {
                Rectangle h = HintRect(); h.Inflate(2, 2);
                rs.Add(h);
            }
            return rs;
        }

        // Perform a state change that affects drawing, repainting only the UI regions
        // before and after the change.
        void Change(Action a)
        {
            // Invalidating the old regions repaints what is no longer drawn (old guides, old
            // label, a hint on another monitor) with dim, and the new regions get the current
            // drawing.
            List<Rectangle> before = UiRects();
            a();
            foreach (Rectangle r in before) Invalidate(r);
            foreach (Rectangle r in UiRects()) Invalidate(r);
        }

        Rectangle WindowAt(Point p)
        {
            foreach (Rectangle r in windows)
                if (r.Contains(p)) return r;
            return Rectangle.Empty;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle clip = e.ClipRectangle;

            // 1) Dimmed screen clipped to the invalidate rect (small repaints: cheap).
            g.DrawImage(dim, clip, clip, GraphicsUnit.Pixel);

            Rectangle br = Bright();

            // 2+3) Bright selection/window: unwash with the original frozen screen, then
            //      draw the border. Clipped to the invalidate rect to keep repaints small.
            if (!br.IsEmpty)
            {
                Rectangle hit = Rectangle.Intersect(br, clip);
                // Only the part of the bright rectangle inside the clip is copied undimmed.
                if (!hit.IsEmpty) g.DrawImage(frozen, hit, hit, GraphicsUnit.Pixel);
                using (var pen = new Pen(Ui.Accent, Ui.S(2)))
                {
                    pen.Alignment = PenAlignment.Inset;
                    g.DrawRectangle(pen, br);
                }

                if (dragging)                              // label only while dragging
                {
                    Rectangle lb = LabelRect(br);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath p = Ui.RoundRect(lb, Ui.S(5)))
                    using (var back = new SolidBrush(Color.FromArgb(225, 25, 25, 25)))
                        g.FillPath(back, p);
                    g.SmoothingMode = SmoothingMode.None;
                    // Because sel gets +1 on right and bottom, a drag from (10,10) to (19,14)
                    // shows "10 × 5".
                    TextRenderer.DrawText(g, br.Width + " × " + br.Height, labelFont, lb,
                        Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }

            if (!windowMode && !dragging)                  // moving the mouse: guides
            {
                using (var pen = new Pen(Color.FromArgb(190, 255, 255, 255), 1))
                {
                    pen.DashStyle = DashStyle.Dash;
                    g.DrawLine(pen, 0, mouse.Y, ClientSize.Width, mouse.Y);
                    g.DrawLine(pen, mouse.X, 0, mouse.X, ClientSize.Height);
                }
            }

            if (!dragging)                       // hint: hover mode and window mode alike
            {
                Rectangle hintR = HintRect();
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath p = Ui.RoundRect(hintR, Ui.S(8)))
                using (var back = new SolidBrush(Color.FromArgb(230, 25, 25, 25)))
                    g.FillPath(back, p);
                g.SmoothingMode = SmoothingMode.None;
                string hint = windowMode ? "Click a window (or drag an area)   •   Esc to cancel"
                                         : "Drag to select an area   •   Esc to cancel";
                TextRenderer.DrawText(g, hint, hintFont, hintR, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Right button cancels at once, even in the middle of a drag.
            if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; return; }
            if (e.Button != MouseButtons.Left) return;
            pressed = true;
            start = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Change(delegate
            {
                mouse = e.Location;
                if (pressed)
                {
                    // Movement over 3 pixels on either axis starts a drag; smaller jitter keeps a
                    // press a click, so window mode can still select by clicking.
                    if (!dragging && (Math.Abs(mouse.X - start.X) > 3 || Math.Abs(mouse.Y - start.Y) > 3))
                        dragging = true;
                    if (dragging)
                    {
                        // The +1 includes the pixels under both start and cursor; the intersect
                        // keeps the selection inside the frozen bitmap.
                        Rectangle r = Rectangle.FromLTRB(Math.Min(start.X, mouse.X), Math.Min(start.Y, mouse.Y),
                                                         Math.Max(start.X, mouse.X) + 1, Math.Max(start.Y, mouse.Y) + 1);
                        r.Intersect(new Rectangle(0, 0, frozen.Width, frozen.Height));
                        sel = r;
                    }
                }
                else if (windowMode)
                    hover = WindowAt(mouse);
            });
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!pressed) return;       // no matching MouseDown (e.g. shown under cursor): don't complete a phantom capture
            pressed = false;
            if (dragging)
            {
                // Under 2×2 the drag is dropped, and Change repaints so the border vanishes and
                // the guides and hint return.
                if (sel.Width >= 2 && sel.Height >= 2)
                {
                    Result = sel;
                    DialogResult = DialogResult.OK;
                }
                else Change(delegate { dragging = false; });   // tiny drag: nothing bright until it moves
                return;
            }
            // A click without a drag selects the hovered window in window mode; in area mode it
            // does nothing.
            if (windowMode && !hover.IsEmpty)
            {
                Result = hover;
                DialogResult = DialogResult.OK;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // When the overlay is shown with ShowDialog, setting DialogResult ends it.
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
            base.OnKeyDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Frees only the bitmaps and fonts this form created; the screen bitmap given to
                // the constructor is only copied from and is not disposed here.
                frozen.Dispose(); dim.Dispose(); labelFont.Dispose(); hintFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
