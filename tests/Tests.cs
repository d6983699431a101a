using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PictureDis
{
    // One running App, driven as a user would: posted clicks, keys and mouse moves through
    // user32, menus clicked, dialogs answered. PASS/FAIL lines go to the file in args[0];
    // args[1] is the update feed of the stand-in server.
    static class Tests
    {
        static readonly StringBuilder log = new StringBuilder();
        static int fails;
        static App app;
        static string dir, feed;

        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern void mouse_event(uint f, int x, int y, uint d, IntPtr e);
        [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, IntPtr extra);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);

        static void Log(string line) { log.AppendLine(line); Console.WriteLine(line); }

        static void Check(bool ok, string what)
        {
            if (!ok) fails++;
            Log((ok ? "PASS  " : "FAIL  ") + what);
        }

        [STAThread]
        static void Main(string[] args)
        {
            feed = args[1];
            dir = Path.Combine(Path.GetTempPath(), "picturedis-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Application.EnableVisualStyles();
            app = new App(true);
            var timer = new Timer { Interval = 300 };
            timer.Tick += async (s, e) =>
            {
                timer.Stop();
                Func<Task>[] tests = { Editor, Captures, ClipMenu, Shortcuts, MenuJobs, UpdateChecks, InstallerStart, Exit };
                foreach (var t in tests)
                {
                    try { await t(); }
                    catch (Exception ex) { fails++; Log("ERROR in " + t.Method.Name + ": " + ex); }
                }
                Application.ExitThread();   // only reached when Exit failed to end the app
            };
            timer.Start();
            Application.Run(app);
            Log(fails == 0 ? "RESULT: ALL PASSED" : "RESULT: " + fails + " FAILED");
            File.WriteAllText(args[0], log.ToString());
        }

        // ---- helpers ----
        static Bitmap Solid(int w, int h, Color c) { var b = new Bitmap(w, h); using (var g = Graphics.FromImage(b)) g.Clear(c); return b; }
        static IntPtr XY(PointF p) { return (IntPtr)(((int)p.Y << 16) | ((int)p.X & 0xFFFF)); }

        static async Task Drag(IntPtr h, PointF a, PointF b)
        {
            PostMessage(h, 0x0201, (IntPtr)1, XY(a));                                             // WM_LBUTTONDOWN
            PostMessage(h, 0x0200, (IntPtr)1, XY(new PointF((a.X + b.X) / 2, (a.Y + b.Y) / 2)));  // WM_MOUSEMOVE
            PostMessage(h, 0x0200, (IntPtr)1, XY(b));
            PostMessage(h, 0x0202, IntPtr.Zero, XY(b));                                           // WM_LBUTTONUP
            await Task.Delay(250);
        }

        // Presses the keys together (modifiers first), as a user would.
        static async Task Press(params Keys[] keys)
        {
            foreach (var k in keys) keybd_event((byte)k, 0, 0, IntPtr.Zero);
            foreach (var k in keys.Reverse()) keybd_event((byte)k, 0, 2, IntPtr.Zero);
            await Task.Delay(300);
        }

        static async Task MouseDrag(Point a, Point b)
        {
            SetCursorPos(a.X, a.Y); await Task.Delay(100);
            mouse_event(0x2, 0, 0, 0, IntPtr.Zero);
            for (int i = 1; i <= 5; i++) { SetCursorPos(a.X + (b.X - a.X) * i / 5, a.Y + (b.Y - a.Y) * i / 5); await Task.Delay(40); }
            mouse_event(0x4, 0, 0, 0, IntPtr.Zero);
            await Task.Delay(600);
        }

        static async Task After(int ms, Func<Task> act) { await Task.Delay(ms); await act(); }

        static T Find<T>(Control root, Func<T, bool> match) where T : class
        {
            foreach (Control c in root.Controls)
            {
                var hit = c as T;
                if (hit != null && match(hit)) return hit;
                hit = Find(c, match);
                if (hit != null) return hit;
            }
            return null;
        }

        static ToolStripItem Item(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripItem it in items)
            {
                if (it.Text == text) return it;
                var mi = it as ToolStripMenuItem;
                var sub = mi != null ? Item(mi.DropDownItems, text) : null;
                if (sub != null) return sub;
            }
            return null;
        }

        static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().LastOrDefault(); }

        // Answers the next dialog titled `title` (they are modal, so a timer does it): types
        // `name` into a file dialog's name box if given, then clicks `button`. The result tells
        // whether that happened.
        static Func<bool> Answer(string title, string button, string name = null)
        {
            bool done = false;
            var t = new Timer { Interval = 250 };
            t.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x.Text == title);
                if (f == null) return;
                t.Dispose();
                if (name != null) Find<ComboBox>(f, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = name;   // the file name box
                Find<Button>(f, b => b.Text == button).PerformClick();
                done = true;
            };
            t.Start();
            return () => done;
        }

        static System.Collections.Generic.IEnumerable<ToolStripButton> ToolButtons(EditorForm ed)
        {
            return ed.Controls.OfType<ToolStrip>().SelectMany(ts => ts.Items.OfType<ToolStripButton>()).Where(b => b.Tag is Tool);
        }

        static bool Near(Color a, Color b) { return Math.Abs(a.R - b.R) < 12 && Math.Abs(a.G - b.G) < 12 && Math.Abs(a.B - b.B) < 12; }

        // ---- the editor: every tool by its key, through the canvas's own mouse handling ----
        static async Task Editor()
        {
            Log("--- Editor: tools, colour, size, select/move/delete, label, undo/redo, zoom, Save as, prompt ---");
            Bitmap img = Solid(400, 300, Color.White);
            using (Graphics g = Graphics.FromImage(img))
                for (int x = 300; x < 380; x += 4) g.FillRectangle(Brushes.Black, x, 200, 2, 60);   // stripes to pixelate
            var ed = new EditorForm(img);
            ed.Show(); await Task.Delay(600);
            SetForegroundWindow(ed.Handle); await Task.Delay(300);
            IntPtr h = ed.CanvasHandleForTest;
            Color red = Color.FromArgb(0xE8, 0x11, 0x23);
            var marks = new (Keys key, Tool tool, Type type, float x1, float y1, float x2, float y2)[]
            {
                (Keys.P, Tool.Pen, typeof(FreehandShape), 20, 20, 80, 20), (Keys.H, Tool.Highlighter, typeof(FreehandShape), 20, 50, 80, 50),
                (Keys.A, Tool.Arrow, typeof(LineShape), 20, 80, 80, 80), (Keys.L, Tool.Line, typeof(LineShape), 20, 110, 80, 110),
                (Keys.R, Tool.Rect, typeof(RectShape), 100, 20, 160, 60), (Keys.E, Tool.Ellipse, typeof(RectShape), 100, 80, 160, 120),
                (Keys.N, Tool.Step, typeof(StepShape), 220, 30, 220, 30), (Keys.B, Tool.Blur, typeof(BlurShape), 300, 200, 380, 260),
                (Keys.X, Tool.Redact, typeof(RedactShape), 200, 150, 260, 180),
            };
            foreach (var m in marks)
            {
                await Press(m.key);
                int before = ed.ShapesForTest.Count;
                var button = ToolButtons(ed).FirstOrDefault(b => b.Checked);
                await Drag(h, new PointF(m.x1, m.y1), new PointF(m.x2, m.y2));
                Check(button != null && (Tool)button.Tag == m.tool && ed.ShapesForTest.Count == before + 1 && ed.ShapesForTest.Last().GetType() == m.type,
                    "key " + m.key + " picks " + m.tool + " and the drag adds a " + m.type.Name);
            }
            using (Bitmap r = ed.Render())
            {
                Color hl = r.GetPixel(50, 50), blur = r.GetPixel(305, 205);
                Check(Near(r.GetPixel(50, 20), red) && Near(r.GetPixel(40, 80), red) && Near(r.GetPixel(50, 110), red) && Near(r.GetPixel(100, 40), red)
                    && Near(r.GetPixel(101, 100), red) && Near(r.GetPixel(210, 22), red), "pen, arrow, line, box, circle and number are drawn in red");
                Check(hl.R > 200 && hl.G > 180 && hl.B > 80 && hl.B < 230, "the highlighter is yellow and see-through (" + hl + ")");
                Check(blur.R > 40 && blur.R < 220 && blur.R == blur.G && ed.ImageForTest.GetPixel(0, 0).ToArgb() == Color.White.ToArgb(),
                    "the stripes under Pixelate are averaged to grey (" + blur + ") and the picture itself is left alone");
                Check(r.GetPixel(230, 165).ToArgb() == Color.Black.ToArgb(), "the redaction is solid black");
            }

            // A label, typed, then re-edited by a double-click with the Select tool.
            await Press(Keys.T);
            PostMessage(h, 0x0201, (IntPtr)1, XY(new PointF(20, 200))); PostMessage(h, 0x0202, IntPtr.Zero, XY(new PointF(20, 200)));
            await Task.Delay(300);
            await Press(Keys.H); await Press(Keys.I); await Press(Keys.Return);
            var label = ed.ShapesForTest.Last() as TextShape;
            Check(label != null && label.Text == "hi", "a label is typed and committed with Enter ('" + (label != null ? label.Text : "none") + "')");
            ToolButtons(ed).First(b => (Tool)b.Tag == Tool.Select).PerformClick();
            foreach (int msg in new[] { 0x0201, 0x0202, 0x0203, 0x0202 })                           // down, up, WM_LBUTTONDBLCLK, up
                PostMessage(h, msg, (IntPtr)(msg == 0x0202 ? 0 : 1), XY(new PointF(30, 210)));
            await Task.Delay(300);
            await Press(Keys.D1); await Press(Keys.Return);
            label = ed.ShapesForTest.Last() as TextShape;
            Check(label != null && label.Text == "hi1", "double-clicking the label re-edits it ('" + (label != null ? label.Text : "none") + "')");

            // Select the box, move it, recolour and resize it, delete it, undo and redo.
            int count = ed.ShapesForTest.Count;
            await Drag(h, new PointF(100, 40), new PointF(110, 50));
            var box = ed.SelectedForTest as RectShape;
            Check(box != null && box.Rect.Location == new PointF(110, 30), "Select picks the box and dragging moves it by (10,10)");
            var color = ed.Controls.OfType<ToolStrip>().SelectMany(ts => ts.Items.OfType<ToolStripDropDownButton>()).ToList();
            Item(color[0].DropDownItems, "Green").PerformClick();
            Item(color[1].DropDownItems, "Large").PerformClick();
            Check(box != null && box.Color == Color.FromArgb(0x10, 0xA0, 0x3C) && box.Width == Shape.Widths[2], "Color and Size menus change the selected box");
            await Press(Keys.Delete);
            Check(ed.ShapesForTest.Count == count - 1, "Delete removes the selected mark");
            await Press(Keys.ControlKey, Keys.Z);
            Check(ed.ShapesForTest.Count == count, "Ctrl+Z brings it back");
            await Press(Keys.ControlKey, Keys.Y);
            Check(ed.ShapesForTest.Count == count - 1, "Ctrl+Y removes it again");
            ed.Controls.OfType<ToolStrip>().SelectMany(ts => ts.Items.OfType<ToolStripItem>()).First(i => i.Text == "Clear markup").PerformClick();
            Check(ed.ShapesForTest.Count == 0, "Clear markup removes every mark");
            await Press(Keys.ControlKey, Keys.Oemplus);
            float zoomed = ed.ZoomForTest;
            await Press(Keys.ControlKey, Keys.D0);
            Check(Math.Abs(zoomed - 1.25f) < 0.01 && ed.ZoomForTest == 1f, "Ctrl++ zooms to 125% and Ctrl+0 back to 100%");

            // Closing with unsaved markup asks first: Cancel keeps the editor, Yes saves through the dialog.
            Answer("PictureDis", "Cancel");
            ed.Close(); await Task.Delay(300);
            Check(!ed.IsDisposed && ed.Visible, "Cancel on the unsaved-changes prompt keeps the editor open");
            string jpg = Path.Combine(dir, "marked.jpg");
            Answer("PictureDis", "Yes");
            Answer("Save As", "Save", jpg);
            ed.Close(); await Task.Delay(1000);
            bool jpeg = File.Exists(jpg) && File.ReadAllBytes(jpg).Take(2).SequenceEqual(new byte[] { 0xFF, 0xD8 });
            Check(jpeg && ed.IsDisposed, "Yes saves through the Save as dialog (a JPEG file) and closes the editor");
        }

        // ---- Capture now in each mode, chosen in the tray menu ----
        static async Task Captures()
        {
            Log("--- Capture now: region, window, full screen with countdown, editor after capture, Esc ---");
            ContextMenuStrip menu = app.TrayMenuForTest;
            Color green = Color.FromArgb(30, 160, 90);
            var target = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, BackColor = green,
                Bounds = new Rectangle(700, 300, 240, 160), ShowInTaskbar = false };
            target.Show(); await Task.Delay(600);

            // The overlay is modal, so StartCapture returns only once it closes; the mouse is
            // driven from a task started before it.
            int n = ClipManager.All.Count;
            Task drag = After(800, () => MouseDrag(new Point(720, 320), new Point(800, 380)));
            app.StartCapture(null);
            await drag;
            ClipForm clip = ClipManager.All.LastOrDefault();
            int gap = Math.Max(1, Ui.S(1f));
            Check(ClipManager.All.Count == n + 1 && clip.Size == new Size(81 + 2 * gap, 61 + 2 * gap) && clip.Location == new Point(720 - gap, 320 - gap),
                "Region: the dragged 81×61 box floats where it was grabbed");
            Check(Clipboard.ContainsImage(), "the capture is on the clipboard");
            using (var shot = new Bitmap(clip.Width, clip.Height))
            {
                using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(clip.Location, Point.Empty, clip.Size);
                Check(Near(shot.GetPixel(clip.Width / 2, clip.Height / 2), green), "the clip shows what was on screen");
            }
            ClipManager.ClearAll();

            Item(menu.Items, "Window (click one)").PerformClick();
            Task click = After(800, async () =>
            {
                SetCursorPos(820, 420); await Task.Delay(300);
                mouse_event(0x2, 0, 0, 0, IntPtr.Zero); mouse_event(0x4, 0, 0, 0, IntPtr.Zero);
            });
            app.StartCapture(null);
            await click; await Task.Delay(300);
            clip = ClipManager.All.LastOrDefault();
            Check(clip != null && clip.Size == new Size(240 + 2 * gap, 160 + 2 * gap) && clip.Location == new Point(700 - gap, 300 - gap),
                "Window: clicking the window captures exactly its 240×160 rectangle");
            ClipManager.ClearAll();

            Item(menu.Items, "Full screen").PerformClick();
            Item(menu.Items, "3 seconds").PerformClick();
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\PictureDis"))
                Check((int)k.GetValue("Mode") == 2 && (int)k.GetValue("Delay") == 3, "the menu's Mode and Delay choices are kept in the registry");
            app.StartCapture(null); await Task.Delay(1200);
            Check(Open<CountdownForm>() != null && Open<CountdownForm>().Visible, "the countdown shows during the delay");
            await Task.Delay(3000);
            clip = ClipManager.All.LastOrDefault();
            Rectangle vs = SystemInformation.VirtualScreen;
            Check(clip != null && clip.Size == new Size(vs.Width + 2 * gap, vs.Height + 2 * gap), "Full screen after the countdown floats the whole screen");
            ClipManager.ClearAll();

            Item(menu.Items, "No delay").PerformClick();
            Item(menu.Items, "Open the mark-up editor").PerformClick();
            app.StartCapture(null); await Task.Delay(1500);
            EditorForm ed = Open<EditorForm>();
            Check(ed != null && ed.ImageForTest.Size == vs.Size && ClipManager.All.Count == 0, "After capture → Open the mark-up editor opens it instead of a clip");
            if (ed != null) ed.CloseWithoutPromptForTest();
            Item(menu.Items, "Float it on top of everything").PerformClick();
            Item(menu.Items, "Region (drag a box)").PerformClick();

            Task esc = After(800, async () => { SetForegroundWindow(Open<SelectOverlay>().Handle); await Task.Delay(200); await Press(Keys.Escape); });
            app.StartCapture(null);
            await esc;
            Check(Open<SelectOverlay>() == null && ClipManager.All.Count == 0, "Esc cancels the overlay and nothing is captured");
            target.Close();
        }

        // ---- a clip's own menu ----
        static async Task ClipMenu()
        {
            Log("--- A clip's menu: copy, save, mark it up, Done – float it ---");
            ClipForm clip = ClipManager.Add(Solid(120, 80, Color.Orange), new Point(200, 200));
            await Task.Delay(400);
            Clipboard.SetText("nothing");
            Item(clip.ContextMenuStrip.Items, "Copy").PerformClick();
            Check(Clipboard.ContainsImage(), "Copy puts the picture on the clipboard");
            string png = Path.Combine(dir, "clip.png");
            Answer("Save As", "Save", png);
            Item(clip.ContextMenuStrip.Items, "Save as…").PerformClick();
            await Task.Delay(300);
            using (var saved = File.Exists(png) ? new Bitmap(png) : null)
                Check(saved != null && saved.Size == new Size(120, 80) && Near(saved.GetPixel(5, 5), Color.Orange), "Save as writes the picture as a PNG");
            Point at = clip.Location;
            Item(clip.ContextMenuStrip.Items, "Mark it up…").PerformClick();
            await Task.Delay(600);
            EditorForm ed = Open<EditorForm>();
            Check(ed != null && clip.IsDisposed && ed.ImageForTest.Size == new Size(120, 80), "Mark it up moves the clip into the editor");
            ed.Controls.OfType<ToolStrip>().SelectMany(ts => ts.Items.OfType<ToolStripItem>()).First(i => i.Text == "Done – float it").PerformClick();
            await Task.Delay(500);
            Check(ed.IsDisposed && ClipManager.All.Count == 1 && ClipManager.All[0].Location == at, "Done – float it brings it back where the clip was");
            ClipManager.ClearAll();
        }

        // ---- global shortcuts through the user32 stand-in ----
        static async Task Shortcuts()
        {
            Log("--- Shortcuts: Ctrl+Alt+S, show last hidden, changing it ---");
            await Press(Keys.ControlKey, Keys.Menu, Keys.S);
            await Task.Delay(500);
            SelectOverlay ov = Open<SelectOverlay>();
            Check(ov != null, "Ctrl+Alt+S starts a capture");
            if (ov != null) ov.DialogResult = DialogResult.Cancel;
            await Task.Delay(300);

            ClipForm clip = ClipManager.Add(Solid(60, 40, Color.Red), new Point(100, 100));
            await Task.Delay(300);
            clip.HideClip();
            await Press(Keys.ControlKey, Keys.Menu, Keys.H);
            Check(clip.Visible, "Ctrl+Alt+H shows the last hidden clip");

            using (var rival = new Form())
            {
                string err;
                HotkeyUtil.TryRegister(rival.Handle, 9, HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_ALT, 'R', out err);
                bool taken = app.SetRestoreHotkey(HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_ALT, 'R', false);
                Check(!taken && app.RestoreVk == 'H' && app.RestoreRegistered, "a combination another app holds is refused and Ctrl+Alt+H stays");
                Native.UnregisterHotKey(rival.Handle, 9);
            }
            Check(app.SetRestoreHotkey(HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_SHIFT, 'H', false), "Ctrl+Shift+H is taken");
            clip.HideClip();
            await Press(Keys.ControlKey, Keys.Menu, Keys.H);
            bool oldDead = !clip.Visible;
            await Press(Keys.ControlKey, Keys.ShiftKey, Keys.H);
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\PictureDis"))
                Check(oldDead && clip.Visible && (int)k.GetValue("RestoreHotkey") == ((6 << 16) | 'H'), "after the change only Ctrl+Shift+H works, and it is kept");
            Check(app.SetRestoreHotkey(0, 0, false) && !app.RestoreRegistered, "Off releases the shortcut");
            app.SetRestoreHotkey(HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_ALT, 'H', false);
            ClipManager.ClearAll();
        }

        // ---- the tray menu's other commands ----
        static async Task MenuJobs()
        {
            Log("--- Tray menu: clipboard, open file, login start, help, About ---");
            ContextMenuStrip menu = app.TrayMenuForTest;
            Clipboard.SetText("no picture");
            Func<bool> told = Answer("PictureDis", "OK");
            Item(menu.Items, "Capture clipboard").PerformClick();
            Check(told() && ClipManager.All.Count == 0, "Capture clipboard without a picture says so and floats nothing");

            string file = Path.Combine(dir, "open.png");
            using (Bitmap b = Solid(90, 70, Color.SteelBlue)) b.Save(file);
            Answer("Open", "Open", file);
            Item(menu.Items, "Open image file…").PerformClick();
            await Task.Delay(500);
            EditorForm ed = Open<EditorForm>();
            Check(ed != null && ed.ImageForTest.Size == new Size(90, 70), "Open image file… opens the picture in the editor");
            if (ed != null) ed.CloseWithoutPromptForTest();

            var login = (ToolStripMenuItem)Item(menu.Items, "Launch automatically at login");
            login.PerformClick();
            string cmd = App.StartupCommand;
            login.PerformClick();
            Check(cmd != null && cmd.EndsWith("\" /tray") && App.StartupCommand == null, "Launch automatically at login adds and removes the Run entry (" + cmd + ")");

            told = Answer("How to use PictureDis", "OK");
            Item(menu.Items, "How to use…").PerformClick();
            Check(told(), "How to use… shows its help");

            Item(menu.Items, "About PictureDis…").PerformClick();
            Item(menu.Items, "About PictureDis…").PerformClick();
            await Task.Delay(300);
            var about = Application.OpenForms.OfType<AboutForm>().ToList();
            Button copy = about.Count == 1 ? Find<Button>(about[0], b => b.Text == "Copy info") : null;
            if (copy != null) copy.PerformClick();
            Check(about.Count == 1 && copy.Text == "Copied ✓" && Clipboard.GetText().Contains("Version:   1.4.0"), "About opens once and Copy info copies the version details");
            foreach (var f in about) f.Close();
        }

        // ---- update checks against the stand-in server ----
        static async Task UpdateChecks()
        {
            Log("--- Updates: newer, same, unreachable, locked by policy ---");
            Func<string, string> run = f => { string o = Path.Combine(dir, "update.txt"); Updates.Test(o, f); return File.ReadAllText(o); };
            string newer = run(feed);
            Check(newer.Contains("newest=1.5.0") && newer.Contains("update=True") && newer.Contains("page=http://127.0.0.1:"), "a newer release is offered with its page");
            string same = Path.Combine(dir, "same.txt");
            File.WriteAllText(same, "version=1.4\npage=x.html\n");
            Check(run(new Uri(same).AbsoluteUri).Contains("update=False"), "the running version (1.4 = 1.4.0) is not offered");
            string down = run("http://127.0.0.1:9/update.txt");
            Check(down.Contains("error=") && down.Contains("update=False"), "an unreachable server is reported, not offered");
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\PictureDis"))
                k.SetValue("DisableUpdateCheck", 1, RegistryValueKind.DWord);
            try
            {
                string locked = run(feed);
                ContextMenuStrip menu = app.TrayMenuForTest;
                menu.Show(new Point(400, 200)); await Task.Delay(300);
                ToolStripItem item = Item(menu.Items, "Updates managed by IT");
                menu.Close();
                Check(locked.Contains("policy=disabled") && !locked.Contains("newest=") && item != null && !item.Enabled, "the policy stops checks and locks the menu item");
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\PictureDis", false); }
        }

        // ---- the installer's login start stays out for a user who opted out ----
        static async Task InstallerStart()
        {
            Log("--- /installer start ---");
            App.SkipLoginStartForMe = true;
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(App).Assembly.Location + "\" /installer") { UseShellExecute = false });
            bool quit = await Task.Run(() => p.WaitForExit(20000));
            App.SkipLoginStartForMe = false;
            Check(quit && p.ExitCode == 0, "/installer exits at once when this user opted out of the login start");
        }

        // ---- Exit: an editor's prompt can keep the app; then everything closes ----
        static async Task Exit()
        {
            Log("--- Exit ---");
            ClipManager.Add(Solid(50, 50, Color.Blue), new Point(50, 50));
            app.OpenEditor(Solid(100, 100, Color.White), false, null);
            await Task.Delay(500);
            EditorForm ed = Open<EditorForm>();
            await Drag(ed.CanvasHandleForTest, new PointF(10, 10), new PointF(60, 60));
            Answer("PictureDis", "Cancel");
            Item(app.TrayMenuForTest.Items, "Exit").PerformClick();
            await Task.Delay(500);
            Check(!ed.IsDisposed && ClipManager.All.Count == 1, "Cancel on the editor's prompt keeps the app, its editor and clips");
            ed.CloseWithoutPromptForTest();
            app.ExitApp();
            // The message loop ends here, so this is checked at once.
            Check(ClipManager.All.Count == 0 && Application.OpenForms.Count == 0, "Exit closes every clip and window");
        }
    }
}
