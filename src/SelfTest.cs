using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace PictureDis
{
    /// <summary>Headless checks of the drawing path: --selftest PNG and --redact-test OUT.</summary>
    static class SelfTest
    {
        /// <summary>Renders every kind of mark (EditorForm.AddTestShapes) on a made-up screenshot.</summary>
        public static void Run(string png)
        {
            Ui.Init();
            var shot = new Bitmap(900, 500, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(shot))
            using (var big = new Font("Segoe UI", 20f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var text = new Font("Segoe UI", 15f, GraphicsUnit.Pixel))
            using (var accent = new SolidBrush(Ui.Accent))
            {
                g.Clear(Color.FromArgb(0xF3, 0xF3, 0xF3));
                g.FillRectangle(Brushes.White, 60, 80, 500, 360);
                g.DrawString("Monthly statement – March", big, Brushes.Black, 40, 28);
                g.DrawString("Card  4111 1111 1111 1111", text, Brushes.Black, 150, 150);
                g.DrawString("IBAN  DE00 1234 5678 9012", text, Brushes.Black, 250, 194);
                g.DrawString("Balance:  1,234.56", big, Brushes.Black, 300, 238);
                for (int i = 0; i < 5; i++) g.FillRectangle(accent, 630 + i * 44, 250 - i * 28, 30, 10 + i * 28);
                g.FillRectangle(accent, 650, 300, 160, 44);
                g.DrawString("Pay now", big, Brushes.White, 688, 308);
            }
            using (var ed = new EditorForm(shot))
            {
                ed.AddTestShapes();
                using (Bitmap result = ed.Render()) result.Save(png, ImageFormat.Png);
            }
        }

        /// <summary>Text under a redaction, with a later mark across it: every pixel under the box must come out black.</summary>
        public static void Redact(string outFile)
        {
            Ui.Init();
            var log = new StringBuilder();
            int fails = 0;
            Action<bool, string> check = (ok, what) => { if (!ok) fails++; log.AppendLine((ok ? "PASS  " : "FAIL  ") + what); };

            var img = new Bitmap(320, 120, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(img))
            using (var f = new Font("Segoe UI", 28f, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.DrawString("SECRET 4111", f, Brushes.Black, 20, 36);
            }
            using (var ed = new EditorForm(img))
            {
                // Dragged from the bottom-right to the top-left; the highlighter comes later in the list.
                ed.AddShapeForTest(new RedactShape { P1 = new PointF(250, 80), P2 = new PointF(10, 30) });
                var hl = new FreehandShape { Highlighter = true, Color = Color.Yellow };
                hl.Points.Add(new PointF(0, 55)); hl.Points.Add(new PointF(320, 55));
                ed.AddShapeForTest(hl);
                using (Bitmap r = ed.Render())
                {
                    int notBlack = 0;
                    for (int y = 30; y < 80; y++)
                        for (int x = 10; x < 250; x++)
                            if ((r.GetPixel(x, y).ToArgb() & 0xFFFFFF) != 0) notBlack++;
                    check(notBlack == 0, "every pixel under the redaction is solid black (" + notBlack + " are not)");
                    check(r.GetPixel(300, 10).ToArgb() == Color.White.ToArgb(), "the picture outside the box is untouched");
                }
            }
            log.AppendLine(fails == 0 ? "RESULT: ALL PASSED" : "RESULT: " + fails + " FAILED");
            File.WriteAllText(outFile, log.ToString());
        }
    }
}
