/*
 * Runs a fixed sequence of UI checks against live PictureDis forms on the UI thread. Each check
 * drives the forms by posting window messages, injecting keystrokes or starting a helper process,
 * then records PASS or FAIL in a shared log. Run starts a message loop and uses a one-shot timer
 * to begin the checks once the loop is pumping, so posted messages and awaited delays are
 * processed between steps. When the sequence ends, the log is written to the output file and the
 * loop exits. MenuDump separately opens a real App's tray menu, writes its labels to a file and
 * saves a screenshot of the menu.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Drawing2D; using System.Drawing.Imaging; using System.IO; using System.Text; using System.Windows.Forms;
using System.Threading.Tasks; using System.Diagnostics; using System.Runtime.InteropServices;
namespace PictureDis {
 internal static class Tests14 {
  /// <summary>
  /// Shared by every test: Check and the exception handler in Run both add to this log and this
  /// failure count, and Run writes the total at the end.
  /// </summary>
  static readonly StringBuilder log = new StringBuilder(); static int fails;
  [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
  [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, IntPtr extra);
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
  static void Check(bool ok, string what) { if (!ok) fails++; log.AppendLine((ok ? "PASS  " : "FAIL  ") + what); }
  /// <summary>
  /// The tests need a running message loop, so they are started from the first timer tick after
  /// Application.Run begins rather than before it.
  /// </summary>
  public static void Run(string outFile) {
   Ui.Init(); var timer = new Timer { Interval = 50 };
   timer.Tick += async (s, e) => {
    // Stopping the timer on the first tick makes the test sequence run only once, even though the
    // async handler yields many times.
    timer.Stop();
    Func<Task>[] tests = { TrayCount, OverlapSelection, CopyAndCloseWhileTyping, CopyFailureKeepsEditor, HotkeyConflictMessage, SwapKeepsOldShortcut, WinKeyInPicker };
    // Tests run strictly in order, each awaited to completion; an exception counts as one failure
    // and the next test still runs.
    foreach (var t in tests) { try { await t(); } catch (Exception ex) { fails++; log.AppendLine("ERROR in " + t.Method.Name + ": " + ex); } }
    log.AppendLine(fails == 0 ? "RESULT: ALL PASSED" : "RESULT: " + fails + " FAILED");
    // ExitThread ends the Application.Run loop started below, so the process can finish after the
    // log is saved.
    File.WriteAllText(outFile, log.ToString()); Application.ExitThread();
   };
   timer.Start(); Application.Run();
  }
  static Bitmap Solid(int w, int h, Color c) { var b = new Bitmap(w, h); using (var g = Graphics.FromImage(b)) g.Clear(c); return b; }
  /// <summary>
  /// Packs client coordinates into a mouse lParam, with x in the low 16 bits and y in the high 16
  /// bits; for example (160, 130) becomes 130*65536+160 = 8519840.
  /// </summary>
  static IntPtr XY(int x, int y) { return (IntPtr)((((y) << 16) | (x & 0xFFFF))); }
  /// <summary>
  /// Posts a button down and then a button up, with wParam 1 marking the left button as held on the
  /// down message; both are only queued and are handled once the caller awaits.
  /// </summary>
  static void Click(IntPtr h, int x, int y) { PostMessage(h, 0x0201 /*WM_LBUTTONDOWN*/, new IntPtr(1), XY(x, y)); PostMessage(h, 0x0202 /*WM_LBUTTONUP*/, IntPtr.Zero, XY(x, y)); }

  // ---------- tray menu shows the real “Windows” label, not a stale one -------
  static async Task TrayCount() {
   log.AppendLine("--- Tray Windows count ---");
   var menu = new ContextMenuStrip(); var win = ClipManager.AttachWindowsMenu(menu);
   var c = ClipManager.Add(Solid(160, 90, Color.IndianRed), new Point(150, 150)); // will be hidden below
   ClipManager.Add(Solid(160, 90, Color.SeaGreen), new Point(350, 150)); ClipManager.Add(Solid(160, 90, Color.SteelBlue), new Point(550, 150));
   await Task.Delay(300); // let the forms appear
   // With one of the three clips hidden, the expected label is "2 showing, 1 hidden".
   c.HideClip();
   await Task.Delay(200);
   log.AppendLine("      label before opening menu (stale on purpose): '" + win.Text + "'");
   menu.Show(new Point(800, 400));      // opening the menu refreshes the label
   // The submenu's visibility is captured so the test can show the label changed from opening the
   // top menu alone, not from hovering the submenu.
   await Task.Delay(300); string label = win.Text; bool submenuShownByHover = win.DropDown.Visible;
   menu.Close();
   Check(label == "Windows (2 showing, 1 hidden)", "label right after the menu opens: '" + label + "'");
   Check(!submenuShownByHover, "submenu was never opened/hovered when the label was read");
   // Removes every clip so later tests start without these forms on screen.
   ClipManager.ClearAll(); await Task.Delay(200);
  }

  // ---------- overlapping shapes: a Redact beats a later Pixelate, otherwise the top one is picked ---------
  static async Task OverlapSelection() {
   log.AppendLine("--- Selection follows drawing order ---");
   var img = Solid(400, 300, Color.White);
   var f = new EditorForm(img, false, null);
   var red1 = new RedactShape { P1 = new PointF(100, 100), P2 = new PointF(200, 160) };          // drawn first
   var blur = new BlurShape { P1 = new PointF(150, 120), P2 = new PointF(300, 200) };             // middle
   var red2 = new RedactShape { P1 = new PointF(180, 140), P2 = new PointF(260, 190) };           // drawn last
   // Shapes are added in drawing order, so red2 is topmost and red1 is bottom.
   f.AddShapeForTest(red1); f.AddShapeForTest(blur); f.AddShapeForTest(red2);
   f.Show(); await Task.Delay(500);
   f.SetToolForTest(Tool.Select);
   // At 100% zoom the posted canvas coordinates equal image coordinates, which the hit points
   // below depend on.
   Check(Math.Abs(f.ZoomForTest - 1f) < 0.001f, "editor at 100% so clicks map 1:1");
   IntPtr h = f.CanvasHandleForTest;
   // (160,130) lies inside red1 (x 100–200, y 100–160) and blur (x 150–300, y 120–200) but left of
   // red2, which starts at x 180.
   Click(h, 160, 130); await Task.Delay(250);      // inside red1 AND blur
   Check(ReferenceEquals(f.SelectedForTest, red1), "click where Redact overlaps a LATER Pixelate selects the visible Redact (got " + Name(f.SelectedForTest, red1, red2, blur) + ")");
   Click(h, 190, 150); await Task.Delay(250);      // inside red1, red2 and blur
   Check(ReferenceEquals(f.SelectedForTest, red2), "click where two Redacts overlap selects the one on top (got " + Name(f.SelectedForTest, red1, red2, blur) + ")");
   Click(h, 285, 195); await Task.Delay(250);      // inside blur only
   Check(ReferenceEquals(f.SelectedForTest, blur), "click on Pixelate-only area still selects Pixelate (got " + Name(f.SelectedForTest, red1, red2, blur) + ")");
   f.Close(); await Task.Delay(200);
  }
  static string Name(Shape s, Shape r1, Shape r2, Shape pix) { return s == null ? "nothing" : s == r1 ? "Redact #1" : s == r2 ? "Redact #2 (top)" : s == pix ? "Pixelate" : s.GetType().Name; }

  // ---------- type a label, then copy & close (commit must save the label) -----
  static async Task CopyAndCloseWhileTyping() {
   log.AppendLine("--- Copy & close while typing a label ---");
   // Replacing the clipboard with text first ensures any image found afterwards came from this
   // copy.
   Clipboard.SetText("BEFORE");
   var img = Solid(400, 300, Color.White);
   var f = new EditorForm(img, false, null);
   f.Show(); await Task.Delay(500);
   f.SetToolForTest(Tool.Text);
   Click(f.CanvasHandleForTest, 40, 40); await Task.Delay(300);      // opens the text box
   IntPtr edit = f.EditBoxHandleForTest;
   Check(edit != IntPtr.Zero, "label text box opened");
   // WM_CHAR is posted straight to the edit box handle, so typing does not depend on keyboard
   // focus.
   const int WM_CHAR = 0x0102; foreach (char ch in "HELLO") PostMessage(edit, WM_CHAR, new IntPtr(ch), IntPtr.Zero);
   await Task.Delay(300);
   // The box still being open means the label has not been committed, so Copy & close itself must
   // commit it.
   Check(f.EditBoxHandleForTest != IntPtr.Zero, "label is still being typed (not committed yet) when Copy & close is clicked");
   f.CopyCloseButtonForTest.PerformClick();
   await Task.Delay(400);
   Check(f.IsDisposed, "editor closed after a successful copy");
   var clip = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
   Check(clip != null, "clipboard now holds a picture");
   if (clip != null) { using (var bmp = new Bitmap(clip)) {
    // Counts strongly red pixels (R>150, G<90, B<90) in the 170x70 area around the click; the
    // white background adds none.
    int red = 0; for (int y = 30; y < 100; y++) for (int x = 30; x < 200; x++) { var px = bmp.GetPixel(x, y); if (px.R > 150 && px.G < 90 && px.B < 90) red++; }
    Check(bmp.Width == 400 && bmp.Height == 300, "clipboard picture is the full 400x300 image");
    Check(red > 100, "the typed label (red text + border) is in the copied picture (" + red + " red pixels in the label area)"); }
    clip.Dispose();
   }
  }

  // ---------- copy & close while the clipboard can't be opened ---------------
  static async Task CopyFailureKeepsEditor() {
   log.AppendLine("--- Copy & close when the clipboard is busy ---");
   // A hidden process locks the clipboard for a few seconds; our Copy & close must fail visibly, and the editor must stay open.
   string holder = Path.Combine(Path.GetTempPath(), "picturedis-cliplock-" + Guid.NewGuid().ToString("N"));
   // The script opens the clipboard on a hidden form's handle, creates the marker, sleeps six
   // seconds, then closes it; single quotes in the path are doubled for the PowerShell literal.
   string script = "Add-Type -AssemblyName System.Windows.Forms;" +
    "$sig='[DllImport(\"user32.dll\")] public static extern bool OpenClipboard(IntPtr h); [DllImport(\"user32.dll\")] public static extern bool CloseClipboard();';" +
    "Add-Type -MemberDefinition $sig -Name C -Namespace W;" +
    "$f=New-Object System.Windows.Forms.Form;" +
    "if([W.C]::OpenClipboard($f.Handle)){ New-Item -ItemType File '" + holder.Replace("'", "''") + "' | Out-Null; Start-Sleep -Seconds 6; [W.C]::CloseClipboard() | Out-Null }";
   // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the script
   // needs no command-line quoting.
   var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
   psi.CreateNoWindow = true; psi.UseShellExecute = false; var holderProc = Process.Start(psi);
   // Polls for up to 150 × 100 ms = 15 seconds for the lock to be taken.
   for (int i = 0; i < 150 && !File.Exists(holder); i++) await Task.Delay(100);
   Check(File.Exists(holder), "another process is holding the clipboard open");

   var img = Solid(300, 200, Color.White);
   var f = new EditorForm(img, false, null);
   var t = new TextShape { Position = new PointF(20, 20), Text = "keep me", Color = Color.Red };
   f.AddShapeForTest(t); f.Show(); await Task.Delay(400);

   bool dialogSeen = false;
   // PerformClick runs synchronously; if it shows a modal message box, that box's message loop
   // still dispatches this timer's ticks, which find the box by title and close it.
   var dismissTimer = new System.Windows.Forms.Timer { Interval = 100 };
   dismissTimer.Tick += delegate {
    IntPtr msg = FindWindow(null, "PictureDis – copy failed");
    if (msg != IntPtr.Zero) { dialogSeen = true; const int WM_CLOSE = 0x0010; PostMessage(msg, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); }
   };
   dismissTimer.Start();
   f.CopyCloseButtonForTest.PerformClick();
   // Reached only after PerformClick returns, which is after any dialog has been dismissed.
   dismissTimer.Stop();
   await Task.Delay(200);
   Check(dialogSeen, "an error message ('PictureDis – copy failed') was shown");
   Check(!f.IsDisposed && f.Visible, "editor stayed open after the copy failed");
   f.Close();
   // Waits up to ten seconds for the helper to release the clipboard, so later clipboard use is
   // not blocked.
   holderProc.WaitForExit(10000);
   try { File.Delete(holder); } catch {}
  }

  static async Task HotkeyConflictMessage() {
   log.AppendLine("--- Shortcut already in use ---");
   using (var holder = new Form())
   using (var rival = new Form()) {
    uint mods = HotkeyPicker.Ctrl | HotkeyPicker.Alt | HotkeyPicker.Shift;
    uint vk = 0x7A; // F11
    string err;
    // Two hidden forms supply separate window handles; the same key combination is registered on
    // each with distinct ids, and the second attempt's error text is the one checked.
    bool firstOk = HotkeyUtil.TryRegister(holder.Handle, 77, mods, vk, out err);
    bool secondOk = HotkeyUtil.TryRegister(rival.Handle, 78, mods, vk, out err);
    Check(firstOk, "first app can take Ctrl+Alt+Shift+F11");
    Check(!secondOk && err != null && err.Contains("another app is already using"), "second attempt is refused with: \"" + err + "\"");
    // Only the first registration succeeded, so only it is released.
    Native.UnregisterHotKey(holder.Handle, 77);
   }
   await Task.Delay(10);
  }

  // changing the shortcut: the old one keeps working until the new one is confirmed
  static async Task SwapKeepsOldShortcut() {
   log.AppendLine("--- Changing the shortcut keeps the old one until the new one works ---");
   uint mods = HotkeyPicker.Ctrl | HotkeyPicker.Alt | HotkeyPicker.Shift;
   uint oldVk = 0x79, otherVk = 0x7A, newVk = 0x7B; // F10, F11, F12
   using (var cur = new Form())
   using (var other = new Form())
   using (var probe = new Form()) {
    int id = 2;
    Check(HotkeyUtil.TryRegister(cur.Handle, id, mods, oldVk, out _), "PictureDis holds the current shortcut Ctrl+Alt+Shift+F10");
    Check(HotkeyUtil.TryRegister(other.Handle, 50, mods, otherVk, out _), "another app holds Ctrl+Alt+Shift+F11");

    // change to F11 (taken): refused, and the old F10 shortcut is still alive
    bool ok1 = HotkeyUtil.Swap(cur.Handle, ref id, 2, 3, true, mods, oldVk, mods, otherVk, out string err1);
    Check(!ok1 && err1 != null && err1.Contains("another app"), "changing to the taken F11 is refused: \"" + err1 + "\"");
    // A probe registration that fails means the combination is still held; id is passed by
    // reference to Swap and must stay 2 after the refusal.
    bool oldStillWorks = !HotkeyUtil.TryRegister(probe.Handle, 60, mods, oldVk, out _); // taken = registered OK before
    Check(oldStillWorks && id == 2, "after the refusal the old F10 shortcut is still registered (a probe can't take it) and nothing was swapped");

    // change to F12 (free): the new one works and the old one is released
    bool ok2 = HotkeyUtil.Swap(cur.Handle, ref id, 2, 3, true, mods, oldVk, mods, newVk, out string err2);
    Check(ok2 && id == 3, "changing to free F12 works (moved to the spare id)");
    // This probe registration succeeds when F10 is free, and it is released below.
    bool oldIsFreeNow = HotkeyUtil.TryRegister(probe.Handle, 61, mods, oldVk, out _);      // can be grabbed now = really released
    bool newIsHeld = !HotkeyUtil.TryRegister(probe.Handle, 62, mods, newVk, out _);        // new one is held now
    Check(oldIsFreeNow && newIsHeld, "after a successful change the old F10 is released and the new F12 is held");
    // Every registration that succeeded is released here, so no global hotkeys stay held after the
    // test.
    Native.UnregisterHotKey(probe.Handle, 61);
    Native.UnregisterHotKey(other.Handle, 50);
    Native.UnregisterHotKey(cur.Handle, 3);
   }
   await Task.Delay(10);
  }

  static async Task WinKeyInPicker() {
   log.AppendLine("--- Win key in the shortcut picker ---");
   using (var picker = HotkeyPicker.CreateForTest()) {
    // keybd_event feeds the foreground window, so the picker is activated, brought to the front
    // and given focus before any keys are sent.
    picker.Show(); picker.Activate(); SetForegroundWindow(picker.Handle);
    picker.FocusBoxForTest();
    await Task.Delay(400);
    // Flag 0 sends key down and 0x0002 sends key up; Win down, F9 down, F9 up, Win up forms a
    // single Win+F9 chord.
    keybd_event(0x5B /*VK_LWIN*/, 0, 0, IntPtr.Zero);      // Win down
    keybd_event(0x78 /*VK_F9*/, 0, 0, IntPtr.Zero);         // F9 down
    await Task.Delay(60);
    keybd_event(0x78, 0, 0x0002, IntPtr.Zero);              // F9 up
    keybd_event(0x5B, 0, 0x0002, IntPtr.Zero);              // Win up
    await Task.Delay(400);
    Check((picker.ModsForTest & HotkeyPicker.Win) != 0 && picker.VkForTest == 0x78, "pressing Win+F9 is recorded as '" + picker.TextForTest + "'");
    picker.Close();
   }
  }

  // Opens the tray context menu of a real App instance and dumps every
  // item's label to "outFile", flagging garbled characters; the menu
  // itself is also captured to a PNG for eyeballing.
  public static void MenuDump(string outFile, string png) {
   // MenuDump runs outside Run, using its own App instance and its own message loop.
   var app = new App(true);
   var menu = app.TrayMenuForTest;
   var sb = new StringBuilder();
   // walk is declared as null first so the lambda can call itself for nested dropdowns.
   Action<ToolStripItemCollection, string> walk = null;
   walk = (items, indent) => {
    foreach (ToolStripItem it in items) {
     // Separators are written as "----", and each nesting level indents four more spaces.
     if (it is ToolStripSeparator) { sb.AppendLine(indent + "----"); continue; }
     sb.AppendLine(indent + it.Text);
     var ti = it as ToolStripMenuItem;
     if (ti != null && ti.HasDropDownItems) walk(ti.DropDownItems, indent + "    ");
    }
   };
   // Opening the menu is deferred to a timer tick so it happens after Application.Run(app) has
   // started.
   var timer = new System.Windows.Forms.Timer { Interval = 300 };
   timer.Tick += async (s, e) => {
    timer.Stop();
    menu.Show(new Point(400, 200));
    // The delay lets the menu show and paint before its labels are read and its screen area is
    // captured.
    await Task.Delay(500);
    walk(menu.Items, "");
    // Either of these two characters in any label marks the menu text as garbled.
    bool garbled = sb.ToString().IndexOf('\u00e2') >= 0 || sb.ToString().IndexOf('\u20ac') >= 0;
    sb.AppendLine(garbled ? "RESULT: GARBLED CHARACTERS FOUND" : "RESULT: menu text is clean");
    var r = menu.Bounds;
    // CopyFromScreen grabs whatever is on screen inside the menu's screen bounds, so the menu must
    // still be open here.
    using (var bmp = new Bitmap(r.Width, r.Height)) {
     using (var g = Graphics.FromImage(bmp))
      g.CopyFromScreen(r.Location, Point.Empty, r.Size);
     bmp.Save(png);
    }
    menu.Close();
    // The dump is written as UTF-8 so the labels are saved without loss.
    File.WriteAllText(outFile, sb.ToString(), Encoding.UTF8);
    app.ExitApp();
   };
   timer.Start();
   Application.Run(app);
  }
 }
}
