/*
 * Runs the tray-resident capture app. The constructor loads registry settings, registers two
 * global hotkeys on a hidden message window, builds the tray icon and menu, and waits on a named
 * event so that a second launch triggers a capture in this instance. A capture goes through
 * StartCapture: an optional countdown, a frozen grab of the whole virtual screen, then a selection
 * overlay. The result goes either to the clipboard plus a floating clip or into a mark-up editor.
 * Menu choices change public fields and call SaveSettings, and the menu's opening handlers read
 * those fields back to refresh labels and checks. ExitApp tears everything down but stops early if
 * an editor stays open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Forms;

namespace PictureDis {
    /// <summary>
    /// Acts as the ApplicationContext for Application.Run, so the process lives as long as this
    /// context and ends through ExitThread in ExitApp.
    /// </summary>
    internal class App : ApplicationContext {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterApplicationRestart(string commandLine, int flags);

        public const int CaptureHotkeyId = 1;
        /// <summary>
        /// Two ids are handed to HotkeyUtil.Swap together with restoreId by ref, so the live
        /// restore id may be either one; OnHotkey and ExitApp therefore handle both.
        /// </summary>
        public const int RestoreIdA = 2;
        public const int RestoreIdB = 3;
        /// <summary>
        /// Set by the constructor so other classes can reach the running instance.
        /// </summary>
        public static App Current;

        private readonly HotkeyWindow msgWindow;
        private readonly NotifyIcon tray;
        private readonly List<EditorForm> editors = new List<EditorForm>();
        /// <summary>
        /// Countdown choices in seconds, offered in the Delay submenu; 0 is labelled "No delay".
        /// </summary>
        private static readonly int[] Delays = { 0, 3, 5, 10 };
        // The one register/unregister path for the restore hotkey. Returns
        // whether the new shortcut is live, with a reason in issue when not.
        public bool SetRestoreHotkey(uint mods, uint vk, bool interactive) {
            string issue;
            // Swap receives the old registration state and keys plus the new pair, and may change
            // restoreId; the fields below are only updated when it succeeds.
            if (HotkeyUtil.Swap(msgWindow.Handle,
                ref restoreId, RestoreIdA, RestoreIdB, RestoreRegistered,
                RestoreMods, RestoreVk, mods, vk, out issue)) {
                RestoreMods = mods; RestoreVk = vk;
                // A virtual key of 0 means the shortcut is off, so it is recorded as not
                // registered even though Swap succeeded.
                RestoreRegistered = vk != 0;
                SaveSettings();
                if (interactive)
                    tray.ShowBalloonTip(3000, "PictureDis", vk == 0
                        ? "Show-last-hidden shortcut is off."
                        : "Press " + HotkeyUtil.Text(mods, vk) + " in any app to bring back the last hidden clip.",
                        ToolTipIcon.Info);
                return true;
            }
            // On failure the fields keep the old shortcut, which is why the message names
            // RestoreMods and RestoreVk as the one still in use.
            if (interactive)
                MessageBox.Show(issue + "\n\nPictureDis will keep using " +
                    HotkeyUtil.Text(RestoreMods, RestoreVk) + ".\n" +
                    "Pick a different one: right-click the PictureDis icon → "
                    + "Show-last-hidden shortcut.", "PictureDis – shortcut not available",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        public CaptureMode Mode = CaptureMode.Region;
        public int DelaySeconds = 0;
        public bool OpenEditorAfterCapture = false;
        /// <summary>
        /// HotkeyOk is decided once in the constructor and only controls whether "Capture now"
        /// shows Ctrl+Alt+S; RestoreRegistered drives the "(in use by another app)" label.
        /// </summary>
        public bool HotkeyOk = false, RestoreRegistered = false;
        // registry-persisted; defaults Ctrl+Alt+H.
        public uint RestoreMods = HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_ALT;
        public uint RestoreVk = (uint)'H';
        /// <summary>
        /// The constructor registers the saved restore shortcut under this id; later changes go
        /// through SetRestoreHotkey.
        /// </summary>
        private int restoreId = App.RestoreIdA;
        /// <summary>
        /// Set while a capture is in progress so repeated clicks, hotkeys or second launches do not
        /// start overlapping captures.
        /// </summary>
        private volatile bool busy;

        /// <summary>
        /// quiet only suppresses the welcome balloon; a warning about an unavailable restore
        /// shortcut is still shown.
        /// </summary>
        public App(bool quiet) {
            Current = this;
            Ui.Init();
            // Settings must be loaded before the hotkeys are registered so the saved restore
            // shortcut is the one tried.
            LoadSettings();
            if (StartupFromInstaller && StartupEnabled)
                SetStartup(false);          // the installer's entry already starts us; drop our own duplicate
            try { RegisterApplicationRestart("/tray", 1 | 2 | 8); } catch { }   // restart with /tray, but not after a crash, a hang or a reboot
            // These are static events, so ExitApp unsubscribes them to release this instance.
            Microsoft.Win32.SystemEvents.SessionEnding += OnSessionEnding;
            Microsoft.Win32.SystemEvents.SessionEnded += OnSessionEnded;

            msgWindow = new HotkeyWindow();
            // Reading Handle creates the window's handle, which RegisterHotKey needs before
            // anything can be registered against it.
            IntPtr h = msgWindow.Handle;
            string issue;
            // The capture shortcut is fixed to Ctrl+Alt+S; its failure text is discarded, and
            // failure only hides the shortcut hint in the menu.
            HotkeyOk = HotkeyUtil.TryRegister(h, CaptureHotkeyId,
                HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_ALT, (uint)'S', out issue);
            string issue2 = null;
            // When the saved key is 0 (off), no registration is attempted and issue2 stays null,
            // so no warning appears.
            RestoreRegistered = RestoreVk != 0 &&
                HotkeyUtil.TryRegister(h, restoreId, RestoreMods, RestoreVk, out issue2);

            tray = new NotifyIcon();
            tray.Icon = Ui.SmallIcon;
            tray.Text = "PictureDis - click to capture";
            tray.ContextMenuStrip = BuildMenu();
            // Only left clicks capture; a right click opens the context menu instead.
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) StartCapture(null); };
            tray.Visible = true;
            // The pending action is cleared before it runs so a balloon fires its action at most
            // once; clearing it on close keeps a later balloon from running a stale action.
            tray.BalloonTipClicked += (s, e) => { var a = balloonClick; balloonClick = null; if (a != null) a(); };
            tray.BalloonTipClosed += (s, e) => { balloonClick = null; };

            Updates.StartAuto(msgWindow);

            // second launch -> capture from the running instance
            var capEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "PictureDis.Capture.v1");
            // The background thread blocks on the auto-reset event and wakes once per signal from
            // another launch, then marshals StartCapture to the UI thread with BeginInvoke. Once
            // BeginInvoke throws, as it does after the window is destroyed, the loop ends.
            new System.Threading.Thread(() => {
                while (true) {
                    capEvent.WaitOne();
                    try { msgWindow.BeginInvoke(new Action(() => StartCapture(null))); } catch { break; }
                }
            }) { IsBackground = true }.Start();

            // A failed restore registration takes the balloon slot in place of the welcome
            // message.
            if (issue2 != null)
                tray.ShowBalloonTip(8000, "PictureDis – shortcut not available", issue2 + " Right-click the PictureDis icon → Show-last-hidden shortcut to pick another.", ToolTipIcon.Warning);
            else if (!quiet)
                tray.ShowBalloonTip(5000, "PictureDis is ready",
                    "Click the PictureDis icon by the clock to grab part of the screen. Right-click it for options.", ToolTipIcon.Info);
        }

        private ContextMenuStrip BuildMenu() {
            var menu = new ContextMenuStrip();
            var capture = new ToolStripMenuItem("Capture now", Icons.Logo(Ui.S(16)),
                (s, e) => StartCapture(null));
            // Bold marks the default action that a left click on the icon also performs.
            capture.Font = new Font(capture.Font, FontStyle.Bold);
            capture.ShortcutKeyDisplayString = HotkeyOk ? "Ctrl+Alt+S" : null;
            menu.Items.Add(capture);

            var fromClip = new ToolStripMenuItem("Capture clipboard", null,
                (s, e) => CaptureClipboard());
            fromClip.ToolTipText = "Float the picture that's on the clipboard";
            menu.Items.Add(fromClip);
            menu.Items.Add(new ToolStripSeparator());
            // Separators placed around the clip entries that ClipManager adds to the menu.
            ClipManager.AttachWindowsMenu(menu);
            menu.Items.Add(new ToolStripSeparator());

            var mode = new ToolStripMenuItem("Mode");
            // Each radio-style entry pairs a test used to draw its check with a setter that also
            // saves settings through AddChoice.
            AddChoice(mode, "Region (drag a box)", () => Mode == CaptureMode.Region, () => Mode = CaptureMode.Region);
            AddChoice(mode, "Window (click one)", () => Mode == CaptureMode.Window, () => Mode = CaptureMode.Window);
            AddChoice(mode, "Full screen", () => Mode == CaptureMode.FullScreen, () => Mode = CaptureMode.FullScreen);
            menu.Items.Add(mode);

            var delay = new ToolStripMenuItem("Delay (countdown)");
            foreach (int d in Delays) {
                // dd is a per-iteration copy, so each entry's test and setter use their own delay
                // value.
                int dd = d;
                AddChoice(delay, d == 0 ? "No delay" : d + " seconds", () => DelaySeconds == dd, () => DelaySeconds = dd);
            }
            menu.Items.Add(delay);

            var after = new ToolStripMenuItem("After capture");
            AddChoice(after, "Float it on top of everything", () => !OpenEditorAfterCapture, () => OpenEditorAfterCapture = false);
            AddChoice(after, "Open the mark-up editor", () => OpenEditorAfterCapture, () => OpenEditorAfterCapture = true);
            menu.Items.Add(after);
            var restoreKey = new ToolStripMenuItem("Show-last-hidden shortcut");
            restoreKey.ToolTipText = "A keyboard shortcut that brings back the most recently hidden clip, from any app";
            // Three preset restore shortcuts, each pair stored as modifiers then virtual key.
            foreach (uint[] mv in new[] { new[] { HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_ALT, (uint)'H' },
                                          new[] { HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_ALT, (uint)'R' },
                                          new[] { HotkeyUtil.MOD_CONTROL | HotkeyUtil.MOD_SHIFT, (uint)'H' } }) {
                var pm = mv[0]; var pv = mv[1];
                var mi = new ToolStripMenuItem(HotkeyUtil.Text(pm, pv), null, (s, e) => SetRestoreHotkey(pm, pv, true));
                restoreKey.DropDownItems.Add(mi);
                // Each preset adds its own DropDownOpening handler so its check follows whichever
                // shortcut is currently saved.
                restoreKey.DropDownOpening += (s, e) => mi.Checked = (RestoreMods == pm && RestoreVk == pv);
            }
            // Passing key 0 turns the restore shortcut off through the same path that registers
            // new ones.
            var offItem = new ToolStripMenuItem("Off", null, (s, e) => SetRestoreHotkey(0, 0, true));
            restoreKey.DropDownItems.Add(offItem);
            restoreKey.DropDownItems.Add(new ToolStripSeparator());
            restoreKey.DropDownItems.Add("Choose another…", null, (s, e) => {
                uint m2, v2;
                // The picker starts from the current shortcut and only applies a result when Pick
                // returns true.
                if (HotkeyPicker.Pick(RestoreMods, RestoreVk, out m2, out v2))
                    SetRestoreHotkey(m2, v2, true);
            });
            restoreKey.DropDownOpening += (s, e) => offItem.Checked = (RestoreVk == 0);
            menu.Items.Add(restoreKey);
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add("Open image file…", null, (s, e) => OpenFile());
            menu.Items.Add("Mark up clipboard picture…", null, (s, e) => PasteFromClipboard());

            menu.Items.Add(new ToolStripSeparator());
            var startup = new ToolStripMenuItem("Launch automatically at login", null, (s, e) => RunAtStartup = !RunAtStartup);
            startup.ToolTipText = "Start PictureDis quietly in the tray every time you sign in to Windows";
            menu.Items.Add(startup);
            menu.Items.Add("How to use…", null, (s, e) => ShowHelp());
            var updates = new ToolStripMenuItem("Check for updates…", null, (s, e) => Updates.Check(msgWindow, true));
            menu.Items.Add(updates);
            // The update policy is read on every open, so the item can change between "Check for
            // updates…" and a disabled "Updates managed by IT".
            menu.Opening += (s, e) => { bool locked = Updates.DisabledByPolicy; updates.Text = locked ? "Updates managed by IT" : "Check for updates…"; updates.Enabled = !locked; };
            menu.Items.Add("About PictureDis…", null, (s, e) => AboutForm.ShowSingle());
            menu.Items.Add("Exit", null, (s, e) => ExitApp());

            // Labels are rebuilt on every open because the fields can change from menu clicks,
            // settings loading or SetRestoreHotkey.
            menu.Opening += (s, e) => {
                startup.Checked = RunAtStartup;
                mode.Text = "Mode: " + (Mode == CaptureMode.Region ? "Region" : (Mode == CaptureMode.Window ? "Window" : "Full screen"));
                delay.Text = "Delay: " + (DelaySeconds == 0 ? "none" : DelaySeconds + " sec");
                // The in-use note appears only for a nonzero key that failed to register; an off
                // shortcut shows its text without the note.
                restoreKey.Text = "Show-last-hidden shortcut: " + (RestoreRegistered || RestoreVk == 0
                    ? HotkeyUtil.Text(RestoreMods, RestoreVk)
                    : HotkeyUtil.Text(RestoreMods, RestoreVk) + " (in use by another app)");
            };
            return menu;
        }

        /// <summary>
        /// Exposes the tray menu so tests can inspect its items.
        /// </summary>
        internal ContextMenuStrip TrayMenuForTest { get { return tray.ContextMenuStrip; } }

        /// <summary>
        /// Receives the id of a pressed hotkey; either restore id shows the last hidden clip, and
        /// any other id is ignored.
        /// </summary>
        public void OnHotkey(int id) {
            if (id == CaptureHotkeyId) { StartCapture(null); return; }
            if (id == RestoreIdA || id == RestoreIdB) ClipManager.ShowLastHidden();
        }

        /// <summary>
        /// The setter runs and then SaveSettings, so every choice is persisted at once; checks
        /// refresh only when the parent drop-down opens.
        /// </summary>
        private void AddChoice(ToolStripMenuItem parent, string text, Func<bool> isOn, Action choose) {
            var mi = new ToolStripMenuItem(text);
            mi.Click += (s, e) => { choose(); SaveSettings(); };
            parent.DropDownItems.Add(mi);
            parent.DropDownOpening += (s, e) => mi.Checked = isOn();
        }

        private void ShowHelp() {
            MessageBox.Show(
@"Capture
  • Click the PictureDis icon by the clock (or press Ctrl+Alt+S).
  • Drag a box. Esc or right-click cancels.
  • Want a menu in the shot? Right-click the icon → Delay.

Floating clips
  • The capture floats on top of everything, right where you grabbed it.
  • Drag it anywhere to compare. Click it once to hide it.
  • Bring hidden clips back: right-click the icon → Windows.
  • Right-click it to mark it up (arrows, labels…), copy, or save.
  • It's already copied — just Ctrl+V into email, Teams, etc.

Mark-up editor keys
  V select  P pen  H highlight  A arrow  L line  R box
  E circle  T label  N numbers  B pixelate  X redact (solid black)
  Ctrl+Z undo  Ctrl+C copy  Ctrl+S save  Delete removes selected
  Ctrl+R rotate right  Ctrl+Shift+R rotate left
  Rotate button = free rotate (any angle, live preview)",
                "How to use PictureDis", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// async void, so every exception is caught here rather than reaching a caller. requester
        /// is a form to hide while the screen is grabbed and show again afterwards.
        /// </summary>
        public async void StartCapture(Form requester) {
            // Runs on the UI thread, so this check and set cannot interleave with another call; a
            // call during a countdown or overlay simply returns.
            if (busy) return;
            busy = true;
            // Only a form that was visible is hidden and later shown again.
            bool hadRequester = requester != null && requester.Visible;

            try {
                // The pause lets the hidden form disappear from the screen before the grab.
                if (hadRequester) { requester.Hide(); await Task.Delay(300); }

                if (DelaySeconds > 0) {
                    using (var cd = new CountdownForm()) {
                        cd.Show();
                        // With DelaySeconds 5 the form shows 5, 4, 3, 2, 1, each for one second.
                        for (int t = DelaySeconds; t > 0; t--) { cd.SetValue(t); await Task.Delay(1000); }
                        cd.Hide();
                    }
                    await Task.Delay(150); // let the countdown vanish
                }

                Rectangle vscreen = SystemInformation.VirtualScreen;
                // The whole desktop is frozen first, so the overlay shows a still picture and the
                // crop matches what the user saw.
                Bitmap frozen = ScreenGrab.Grab(vscreen);
                Rectangle picked = Rectangle.Empty;

                if (Mode == CaptureMode.FullScreen) {
                    // picked is relative to the frozen bitmap, whose origin is 0,0, not to
                    // vscreen's position.
                    picked = new Rectangle(0, 0, vscreen.Width, vscreen.Height);
                } else {
                    List<Rectangle> windows = (Mode == CaptureMode.Window)
                        ? Native.GetWindowRects() : new List<Rectangle>();
                    // Window mode passes the on-screen window rectangles for click selection;
                    // region mode passes an empty list.
                    using (var ov = new SelectOverlay(frozen, vscreen, (Mode == CaptureMode.Window), windows)) {
                        // A cancelled overlay leaves picked empty, so nothing is produced below.
                        if (ov.ShowDialog() == DialogResult.OK) picked = ov.Result;
                    }
                }

                Bitmap result = null;
                if (picked.Width > 0 && picked.Height > 0) result = ScreenGrab.Crop(frozen, picked);
                // The frozen grab is disposed whether or not a region was picked.
                frozen.Dispose();

                if (hadRequester && !requester.IsDisposed) requester.Show();

                if (result != null) {
                    // Converts bitmap coordinates back to screen coordinates: with a monitor to
                    // the left, vscreen.X is -1920, so picked.X 100 gives screen X -1820.
                    Point pos = new Point(picked.X + vscreen.X, picked.Y + vscreen.Y);
                    // The editor path passes copyToClipboard true, so both paths put the capture
                    // on the clipboard.
                    if (OpenEditorAfterCapture) OpenEditor(result, true, pos);
                    else {
                        ClipboardUtil.SetImage(result);
                        ShowClip(result, pos);
                    }
                }
            } catch (Exception ex) {
                // Shows the hidden form again on failure so it is not left invisible.
                if (hadRequester && !requester.IsDisposed) requester.Show();
                MessageBox.Show("Sorry, the capture didn't work:\n\n" + ex.Message, "PictureDis",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                // Cleared in finally so a failed capture does not block all later ones.
                busy = false;
            }
        }

        public void ShowClip(Bitmap img, Point screenPos) { ClipManager.Add(img, screenPos); }
        public void CloseAllClips() { ClipManager.ClearAll(); }

        // Drop the clipboard's picture on the screen as a floating clip.
        public void CaptureClipboard() {
            // The clipboard image is copied into a new Bitmap so the clipboard's Image can be
            // disposed right away; any clipboard error is treated as no picture.
            Bitmap img = null;
            try {
                if (Clipboard.ContainsImage())
                    using (Image im = Clipboard.GetImage()) img = new Bitmap(im);
            } catch { }
            if (img == null) { MessageBox.Show("There's no picture on the clipboard right now.", "PictureDis"); return; }
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Centres the clip in the working area of the monitor under the cursor: a 1920x1040
            // area at 0,0 with an 800x600 image gives (560, 220). Math.Max pins an oversized image
            // to the top-left corner.
            Point pos = new Point(wa.Left + Math.Max(0, (wa.Width - img.Width) / 2),
                                  wa.Top + Math.Max(0, (wa.Height - img.Height) / 2));
            ShowClip(img, pos);
        }

        public void OpenEditor(Bitmap img, bool copyToClipboard, Point? clipPos) {
            // copied is true only when a copy was requested and SetImage reports success, and the
            // editor is told which.
            bool copied = copyToClipboard && ClipboardUtil.SetImage(img);
            var ed = new EditorForm(img, copied, clipPos);
            // Open editors are tracked so ExitApp and CanQuitForInstaller can see them; each
            // removes itself from the list when closed.
            editors.Add(ed);
            ed.FormClosed += (s, e) => editors.Remove(ed);
            ed.Show();
            ed.Activate();
        }

        public void OpenFile() {
            using (var d = new OpenFileDialog()) {
                d.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*";
                if (d.ShowDialog() != DialogResult.OK) return;
                try {
                    Bitmap bmp;
                    // Image.FromStream needs its stream for the image's lifetime, so the picture
                    // is copied into a new Bitmap before the file is closed.
                    using (FileStream fs = File.OpenRead(d.FileName))
                    using (Image loaded = Image.FromStream(fs))
                        bmp = new Bitmap(loaded);
                    OpenEditor(bmp, false, null);
                } catch (Exception ex) {
                    MessageBox.Show("Couldn't open that image:\n\n" + ex.Message, "PictureDis");
                }
            }
        }

        /// <summary>
        /// Opens the clipboard picture in the editor without re-copying it; clipboard errors fall
        /// through to the same message as an empty clipboard.
        /// </summary>
        public void PasteFromClipboard() {
            try {
                if (Clipboard.ContainsImage()) {
                    using (Image img = Clipboard.GetImage())
                        OpenEditor(new Bitmap(img), false, null);
                    return;
                }
            } catch { }
            MessageBox.Show("There's no picture on the clipboard right now.", "PictureDis");
        }

        // Shown as a balloon, optionally clickable.
        public void ShowBalloon(string title, string text, Action onClick) {
            // The stored action is taken by the BalloonTipClicked handler set up in the
            // constructor.
            balloonClick = onClick;
            tray.ShowBalloonTip(10000, title, text, ToolTipIcon.Info);
        }
        private Action balloonClick;

        public bool CanQuitForInstaller {
            // True only when no editors are open and ClipManager holds no clips.
            get { return editors.Count == 0 && ClipManager.All.Count == 0; }
        }

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);
        private const int SM_SHUTTINGDOWN = 0x2000;
        /// <summary>
        /// The SM_SHUTTINGDOWN metric is nonzero while Windows is shutting down.
        /// </summary>
        private static bool WindowsIsShuttingDown {
            get { return GetSystemMetrics(SM_SHUTTINGDOWN) != 0; }
        }
        private void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e) {
            // During a sign-out that is not a shutdown, an open editor or clip cancels the session
            // end; during a shutdown it is never cancelled.
            if (!WindowsIsShuttingDown && !CanQuitForInstaller) e.Cancel = true;
        }
        private void OnSessionEnded(object sender, Microsoft.Win32.SessionEndedEventArgs e) {
            // On sign-out the app exits fully. Environment.Exit ends the process even if ExitApp
            // returned early or threw.
            if (WindowsIsShuttingDown) return;  // the PC is going down; nothing more to release
            try { ExitApp(); } catch { }
            Environment.Exit(0);
        }

        public void ExitApp() {
            // Iterates a copy because each editor's FormClosed handler removes it from editors
            // during the loop.
            foreach (EditorForm ed in editors.ToList()) {
                ed.Close();
                // An editor left undisposed after Close stops the whole exit, leaving clips,
                // hotkeys and the tray icon in place.
                if (!ed.IsDisposed) return; // user cancelled unsaved changes
            }
            CloseAllClips();
            Updates.StopAuto();
            Microsoft.Win32.SystemEvents.SessionEnding -= OnSessionEnding;
            Microsoft.Win32.SystemEvents.SessionEnded -= OnSessionEnded;
            // All three ids are unregistered, whichever restore id is live.
            Native.UnregisterHotKey(msgWindow.Handle, CaptureHotkeyId);
            Native.UnregisterHotKey(msgWindow.Handle, RestoreIdA);
            Native.UnregisterHotKey(msgWindow.Handle, RestoreIdB);
            // The icon is hidden before disposal so it leaves the notification area.
            tray.Visible = false;
            tray.Dispose();
            msgWindow.Close();
            ExitThread(); // reliably ends Application.Run
        }

        // ---------- settings ----------
        private const string SettingsKey = @"Software\PictureDis";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// A missing key keeps the field defaults, and any read error is ignored.
        /// </summary>
        private void LoadSettings() {
            try {
                using (var k = Registry.CurrentUser.OpenSubKey(SettingsKey)) {
                    if (k == null) return;
                    int m = Convert.ToInt32(k.GetValue("Mode", 0));
                    // Only values 0 to 2 are accepted as a capture mode; anything else keeps the
                    // default.
                    if (m >= 0 && m <= 2) Mode = (CaptureMode)m;
                    DelaySeconds = Convert.ToInt32(k.GetValue("Delay", 0));
                    OpenEditorAfterCapture = Convert.ToInt32(k.GetValue("OpenEditor", 0)) != 0;
                    object hk = k.GetValue("RestoreHotkey");
                    // The shortcut is packed as modifiers in the high 16 bits and virtual key in
                    // the low 16, so 'H' (0x48) with modifiers m is stored as (m << 16) | 0x48. A
                    // stored 0 reads back as off.
                    if (hk != null) { uint fv = (uint)Convert.ToInt32(hk); RestoreMods = fv >> 16; RestoreVk = fv & 0xFFFF; }
                }
            } catch { }
        }
        /// <summary>
        /// Writes all four values together each time; errors such as a denied registry write are
        /// ignored.
        /// </summary>
        public void SaveSettings() {
            try {
                using (var k = Registry.CurrentUser.CreateSubKey(SettingsKey)) {
                    k.SetValue("Mode", (int)Mode, RegistryValueKind.DWord);
                    k.SetValue("Delay", DelaySeconds, RegistryValueKind.DWord);
                    k.SetValue("OpenEditor", OpenEditorAfterCapture ? 1 : 0, RegistryValueKind.DWord);
                    // Uses the same packing that LoadSettings unpacks, cast to int for DWord
                    // storage.
                    k.SetValue("RestoreHotkey", (int)((RestoreMods << 16) | RestoreVk), RegistryValueKind.DWord);
                }
            } catch { }
        }

        // ---------- start with Windows ----------
        public bool RunAtStartup {
            // Without an installer entry, the state is simply whether the per-user Run value
            // exists.
            get {
                // While the installer owns startup, the user can only opt out for themselves.
                if (StartupFromInstaller) return !SkipLoginStartForMe;
                return StartupEnabled;
            }
            set {
                // With an installer entry, toggling only records this user's opt-out and removes
                // any per-user Run value, so the app is not started twice.
                if (StartupFromInstaller) {
                    SkipLoginStartForMe = !value;
                    SetStartup(false);
                } else {
                    SetStartup(value);
                }
            }
        }

        // This user's opt-out from the installer's login start.
        public static bool SkipLoginStartForMe {
            get {
                try {
                    using (var k = Registry.CurrentUser.OpenSubKey(SettingsKey)) {
                        // A missing key, missing value or read error all mean no opt-out.
                        return k != null && Convert.ToInt32(k.GetValue("SkipLoginStart", 0)) == 1;
                    }
                } catch { return false; }
            }
            set {
                try {
                    using (var k = Registry.CurrentUser.CreateSubKey(SettingsKey)) {
                        // Clearing the opt-out deletes the value instead of writing 0, and a
                        // missing value is not an error.
                        if (value) k.SetValue("SkipLoginStart", 1, RegistryValueKind.DWord);
                        else k.DeleteValue("SkipLoginStart", false);
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Returns the per-user Run command string, or null when it is absent, not a string or
        /// unreadable.
        /// </summary>
        public static string StartupCommand {
            get {
                try {
                    using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                        return k == null ? null : k.GetValue("PictureDis") as string;
                } catch { return null; }
            }
        }
        public static bool StartupEnabled { get { return StartupCommand != null; } }

        // True when the installer registered the login start (machine-wide, or its marker for this user).
        public static bool StartupFromInstaller {
            get {
                try {
                    // Opens the 64-bit registry view so a 32-bit process reads the same
                    // machine-wide Run key as a 64-bit install. Either value there counts.
                    using (var h = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var k = h.OpenSubKey(RunKey))
                        if (k != null && (k.GetValue("PictureDis.Installed") != null
                                          || k.GetValue("PictureDis") != null))
                            return true;
                    // In the per-user Run key only the installer's marker counts, because the
                    // plain "PictureDis" value there is the one SetStartup writes.
                    using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                        return k != null && k.GetValue("PictureDis.Installed") != null;
                } catch { return false; }
            }
        }

        /// <summary>
        /// Writes the quoted executable path plus /tray so paths with spaces work and login starts
        /// go straight to the tray; turning off deletes the value only when it exists.
        /// </summary>
        public static void SetStartup(bool on) {
            try {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                    if (on) k.SetValue("PictureDis", "\"" + Application.ExecutablePath + "\" /tray");
                    else if (k.GetValue("PictureDis") != null) k.DeleteValue("PictureDis", false);
                }
            } catch { }
        }
    }
}
