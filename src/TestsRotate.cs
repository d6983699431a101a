/*
 * Runs a scripted check of the editor's rotate and flip features, using a message loop with no
 * visible main window, and writes one PASS/FAIL line per check to a text file. Run starts the loop
 * and uses a one-shot timer to launch six async tests in order. Each test builds a fresh
 * EditorForm over a marked 200×100 picture with three markup items, rotates or flips it, then
 * checks pixels, sizes, markup positions and undo/redo. All tests share one log and one failure
 * counter, and the file is written only once every test has finished.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PictureDis
{
    // Drives a hidden EditorForm through the rotate tests and writes PASS/FAIL lines to a
    // file, so a failure carries its own evidence.
    internal static class TestsRotate
    {
        /// <summary>
        /// Accumulates output from every test; nothing reaches disk until Run writes it at the end.
        /// </summary>
        static readonly System.Text.StringBuilder log = new System.Text.StringBuilder();
        /// <summary>
        /// Counts both failed checks and tests that threw, so the final RESULT line reflects either
        /// kind of failure.
        /// </summary>
        static int fails;
        /// <summary>
        /// When null, the tests skip saving their PNG snapshots.
        /// </summary>
        static string pngDir;

        static void Check(bool ok, string what)
        {
            if (!ok) fails++;
            log.AppendLine((ok ? "PASS  " : "FAIL  ") + what);
        }

        /// <summary>
        /// Returns only after the last test calls Application.ExitThread, because Application.Run
        /// blocks until then.
        /// </summary>
        public static void Run(string outFile, string dir)
        {
            pngDir = dir;
            Ui.Init();
            // The timer lets Application.Run start pumping messages first, so the forms and the
            // modal dialog in the tests have a live loop to run on.
            var timer = new Timer { Interval = 50 };
            timer.Tick += async (s, e) =>
            {
                // Stopped at once because the handler awaits; another tick would otherwise start
                // the whole sequence again while the first run is still going.
                timer.Stop();
                Func<Task>[] tests =
                {
                    QuarterTurns, Flips, FreeAngle, FreeQuarterIsLossless, LiveDialog, LiveDialogCancel,
                };
                foreach (var t in tests)
                {
                    // An exception counts as one failure and is logged with its stack, and the
                    // remaining tests still run.
                    try { await t(); }
                    catch (Exception ex) { fails++; log.AppendLine("ERROR in " + t.Method.Name + ": " + ex); }
                }
                log.AppendLine(fails == 0 ? "RESULT: ALL PASSED" : "RESULT: " + fails + " FAILED");
                File.WriteAllText(outFile, log.ToString());
                Application.ExitThread();
            };
            timer.Start();
            Application.Run();
        }

        // A picture with one of each shape type, so every code path gets exercised.
        static EditorForm MakeEditor(out LineShape line, out RedactShape red)
        {
            var src = new Bitmap(200, 100, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(src)) g.Clear(Color.White);
            src.SetPixel(10, 20, Color.Red);

            // The tests cast ShapesForTest[0] to LineShape and [1] to RedactShape, so they rely on
            // the shapes keeping this insertion order.
            var ed = new EditorForm(src);
            line = new LineShape { P1 = new PointF(10, 20), P2 = new PointF(50, 20), Color = Color.Blue };
            red = new RedactShape { P1 = new PointF(100, 10), P2 = new PointF(140, 40) };
            ed.AddShapeForTest(line);
            ed.AddShapeForTest(red);
            ed.AddShapeForTest(new TextShape { Position = new PointF(150, 60), Text = "hi" });
            return ed;
        }

        /// <summary>
        /// Allows 0.01 of floating-point error on each axis.
        /// </summary>
        static bool Near(PointF a, float x, float y) => Math.Abs(a.X - x) < 0.01 && Math.Abs(a.Y - y) < 0.01;
        /// <summary>
        /// The loose thresholds still accept a marker or black area whose colour was slightly
        /// shifted by resampling.
        /// </summary>
        static bool IsRed(Color c) => c.R > 200 && c.G < 60 && c.B < 60;
        static bool IsBlack(Color c) => c.R < 40 && c.G < 40 && c.B < 40;

        // ------------------------------------------------------------------ quarter turns
        static async Task QuarterTurns()
        {
            log.AppendLine("--- Quarter turns: picture + markup move together, undo/redo ---");
            LineShape line;
            RedactShape red;
            EditorForm ed = MakeEditor(out line, out red);
            ed.Show();
            // Gives the shown form time to lay out and paint before it is changed.
            await Task.Delay(300);

            ed.RotateFlip(RotateFlipType.Rotate90FlipNone);   // right
            Bitmap img = ed.ImageForTest;
            Check(img.Width == 100 && img.Height == 200, "rotate right: 200×100 becomes 100×200 (got "
                  + img.Width + "×" + img.Height + ")");
            // A clockwise quarter turn maps pixel (x,y) to (oldHeight-1-y, x), so (10,20) becomes
            // (100-1-20, 10) = (79,10).
            Check(IsRed(img.GetPixel(79, 10)), "rotate right: red marker moved from (10,20) to (79,10)");
            var l = (LineShape)ed.ShapesForTest[0];
            // Shape coordinates are continuous, so a point maps to (oldHeight-y, x) with no -1:
            // (10,20) becomes (80,10) and (50,20) becomes (80,50).
            Check(Near(l.P1, 80, 10) && Near(l.P2, 80, 50), "rotate right: arrow/line follows the picture (P1=" + l.P1 + ")");
            var rct = ((RedactShape)ed.ShapesForTest[1]).Rect;
            // The corners (100,10) and (140,40) map to (90,100) and (60,140), which normalise to
            // the box from 60,100 to 90,140.
            Check(rct == RectangleF.FromLTRB(60, 100, 90, 140), "rotate right: redact box follows (got " + rct + ")");
            using (Bitmap r = ed.Render())
                Check(IsBlack(r.GetPixel(75, 120)), "rotate right: redacted area is still solid black in the output");
            Check(ed.ShapesForTest.Count == 3, "rotate right: all 3 markup items still editable");

            ed.UndoForTest();
            img = ed.ImageForTest;
            Check(img.Width == 200 && img.Height == 100 && IsRed(img.GetPixel(10, 20)), "undo: picture is back to 200×100 with the marker at (10,20)");
            Check(Near(((LineShape)ed.ShapesForTest[0]).P1, 10, 20), "undo: markup back in original place");
            ed.RedoForTest();
            Check(ed.ImageForTest.Width == 100 && Near(((LineShape)ed.ShapesForTest[0]).P1, 80, 10), "redo: rotation comes back");

            // Rotate270 undoes the Rotate90 that redo brought back, so the picture, marker and
            // line must all match the start exactly.
            ed.RotateFlip(RotateFlipType.Rotate270FlipNone);  // and then left: exactly back to where it started
            img = ed.ImageForTest;
            Check(img.Width == 200 && IsRed(img.GetPixel(10, 20)) && Near(((LineShape)ed.ShapesForTest[0]).P1, 10, 20),
                  "right then left lands exactly where it started (lossless)");

            // s is only checked to be non-empty; the real check is the status text.
            Size s = ed.CanvasSizeForTest;
            Check(s.Width >= 1 && ed.StatusForTest.Contains("Undo"), "status bar says how to undo: \"" + ed.StatusForTest + "\"");

            ed.CloseWithoutPromptForTest();
            await Task.Delay(150);
        }

        // ------------------------------------------------------------------ flips
        static async Task Flips()
        {
            log.AppendLine("--- Flips ---");
            LineShape line;
            RedactShape red;
            EditorForm ed = MakeEditor(out line, out red);
            ed.Show();
            await Task.Delay(200);

            ed.RotateFlip(RotateFlipType.RotateNoneFlipX);    // left↔right
            // A horizontal flip maps pixel x to width-1-x, giving 200-1-10 = 189, while the line
            // point maps to 200-10 = 190.
            Check(IsRed(ed.ImageForTest.GetPixel(189, 20)), "flip left↔right: marker (10,20) → (189,20)");
            Check(Near(((LineShape)ed.ShapesForTest[0]).P1, 190, 20), "flip left↔right: line follows");

            // A 180° turn plus an X flip is a vertical flip on its own, so y becomes 100-1-20 = 79
            // and x stays at 189.
            ed.RotateFlip(RotateFlipType.Rotate180FlipX);     // upside down (on top of the flip above)
            Check(IsRed(ed.ImageForTest.GetPixel(189, 79)), "flip upside down: marker → (189,79)");

            // The two flips together amount to a 180° turn, so one more 180° restores the start.
            ed.RotateFlip(RotateFlipType.Rotate180FlipNone);  // back to as it was
            Check(IsRed(ed.ImageForTest.GetPixel(10, 20)), "both flips + 180° = back to the start");

            ed.CloseWithoutPromptForTest();
            await Task.Delay(150);
        }

        // ------------------------------------------------------------------ free rotate
        static async Task FreeAngle()
        {
            log.AppendLine("--- Free rotate 30° ---");
            LineShape line;
            RedactShape red;
            EditorForm ed = MakeEditor(out line, out red);
            ed.Show();
            await Task.Delay(200);

            // A non-quarter angle takes the free path, which merges the markup into the pixels.
            ed.ApplyFreeRotate(30f, null);
            Bitmap img = ed.ImageForTest;
            // A 30° turn of a 200×100 picture needs a ~224×187 canvas: the picture turns around
            // its centre and the new corners are filled white.
            Check(img.Width == 224 && img.Height == 187,
                  "canvas grows to fit the turned picture: 224×187 (got " + img.Width + "×" + img.Height + ")");
            // The top-left corner lies outside the turned picture, so it shows the fill colour.
            Check(img.GetPixel(0, 0).ToArgb() == Color.White.ToArgb(), "new corners are filled white (not black/transparent)");
            Check(ed.ShapesForTest.Count == 0, "markup was merged into the picture so it turns with it");

            // The redacted rectangle (100,10)-(140,40) is offset from the centre, so it has to be
            // moved around as well as turned.  The redaction always renders black.
            double a = 30 * Math.PI / 180, cx = 120 - 200 / 2.0, cy = 25 - 100 / 2.0;
            int nx = (int)Math.Round(img.Width / 2.0 + cx * Math.Cos(a) - cy * Math.Sin(a));
            int ny = (int)Math.Round(img.Height / 2.0 + cx * Math.Sin(a) + cy * Math.Cos(a));
            Check(IsBlack(img.GetPixel(nx, ny)), "redacted area turned with the picture and is still black at (" + nx + "," + ny + ")");
            if (pngDir != null) img.Save(Path.Combine(pngDir, "rotate30.png"));

            // One undo must restore both the unmerged picture and the three separate markup items.
            ed.UndoForTest();
            Check(ed.ImageForTest.Width == 200 && ed.ShapesForTest.Count == 3, "undo: original picture and 3 editable markup items are back");
            Check(Near(((LineShape)ed.ShapesForTest[0]).P1, 10, 20), "undo: markup in its original place");
            ed.RedoForTest();
            Check(ed.ImageForTest.Width == 224 && ed.ShapesForTest.Count == 0, "redo: 30° turn comes back");

            ed.CloseWithoutPromptForTest();
            await Task.Delay(150);
        }

        // A free turn of exactly 90° or -90° must take the exact quarter-turn path.
        static async Task FreeQuarterIsLossless()
        {
            log.AppendLine("--- Free rotate to exactly 90° / -90° uses the exact path ---");
            LineShape line;
            RedactShape red;
            EditorForm ed = MakeEditor(out line, out red);
            ed.Show();
            await Task.Delay(200);

            ed.ApplyFreeRotate(90f, null);
            // The shape count separates the paths: the free path leaves zero shapes, and the
            // quarter-turn path keeps all three.
            Check(ed.ImageForTest.Width == 100 && ed.ShapesForTest.Count == 3 && IsRed(ed.ImageForTest.GetPixel(79, 10)),
                  "90° keeps size exact, markup editable, marker pixel exact");
            ed.ApplyFreeRotate(-90f, null);
            Check(ed.ImageForTest.Width == 200 && IsRed(ed.ImageForTest.GetPixel(10, 20)), "-90° turns it back exactly");

            ed.CloseWithoutPromptForTest();
            await Task.Delay(150);
        }

        // ------------------------------------------------------------------ the live dialog
        static FreeRotateDialog FindDialog() => Application.OpenForms.OfType<FreeRotateDialog>().FirstOrDefault();

        static async Task LiveDialog()
        {
            log.AppendLine("--- Free rotate box: live preview, then OK ---");
            LineShape line;
            RedactShape red;
            EditorForm ed = MakeEditor(out line, out red);
            ed.Show();
            await Task.Delay(300);

            // The dialog is modal, so a timer drives it while it is open.
            Size sizeDuring = Size.Empty;
            // -1 is a sentinel, so the check fails if the timer never reached stage 1.
            int shapesDuring = -1;
            // Modal dialogs keep pumping messages, so this timer still ticks while
            // FreeRotateForTest is blocked.
            var t = new Timer { Interval = 300 };
            int stage = 0;
            t.Tick += (s, e) =>
            {
                // Before the dialog opens this returns null, and the tick simply tries again on
                // the next interval.
                FreeRotateDialog d = FindDialog();
                if (d == null) return;
                // Stage 0 sets the angle, and stage 1 runs one tick later so the preview has time
                // to reach the editor.
                if (stage == 0) { d.SetAngleForTest(15f); stage = 1; }
                else if (stage == 1)
                {
                    // Read before closing, to prove the preview has already changed the editor's
                    // picture while the dialog is open.
                    sizeDuring = ed.ImageForTest.Size;          // while the dialog is still open
                    shapesDuring = ed.ShapesForTest.Count;
                    if (pngDir != null)
                    {
                        // Capture the part of the screen that holds both the dialog and the canvas.
                        Rectangle cap = Rectangle.Union(ed.Bounds, d.Bounds);
                        using (Bitmap shot = new Bitmap(cap.Width, cap.Height))
                        {
                            using (Graphics g = Graphics.FromImage(shot))
                                g.CopyFromScreen(cap.Location, Point.Empty, cap.Size);
                            shot.Save(Path.Combine(pngDir, "rotate_dialog.png"));
                        }
                    }
                    stage = 2;
                    // Stopping before closing keeps a late tick from acting on a dialog that has
                    // gone or on a later one.
                    t.Stop();
                    // Setting DialogResult on a modal form closes it, which lets FreeRotateForTest
                    // return.
                    d.DialogResult = DialogResult.OK;
                }
            };
            t.Start();
            ed.FreeRotateForTest();
            t.Dispose();

            // A 15° turn needs about 200·cos15°+100·sin15° ≈ 219 px of width, so anything over 200
            // shows that the turn took effect.
            Check(sizeDuring.Width > 200 && shapesDuring == 0, "preview shows the turned picture while the slider moves ("
                  + sizeDuring.Width + "×" + sizeDuring.Height + ")");
            Check(ed.ImageForTest.Width > 200 && ed.ShapesForTest.Count == 0, "OK keeps the 15° turn");
            ed.UndoForTest();
            // Several preview updates happened, yet one undo must return to the original, so the
            // check expects a single undo step.
            Check(ed.ImageForTest.Width == 200 && ed.ShapesForTest.Count == 3, "one Undo puts it all back");

            ed.CloseWithoutPromptForTest();
            await Task.Delay(150);
        }

        static async Task LiveDialogCancel()
        {
            log.AppendLine("--- Free rotate box: Cancel leaves everything alone ---");
            LineShape line;
            RedactShape red;
            EditorForm ed = MakeEditor(out line, out red);
            ed.Show();
            await Task.Delay(200);

            // Kept as a reference so the final check can compare object identity and not just
            // pixels.
            Bitmap before = ed.ImageForTest;
            var t = new Timer { Interval = 250 };
            int stage = 0;
            t.Tick += (s, e) =>
            {
                FreeRotateDialog d = FindDialog();
                if (d == null) return;
                // Sets a -42° preview first, so Cancel has a real change to throw away.
                if (stage == 0) { d.SetAngleForTest(-42f); stage = 1; }
                else { t.Stop(); d.DialogResult = DialogResult.Cancel; }
            };
            t.Start();
            ed.FreeRotateForTest();
            t.Dispose();

            // Reference equality requires that Cancel restores the very same Bitmap instance, not
            // just an equal copy.
            Check(ed.ImageForTest == before && ed.ShapesForTest.Count == 3 && Near(((LineShape)ed.ShapesForTest[0]).P1, 10, 20),
                  "Cancel: same picture, same 3 markup items in the same place");

            ed.CloseWithoutPromptForTest();
            await Task.Delay(150);
        }
    }
}
