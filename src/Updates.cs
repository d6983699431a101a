using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PictureDis
{
    /// <summary>
    /// Update checks against a small feed of "key=value" lines: version (the newest release)
    /// and page (where to get it, absolute or relative to the feed).
    /// </summary>
    static class Updates
    {
        const string DefaultFeed = "https://screenshot-tool.example/update.txt";
        // HKCU value that points the checks at another feed.
        const string SettingsKey = @"Software\PictureDis";
        // HKLM value (DWORD 1) with which IT turns every check off.
        const string PolicyKey = @"SOFTWARE\Policies\PictureDis";

        static Timer timer;

        public static bool DisabledByPolicy
        {
            get
            {
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(PolicyKey))
                        return k != null && Convert.ToInt32(k.GetValue("DisableUpdateCheck", 0)) != 0;
                }
                catch { return false; }
            }
        }

        static string FeedUrl
        {
            get
            {
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(SettingsKey))
                        return (k == null ? null : k.GetValue("UpdateFeed") as string) ?? DefaultFeed;
                }
                catch { return DefaultFeed; }
            }
        }

        static Version Current { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        sealed class Release { public Version Version; public string Page; }

        static Release Fetch(string feed)
        {
            var req = WebRequest.Create(feed);
            req.Timeout = 15000;
            var rel = new Release();
            using (WebResponse resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream()))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    if (key == "version") rel.Version = new Version(value);
                    else if (key == "page") rel.Page = new Uri(new Uri(feed), value).ToString();
                }
            }
            if (rel.Version == null) throw new InvalidDataException("The update feed names no version.");
            return rel;
        }

        // Missing parts count as 0, so a feed's "1.4.0" equals the running 1.4.0.0.
        static bool IsNewer(Version v)
        {
            Func<Version, Version> full = x => new Version(x.Major, x.Minor, Math.Max(0, x.Build), Math.Max(0, x.Revision));
            return full(v) > full(Current);
        }

        /// <summary>
        /// One check. By hand (interactive) every outcome gets a message box; otherwise only a newer
        /// version is told, by a balloon whose click opens its page.
        /// </summary>
        public static async void Check(Control owner, bool interactive)
        {
            if (DisabledByPolicy) return;
            string feed = FeedUrl;
            Release rel;
            try { rel = await Task.Run(() => Fetch(feed)); }
            catch (Exception ex)
            {
                if (interactive)
                    MessageBox.Show(owner, "Couldn't check for updates:\n\n" + ex.Message, "PictureDis",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string have = Current.ToString(3);
            if (!IsNewer(rel.Version))
            {
                if (interactive)
                    MessageBox.Show(owner, "You have the latest version of PictureDis (" + have + ").", "PictureDis",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string text = "PictureDis " + rel.Version + " is available. You have " + have + ".";
            if (!interactive)
            {
                if (App.Current != null)
                    App.Current.ShowBalloon("PictureDis update available", text + " Click here to get it.", () => AboutForm.OpenUrl(rel.Page));
            }
            else if (MessageBox.Show(owner, text + "\n\nOpen the download page?", "PictureDis – update available",
                         MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                AboutForm.OpenUrl(rel.Page);
        }

        /// <summary>A quiet check a minute after start, then about once a day.</summary>
        public static void StartAuto(Control owner)
        {
            if (DisabledByPolicy) return;
            timer = new Timer { Interval = 60 * 1000 };
            timer.Tick += delegate { timer.Interval = 24 * 60 * 60 * 1000; Check(owner, false); };
            timer.Start();
        }

        public static void StopAuto()
        {
            if (timer == null) return;
            timer.Dispose();
            timer = null;
        }

        /// <summary>One check against feed (else the configured one), written as key=value lines.</summary>
        public static void Test(string outFile, string feed)
        {
            var sb = new StringBuilder();
            sb.AppendLine("current=" + Current.ToString(3));
            bool locked = DisabledByPolicy;
            sb.AppendLine("policy=" + (locked ? "disabled" : "allowed"));
            if (locked) sb.AppendLine("update=False");
            else
            {
                try
                {
                    Release rel = Fetch(feed ?? FeedUrl);
                    sb.AppendLine("newest=" + rel.Version);
                    sb.AppendLine("page=" + rel.Page);
                    sb.AppendLine("update=" + IsNewer(rel.Version));
                }
                catch (Exception ex)
                {
                    sb.AppendLine("error=" + ex.Message);
                    sb.AppendLine("update=False");
                }
            }
            File.WriteAllText(outFile, sb.ToString());
        }
    }
}
