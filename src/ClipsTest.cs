using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PictureDis {
  // Live GUI test for clips: a visible clip is hidden on a single click (not discarded),
  // kept in a stack that "show last hidden" restores from in reverse order at its last position, and
  // discarded only by "clear hidden". Show all / Hide all / Clear all are checked too.
  static class ClipsTest {
    static readonly StringBuilder log = new StringBuilder();
    static int fails;

    static void Check(bool ok, string what) {
      if (!ok) fails++;
      log.AppendLine((ok ? "PASS  " : "FAIL  ") + what);
    }

    public static void Run(string outFile) {
      Ui.Init();
      // The tick runs only once Application.Run is pumping messages, so clips are created on a
      // live UI thread.
      var timer = new Timer { Interval = 50 };
      timer.Tick += async (s, e) => {
        // Stop comes first because the handler awaits; without it the timer would tick again and
        // start a second run.
        timer.Stop();
        // Each section is caught on its own, so a throw in Script still lets TinyClips run. The
        // exception counts as one failure.
        try { await Script(); } catch (Exception ex) { fails++; log.AppendLine("ERROR " + ex); }
        try { await TinyClips(); } catch (Exception ex) { fails++; log.AppendLine("ERROR " + ex); }
        log.AppendLine(fails == 0 ? "RESULT: ALL PASSED" : "RESULT: " + fails + " FAILED");
        System.IO.File.WriteAllText(outFile, log.ToString());
        Application.ExitThread();
      };
      timer.Start();
      Application.Run();
    }

    // Very small or narrow captures: each must float with just the gap around the picture.
    static async Task TinyClips() {
      log.AppendLine("--- Tiny clips have no extra space ---");
      var sizes = new[] { new Size(24, 24), new Size(5, 5), new Size(100, 12), new Size(10, 80) };
      foreach (var size in sizes) {
        var img = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(img)) g.Clear(Color.Orange);
        var c = new ClipForm(img, new Point(300, 300));
        c.Show();
        await Task.Delay(250);
        // The gap is never below 1 px. With a gap of 1, a 5×5 capture should float as 7×7.
        int gap = Math.Max(1, Ui.S(1f));
        var expect = new Size(size.Width + gap * 2, size.Height + gap * 2);
        bool sizedOk = c.Size == expect;
        Check(sizedOk,
          size.Width + "×" + size.Height + " capture floats as " + expect.Width + "×" + expect.Height
          + " (got " + c.Width + "×" + c.Height + ")");
        c.Close();
        await Task.Delay(100);
      }
    }

    // ---- simulated UI events --------------------------------------------------------------
    // Click posts the standard WM_LBUTTONDOWN/UP messages straight to a specific clip window, so the
    // right clip is clicked regardless of where it is positioned on screen.
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern void mouse_event(uint f, int x, int y, uint d, IntPtr e);

    static void Click(ClipForm c) {
      // lParam packs y in the high word and x in the low word, so this is client point (20,20),
      // inside even a tiny clip.
      var p = new IntPtr((20 << 16) | 20);
      PostMessage(c.Handle, 0x0201, new IntPtr(1), p); // WM_LBUTTONDOWN, MK_LBUTTON
      PostMessage(c.Handle, 0x0202, IntPtr.Zero, p);   // WM_LBUTTONUP
    }

    static string Names(IEnumerable<ClipForm> list, System.Collections.Generic.Dictionary<ClipForm, string> names) {
      return string.Join(", ", list.Select(c => names[c]).ToArray());
    }

    static async Task Script() {
      var work = Screen.PrimaryScreen.WorkingArea;
      Color[] colors = { Color.FromArgb(220, 40, 40), Color.FromArgb(40, 170, 60), Color.FromArgb(40, 90, 220) };
      string[] letters = { "A(red)", "B(green)", "C(blue)" };
      var named = new System.Collections.Generic.Dictionary<ClipForm, string>();
      var list = new System.Collections.Generic.List<ClipForm>();
      for (int i = 0; i < 3; i++) {
        // Spacing of 300 px keeps the 220-px-wide clips from overlapping, so clicks and pixel
        // reads hit the intended clip.
        var loc = new Point(work.Left + 120 + i * 300, work.Top + 200);
        var c = ClipManager.Add(MakeClipImage(colors[i]), loc);
        named[c] = letters[i];
        list.Add(c);
      }
      var A = list[0]; var B = list[1]; var C = list[2];
      await Task.Delay(500);
      Check(ClipManager.VisibleCount == 3, "3 clips created and visible");

      // Put a known value on the clipboard: hide/restore must not touch the user's clipboard.
      Clipboard.SetText("PICTUREDIS-SENTINEL");

      // Single click hides two clips one after another; give each click time to be handled
      // before the next one.
      var ALocBefore = A.Location;
      var BLocBefore = B.Location;
      Click(A); await Task.Delay(300);
      Click(B); await Task.Delay(300);
      Check(!A.Visible && !B.Visible && C.Visible, "single click hid A, then B; C still showing");
      Check(!A.IsDisposed && !B.IsDisposed, "hidden clips are kept, not discarded");
      log.AppendLine("      hidden order (oldest->newest): " + Names(ClipManager.Hidden, named));

      // First 'Show last hidden' -> B (the last one hidden).
      ClipManager.ShowLastHidden(); await Task.Delay(400);
      Check(B.Visible && !A.Visible, "1st 'Show last hidden' brought back B (the last one hidden)");
      Check(B.Location == BLocBefore, "B came back at its last position " + BLocBefore);
      // Image row 40 is above the bar, which starts at row 100, so this pixel should show the
      // clip's own colour.
      var bCenter = new Point(B.Left + B.Width / 2, B.Top + 40);
      // Image point (110,105) lies inside the black bar drawn at (20,100)–(200,112); the extra 1
      // is the border gap around the picture.
      var bShadowEdge = new Point(B.Left + 1 + 110, B.Top + 1 + 105);
      Check(Same(ScreenPixel(bCenter), colors[1]), "B's picture is on screen after restore");
      Check(Same(ScreenPixel(bShadowEdge), Color.Black), "B's markup bar is intact after restore");

      // Second 'Show last hidden' -> A.
      ClipManager.ShowLastHidden(); await Task.Delay(400);
      Check(A.Visible, "2nd 'Show last hidden' brought back A (reverse order)");
      Check(A.Location == ALocBefore, "A came back at its last position " + ALocBefore);
      Check(Same(ScreenPixel(new Point(A.Left + 1 + 110, A.Top + 1 + 105)), Color.Black), "A's markup bar is intact after restore");
      string clip = Clipboard.ContainsText() ? Clipboard.GetText() : "(no text)";
      Check(clip == "PICTUREDIS-SENTINEL", "clipboard untouched by hide/restore (still '" + clip + "')");

      // 'Clear hidden' discards A; the visible clips stay.
      Click(A); await Task.Delay(300);
      ClipManager.ClearHidden();
      await Task.Delay(300);
      Check(A.IsDisposed, "'Clear hidden' discarded hidden clip A");
      Check(B.Visible && C.Visible && !B.IsDisposed && !C.IsDisposed, "'Clear hidden' left visible clips B and C alone");
      // Only B and C are left once A is discarded.
      Check(ClipManager.All.Count == 2, "2 clips remain");

      // Dragging moves the clip and it stays visible.
      var cBefore = C.Location;
      int cx = C.Left + C.Width / 2, cy = C.Top + C.Height / 2;
      SetCursorPos(cx, cy); await Task.Delay(100);
      // mouse_event acts at the current cursor position, so the cursor is placed first; 0x2
      // presses and 0x4 releases the left button.
      mouse_event(0x2, 0, 0, 0, IntPtr.Zero);
      // Ten steps of (12,8) move the cursor by (120,80) in total. The short waits let each move be
      // handled as part of the drag.
      for (int i = 1; i <= 10; i++) { SetCursorPos(cx + i * 12, cy + i * 8); await Task.Delay(30); }
      mouse_event(0x4, 0, 0, 0, IntPtr.Zero);
      await Task.Delay(300);
      Check(C.Visible && C.Location != cBefore, "dragging moved C from " + cBefore + " to " + C.Location + " and it stayed visible");

      // Hide all / Show all.
      ClipManager.HideAll(); await Task.Delay(300);
      // Hidden holds exactly two here because 'Clear hidden' emptied it earlier.
      Check(!B.Visible && !C.Visible && ClipManager.Hidden.Count == 2, "'Hide all' hid both visible clips and kept them");
      ClipManager.ShowAll(); await Task.Delay(300);
      Check(B.Visible && C.Visible && ClipManager.Hidden.Count == 0, "'Show all' restored both");

      // The Windows menu carries the clip commands.
      var win = ClipManager.AttachWindowsMenu(new ContextMenuStrip());
      var items = win.DropDownItems.OfType<ToolStripMenuItem>().Select(m => m.Text + (m.Enabled ? "" : " [disabled]")).ToArray();
      log.AppendLine("      Windows menu now: " + win.Text + " -> " + string.Join(" | ", items));
      Check(items.Length == 5, "Windows menu has the 5 commands");

      ClipManager.ClearAll(); await Task.Delay(300);
      Check(ClipManager.All.Count == 0 && B.IsDisposed && C.IsDisposed, "'Clear all' discarded every clip");
    }

    // ---- screen pixel helpers -------------------------------------------------------------
    static Bitmap MakeClipImage(Color c) {
      var bmp = new Bitmap(220, 130, PixelFormat.Format32bppArgb);
      using (var g = Graphics.FromImage(bmp)) {
        g.Clear(c);
        g.FillRectangle(Brushes.Black, 20, 100, 180, 12);
      }
      return bmp;
    }

    static Color ScreenPixel(Point p) {
      using (var bmp = new Bitmap(1, 1)) {
        // This reads what is actually on screen, so any window lying over the clip changes the
        // result.
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(p, Point.Empty, new Size(1, 1));
        return bmp.GetPixel(0, 0);
      }
    }

    static bool Same(Color a, Color b) {
      // Each colour channel may differ by up to 5; alpha is not compared.
      return Math.Abs(a.R - b.R) < 6 && Math.Abs(a.G - b.G) < 6 && Math.Abs(a.B - b.B) < 6;
    }
  }
}
