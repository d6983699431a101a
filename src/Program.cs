/*
 * Entry point that picks a mode from the command-line arguments. Each flag such as --write-icon,
 * the test modes or --about-shot runs one routine with the given path and exits. With no such
 * flag, a named mutex allows only one running instance. A second launch wakes the first one
 * through a named event, unless it was started with /tray. The first instance runs the App loop
 * until it closes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PictureDis {
    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            // Anfrage: Icon-Datei schreiben
            if (args.Length >= 2 && args[0] == "--write-icon") {
                IconWriter.Write(args[1]);
                return;
            }
            // Visual styles must be set before any form or control is created, so the test and
            // screenshot modes below render like a normal run, while --write-icon above exits
            // before this.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length >= 2 && args[0] == "--selftest") {
                SelfTest.Run(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--redact-test") {
                SelfTest.Redact(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--clips-test") {
                ClipsTest.Run(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--v14-test") {
                Tests14.Run(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--rotate-test") {
                // Anfrage: optionaler zweiter Pfad wird zusätzlich übergeben
                TestsRotate.Run(args[1], args.Length >= 3 ? args[2] : null);
                return;
            }
            if (args.Length >= 2 && args[0] == "--about-shot") {
                AboutForm.Shot(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--update-test") {
                Updates.Test(args[1], args.Length >= 3 ? args[2] : null);
                return;
            }
            // Anfrage: Kontextmenü testgerecht ausgeben.
            if (args.Length >= 3 && args[0] == "--menu-dump") {
                Tests14.MenuDump(args[1], args[2]);
                return;
            }
            // Anfrage (v1.2.4): Autostart-Roundtrip ohne UI testen (vorher & nachher zurückschreiben).
            if (args.Length >= 2 && args[0] == "--startup-test") {
                // The original setting is read first and written back afterwards, so the test
                // leaves autostart as it found it. The file gets lines such as "before=False",
                // "when-on=<command>" and "after=False".
                bool before = App.StartupEnabled;
                App.SetStartup(true);
                string cmd = App.StartupCommand;
                App.SetStartup(before);
                System.IO.File.WriteAllText(args[1],
                    "before=" + before + "\nwhen-on=" + cmd + "\nafter=" + App.StartupEnabled);
                return;
            }
            // Vom Installer gestartet: nicht starten, wenn der Login-Start für diesen Benutzer übersprungen werden soll.
            if (args.Any(a => a.Equals("/installer", StringComparison.OrdinalIgnoreCase))
                && App.SkipLoginStartForMe) return;
            bool created;
            // The mutex is taken at creation, and created is false when another process already
            // holds the name. The using block keeps it owned until Application.Run returns.
            using (var mutex = new Mutex(true, "PictureDis.SingleInstance.v1", out created)) {
                bool inTrayMode = args.Any(a => a.Equals("/tray", StringComparison.OrdinalIgnoreCase));
                if (!created) {
                    // Läuft bereits eine Kopie, wird sie über das Ereignis geweckt;
                    // beim expliziten /tray-Start wird still beendet.
                    if (!inTrayMode) {
                        try {
                            // OpenExisting throws if the event does not exist yet, and the empty
                            // catch then lets this second launch end quietly.
                            using (var ev = System.Threading.EventWaitHandle.OpenExisting("PictureDis.Capture.v1"))
                                ev.Set();
                        } catch { }
                    }
                    return;
                }
                Application.Run(new App(inTrayMode));
            }
        }
    }
}
