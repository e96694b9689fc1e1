/*
 * Runs a tray application that watches a configured folder, decides for each storage target when a
 * backup is due, and runs restic for it on a background thread. The constructor loads the saved
 * state and settings and forces the setup dialog when settings or a password are missing. It then
 * starts the folder watcher, a listener for a named event, a 30-second check timer and an update
 * timer. Check picks the due targets, StartBackup hands them to DoBackup on a worker thread, and
 * Finish comes back on the UI thread to record the results, save them and refresh the icon and
 * menu. Watcher threads write lastChange under lock(this), and the worker shares lastCheck under
 * its own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
namespace TresorBackup
{
    class App : ApplicationContext
    {
        /// <summary>
        /// Public so other code can signal the same event name; in test runs Werkzeug.Test appends
        /// a suffix, so test and normal instances use separate events.
        /// </summary>
        public static readonly string ShowSettingsEvent = "TresorBackup.Einstellungen" + (Werkzeug.Test ? ".Test" : "");

        /// <summary>
        /// One hour in milliseconds, for Timer.Interval; 6 * Hour = 21,600,000 still fits in an
        /// int.
        /// </summary>
        const int Hour = 3600000;
        readonly NotifyIcon tray = new NotifyIcon();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Hidden control kept only for its window handle, so worker threads can marshal work onto
        /// the UI thread with BeginInvoke.
        /// </summary>
        readonly Control ui = new Control();
        /// <summary>
        /// UpdateInfo rebuilds the text of miInfo and the items of miTargets; miNow is disabled
        /// while a backup runs.
        /// </summary>
        ToolStripMenuItem miNow, miInfo, miTargets;

        System.IO.FileSystemWatcher watcher;
        public static App Current;
        /// <summary>
        /// While true, no backup starts and no update is installed.
        /// </summary>
        public static volatile bool PwChanging;
        public string Password;
        public bool Running { get { return running; } }

        /// <summary>
        /// True from StartBackup until Finish runs; it blocks new backups and update installation.
        /// </summary>
        volatile bool running;
        /// <summary>
        /// lastChange is the time of the newest relevant change in the folder; lastBackup is the
        /// start stamp of the last run in which at least one target succeeded.
        /// </summary>
        DateTime lastChange = DateTime.MinValue, lastBackup = DateTime.MinValue;
        /// <summary>
        /// Per-target maps keyed by Ablage.Name: start stamp of the last success, time of the last
        /// failure (for the retry delay), time of the last passed repository check, and the last
        /// error text.
        /// </summary>
        readonly Dictionary<string, DateTime> lastOk = new Dictionary<string, DateTime>();
        readonly Dictionary<string, DateTime> lastFail = new Dictionary<string, DateTime>();
        readonly Dictionary<string, DateTime> lastCheck = new Dictionary<string, DateTime>();
        readonly Dictionary<string, string> lastErr = new Dictionary<string, string>();
        /// <summary>
        /// Targets whose current failure was already shown in a balloon; a success or saved
        /// settings remove the entry, so each ongoing failure is announced once.
        /// </summary>
        readonly HashSet<string> notified = new HashSet<string>();
        /// <summary>
        /// Saved as "ergebnis" and kept when a run had nothing to do.
        /// </summary>
        string lastResult = "noch keine Sicherung";
        EinrichtungWindow settingsWin;
        RestoreWindow restoreWin;

        readonly System.Windows.Forms.Timer updTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// updBusy stops a second search from starting; updFile is the path of a downloaded
        /// installer still waiting to be installed.
        /// </summary>
        bool updBusy;
        Aktualisierung.Info updInfo;
        string updFile;

        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);

        public App()
        {
            Current = this;
            // Forces handle creation so BeginInvoke from background threads works before any
            // window exists.
            ui.CreateControl();
            // Restores lastOk, lastCheck, lastBackup and lastResult before the settings are read.
            LoadState();

            var menu = new ContextMenuStrip
            {
                Renderer = new DarkRenderer(),
                Font = new Drawing.Font("Segoe UI", 10),
                ShowImageMargin = false
            };
            miInfo = new ToolStripMenuItem("…") { Enabled = false };
            // The target list is copied, so the worker iterates a list that later settings changes
            // do not touch.
            miNow = new ToolStripMenuItem("Jetzt sichern", null,
                delegate { StartBackup(new List<Ablage>(Cfg.E.Ablagen), true); });
            miNow.Font = new Drawing.Font(menu.Font, Drawing.FontStyle.Bold);
            miTargets = new ToolStripMenuItem("Ziele");
            menu.Items.AddRange(new ToolStripItem[]
            {
                miInfo, new ToolStripSeparator(), miNow,
                new ToolStripMenuItem("Sicherungen ansehen …", null, delegate { OpenRestore(); }),
                miTargets,
                new ToolStripMenuItem("Einstellungen …", null, delegate { OpenSettings(); }),
                new ToolStripSeparator(),
                new ToolStripMenuItem("Nach Updates suchen", null, delegate { SearchUpdate(true); }),
                new ToolStripMenuItem("Version " + Cfg.Version) { Enabled = false },
                new ToolStripMenuItem("Beenden", null,
                    delegate { tray.Visible = false; ExitThread(); })
            });
            ((ToolStripDropDownMenu)miTargets.DropDown).Renderer = new DarkRenderer();
            ((ToolStripDropDownMenu)miTargets.DropDown).ShowImageMargin = false;
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { OpenSettings(); };
            tray.Visible = true;
            // SetStatus calls UpdateInfo, which skips the target list while Cfg.E is still null.
            SetStatus(St.Ok);

            Cfg.E = Einstellungen.Laden();
            Password = Pw.TryLoad();
            bool firstRun = false;
            // A missing settings file or a missing password opens the setup dialog modally with
            // whatever settings exist; closing it without a result ends the process.
            if (Cfg.E == null || Password == null)
            {
                var w = new EinrichtungWindow(Cfg.E);
                w.ShowDialog();
                if (w.Result == null) { tray.Visible = false; Environment.Exit(0); }
                Cfg.E = w.Result;
                Password = Pw.TryLoad();
                // firstRun starts an immediate backup of every target and stops old timestamps
                // from being copied into lastOk below.
                firstRun = true;
            }
            if (Password == null) { tray.Visible = false; Environment.Exit(0); }
            // Targets without their own success entry inherit the global lastBackup, so Due sees
            // them as backed up at that time instead of never.
            foreach (var a in Cfg.E.Ablagen)
                if (!lastOk.ContainsKey(a.Name) && lastBackup != DateTime.MinValue && !firstRun)
                    lastOk[a.Name] = lastBackup;

            // Bei einem bestehenden Autostart-Eintrag immer auf die jetzt installierte Programmdatei zeigen lassen.
            using (var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                if (rk != null && rk.GetValue("Tresor-Backup") != null) SetAutostart(true);

            // Runs only here because StartWatcher needs Cfg.E.Wissensordner, which is certain to
            // exist at this point.
            StartWatcher();

            // Einstellungen öffnen, wenn noch einmal gestartet wurde
            var ev = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSettingsEvent);
            // A background thread, so it does not keep the process alive; each signal of the
            // auto-reset event opens or activates the settings window on the UI thread.
            new Thread(delegate()
            {
                while (ev.WaitOne()) ui.BeginInvoke(new Action(OpenSettings));
            }) { IsBackground = true }.Start();

            // The WinForms timer ticks on the UI thread, so Check, StartBackup and Finish never
            // run at the same time.
            timer.Interval = 30000;
            timer.Tick += delegate { Check(); };
            timer.Start();
            if (firstRun)
                StartBackup(new List<Ablage>(Cfg.E.Ablagen), true);
            else Check();

            updTimer.Tick += delegate { UpdateTick(); };
            // In test runs the update timer starts only when TRESOR_BACKUP_UPDATETEST is set; the
            // first search comes after two minutes.
            if (!Werkzeug.Test || Environment.GetEnvironmentVariable("TRESOR_BACKUP_UPDATETEST") != null)
            {
                updTimer.Interval = 120000;
                updTimer.Start();
            }
        }

        // ------------------------------------------------------- Aktualisierung

        void UpdateTick()
        {
            // An installer that is already downloaded is tried again instead of searching anew;
            // with auto-update off, the next tick is six hours later.
            if (updFile != null) { InstallUpdate(); return; }
            Aktualisierung.Aufraeumen();
            if (Cfg.E == null || !Cfg.E.AutoUpdate) { updTimer.Interval = 6 * Hour; return; }
            SearchUpdate(false);
        }

        /// <summary>
        /// manual is true from the menu entry and adds balloons for errors and for "already up to
        /// date".
        /// </summary>
        public void SearchUpdate(bool manual)
        {
            if (updFile != null) { InstallUpdate(); return; }
            if (updBusy) return;
            updBusy = true;
            // Check and download run off the UI thread; the result is marshaled back, so updBusy,
            // the timer interval and updFile change only on the UI thread.
            new Thread(delegate()
            {
                string err = null, file = null;
                Aktualisierung.Info u = null;
                try
                {
                    u = Aktualisierung.Pruefen();
                    // A null result from Pruefen means no newer version, and then nothing is
                    // downloaded.
                    if (u != null) file = Aktualisierung.Laden(u);
                }
                catch (Exception ex) { err = ex.Message; }
                ui.BeginInvoke(new Action(delegate()
                {
                    updBusy = false;
                    if (err != null)
                    {
                        Log.W("Update-Suche: " + err);
                        // After an error the next search is in one hour, after "no update" in six
                        // hours.
                        updTimer.Interval = Hour;
                        if (manual)
                            tray.ShowBalloonTip(6000, "Tresor-Backup",
                                "Update-Suche ging nicht: " + err, ToolTipIcon.Warning);
                    }
                    else if (u == null)
                    {
                        updTimer.Interval = 6 * Hour;
                        if (manual)
                            tray.ShowBalloonTip(4000, "Tresor-Backup",
                                "Du hast die neueste Version (" + Cfg.Version + ").", ToolTipIcon.Info);
                    }
                    else
                    {
                        // Kept in fields so a deferred InstallUpdate can be retried by UpdateTick.
                        updInfo = u; updFile = file;
                        Log.W("Update " + u.Version + " geladen und geprüft");
                        InstallUpdate();
                    }
                }));
            }) { IsBackground = true }.Start();
        }

        void InstallUpdate()
        {
            // Installation waits while a backup, a password change, or the settings or restore
            // window is active; it retries every minute because UpdateTick sees updFile still set.
            if (running || PwChanging || settingsWin != null || restoreWin != null)
            {
                updTimer.Interval = 60000; return;
            }
            try
            {
                // Starts the installer with "--still"; if that fails, the download is dropped and
                // a new search follows in one hour.
                if (!File.Exists(updFile)) throw new Exception("Datei fehlt");
                Process.Start(new ProcessStartInfo(
                    updFile, "--still") { UseShellExecute = false, WorkingDirectory = Aktualisierung.Ordner });
            }
            catch (Exception ex)
            {
                Log.W("FEHLER Update nicht gestartet: " + ex.Message);
                updFile = null; updInfo = null; updTimer.Interval = Hour;
                return;
            }
            // Once the installer has started, both timers stop, the icon is hidden and the message
            // loop ends, so this instance exits.
            Log.W("Update auf " + updInfo.Version + " wird installiert");
            updTimer.Stop(); timer.Stop();
            tray.Visible = false;
            ExitThread();
        }

        // ----------------------------------------------------------- Überwachung

        void StartWatcher()
        {
            // Also called after settings change; the old watcher is disabled and disposed first so
            // events from the old folder stop.
            if (watcher != null) { watcher.EnableRaisingEvents = false; watcher.Dispose(); watcher = null; }
            // The file scan counts changes made while the program was not running; lastChange only
            // ever moves forward.
            var newest = NewestFile();
            if (newest > lastChange) lastChange = newest;
            try
            {
                watcher = new System.IO.FileSystemWatcher(Cfg.E.Wissensordner);
                watcher.IncludeSubdirectories = true;
                // Size and LastWrite catch edits to content, the name filters catch creation,
                // deletion and renaming.
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
                // Every event goes to OnChange with its full path; the watcher raises them on
                // thread-pool threads.
                System.IO.FileSystemEventHandler h = delegate(object s, System.IO.FileSystemEventArgs e) { OnChange(e.FullPath); };
                watcher.Changed += h; watcher.Created += h; watcher.Deleted += h;
                watcher.Renamed += delegate(object s, System.IO.RenamedEventArgs e) { OnChange(e.FullPath); };
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex) { Log.W("FEHLER Ordner nicht überwachbar: " + ex.Message); SetStatus(St.Err); }
        }

        // ----------------------------------------------------------------- UI

        static void Interop(System.Windows.Window w)
        {
            // Lets WPF windows shown modelessly from the WinForms message loop receive keyboard
            // input.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(w);
        }

        void OpenSettings()
        {
            // Only one settings window exists; a second request just brings it forward.
            if (settingsWin != null) { settingsWin.Activate(); return; }
            settingsWin = new EinrichtungWindow(Cfg.E);
            Interop(settingsWin);
            // A null Result means the dialog was cancelled and nothing changes.
            settingsWin.Closed += delegate
            {
                var r = settingsWin.Result;
                settingsWin = null;
                if (r == null) return;
                var oldFolder = Cfg.E.Wissensordner;
                Cfg.E = r;
                // Keeps the previous password if none can be loaded.
                Password = Pw.TryLoad() ?? Password;
                // A different folder (compared case-insensitively) clears every target's success
                // time, so all targets become due, and back-dates lastChange by Cfg.Quiet.
                if (!string.Equals(oldFolder, r.Wissensordner, StringComparison.OrdinalIgnoreCase))
                {
                    lastOk.Clear();
                    lastChange = DateTime.Now - Cfg.Quiet;
                }
                // Clearing failures and notifications lets targets retry at once and announces new
                // failures again.
                lastFail.Clear();
                notified.Clear();
                StartWatcher();
                UpdateInfo();
                Check();
            };
            settingsWin.Show();
            settingsWin.Activate();
        }

        void OpenRestore()
        {
            // The restore window needs the password, so without one nothing opens.
            if (Password == null) return;
            if (restoreWin != null) { restoreWin.Activate(); return; }
            restoreWin = new RestoreWindow(Password);
            Interop(restoreWin);
            // Clearing the field allows a new window next time and lets InstallUpdate proceed.
            restoreWin.Closed += delegate { restoreWin = null; };
            restoreWin.Show();
            restoreWin.Activate();
        }

        // ------------------------------------------------------- Sicherungslauf

        static bool Ignored(string path)
        {
            var e = Cfg.E;
            // Cuts the folder prefix by length and builds a relative path with forward slashes;
            // e.g. with folder C:\W, C:\W\tmp\a.txt becomes "tmp/a.txt", which matches exclusion
            // "tmp" through the "tmp/" prefix but not "tm". Math.Min keeps Substring in range for
            // shorter paths.
            var rel = path.Substring(Math.Min(path.Length, e.Wissensordner.Length))
                .TrimStart('\\').Replace('\\', '/');
            return e.Ausnahmen.Any(delegate(string x)
            { return rel.Equals(x, StringComparison.OrdinalIgnoreCase) || rel.StartsWith(x + "/", StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>
        /// Runs on watcher threads; changes to excluded paths do not count.
        /// </summary>
        void OnChange(string path)
        {
            if (Ignored(path)) return;
            lock (this) { lastChange = DateTime.Now; }
        }

        /// <summary>
        /// Returns the newest write time of any file not excluded, MinValue for an empty folder,
        /// and Now on any error, which treats the folder as changed.
        /// </summary>
        static DateTime NewestFile()
        {
            try
            {
                return new DirectoryInfo(Cfg.E.Wissensordner).EnumerateFiles("*", SearchOption.AllDirectories)
                    .Where(delegate(System.IO.FileInfo f) { return !Ignored(f.FullName); })
                    .Select(delegate(System.IO.FileInfo f) { return f.LastWriteTime; })
                    .DefaultIfEmpty(DateTime.MinValue).Max();
            }
            catch { return DateTime.Now; }
        }

        /// <summary>
        /// A missing key yields MinValue, which means "never".
        /// </summary>
        static DateTime Get(Dictionary<string, DateTime> d, string k)
        { DateTime v; return d.TryGetValue(k, out v) ? v : DateTime.MinValue; }

        /// <summary>
        /// Not due without a change since the last success. Daily mode uses the most recent
        /// scheduled time: Uhrzeit 20 at 09:00 gives yesterday 20:00. Interval mode needs Stunden
        /// hours since the last success and Wartezeit quiet minutes since the last change. Then
        /// comes the retry delay after a failure, and the connection check comes last.
        /// </summary>
        bool Due(Ablage a)
        {
            DateTime change; lock (this) change = lastChange;
            var e = Cfg.E;
            if (change <= Get(lastOk, a.Name)) return false;
            if (e.Zeitplan == "taeglich")
            {
                var soll = DateTime.Today.AddHours(e.Uhrzeit);
                if (soll > DateTime.Now) soll = soll.AddDays(-1);
                if (Get(lastOk, a.Name) >= soll) return false;
            }
            else
            {
                if (DateTime.Now - Get(lastOk, a.Name) < TimeSpan.FromHours(e.Stunden)) return false;
                if (DateTime.Now - change < TimeSpan.FromMinutes(e.Wartezeit)) return false;
            }
            if (DateTime.Now - Get(lastFail, a.Name) < Cfg.Retry) return false;
            return a.Angeschlossen();
        }

        /// <summary>
        /// Any error reading the power status counts as mains power.
        /// </summary>
        static bool OnBattery()
        {
            try { return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
            catch { return false; }
        }

        /// <summary>
        /// The menu is refreshed first so the display stays current even when the check stops
        /// early.
        /// </summary>
        void Check()
        {
            UpdateInfo();
            if (running || PwChanging || Password == null || Cfg.E == null) return;
            if (Cfg.E.NichtAufAkku && OnBattery()) return;
            var due = Cfg.E.Ablagen.Where(Due).ToList();
            if (due.Count > 0) StartBackup(due, false);
        }

        /// <summary>
        /// The guard is repeated because the menu entry calls this directly; settings and password
        /// are captured now, so the worker keeps one snapshot even if settings change during the
        /// run.
        /// </summary>
        void StartBackup(List<Ablage> targets, bool manual)
        {
            if (running || PwChanging || Password == null) return;
            running = true;
            SetStatus(St.Busy);
            miNow.Enabled = false;
            var e = Cfg.E;
            var pw = Password;
            new Thread(delegate() { DoBackup(targets, manual, e, pw); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// For each target: unlock, backup, optional repository setup with one retry, forget with
        /// prune, and a periodic check. A failure records a message in bad and moves on to the next
        /// target; the results go to Finish.
        /// </summary>
        void DoBackup(List<Ablage> targets, bool manual, Einstellungen e, string pw)
        {
            var ok = new List<Ablage>();
            var bad = new Dictionary<string, string>();
            var skipped = new List<string>();
            // The stamp is taken before the run, so changes made during the backup are newer than
            // lastOk and cause another run.
            var stamp = DateTime.Now;

            foreach (var a in targets)
            {
                try
                {
                    // A target that is not connected counts as skipped, not as failed.
                    if (!a.Angeschlossen()) { skipped.Add(a.Name); continue; }
                    // restic unlock removes stale locks that could block the backup.
                    Restic.Run(a, pw, "unlock");
                    var args = new List<string> { "--compression", e.Komprimierung, "backup", e.Wissensordner,
                        "--host", Environment.MachineName, "--tag", "tresor" };
                    // Exclusions become absolute Windows paths, e.g. "tmp/x" becomes the folder
                    // path plus \tmp\x.
                    foreach (var ex in e.Ausnahmen)
                    { args.Add("--exclude"); args.Add(Path.Combine(e.Wissensordner, ex.Replace('/', '\\'))); }
                    // Zero or less means no size limit; 500 becomes "500M".
                    if (e.GroesseMB > 0) { args.Add("--exclude-larger-than"); args.Add(e.GroesseMB + "M"); }

                    var r = Restic.Run(a, pw, args.ToArray());
                    // When Restic.Missing reports the result, Prepare runs and the backup is tried
                    // once more; a non-null result from Prepare is the error text.
                    if (Restic.Missing(r))
                    {
                        var prep = Restic.Prepare(a, pw);
                        if (prep != null) { bad[a.Name] = prep; continue; }
                        r = Restic.Run(a, pw, args.ToArray());
                    }
                    // Exit code 3 still counts as success and is logged as some files being
                    // unreadable.
                    if (r.Code != 0 && r.Code != 3) { bad[a.Name] = Restic.Short(r); continue; }

                    // forget touches only snapshots of this machine with tag "tresor", keeps what
                    // KeepArgs specifies and prunes.
                    var fg = new List<string> { "forget", "--host", Environment.MachineName, "--tag", "tresor" };
                    fg.AddRange(e.KeepArgs()); fg.Add("--prune");
                    var fr = Restic.Run(a, pw, fg.ToArray());
                    if (fr.Code != 0) { bad[a.Name] = "Aufräumen: " + Restic.Short(fr); continue; }
                    // The target counts as successful before the check; a failed check removes it
                    // again.
                    ok.Add(a);
                    Log.W("Gesichert auf " + a.Name + (r.Code == 3 ? " (einige Dateien nicht lesbar)" : ""));

                    // Prüfung
                    int every = e.Pruefen == "woche" ? 7 : e.Pruefen == "monat" ? 30 : 0;
                    // lastCheck is locked because SaveState on the UI thread enumerates it.
                    DateTime chk; lock (lastCheck) chk = Get(lastCheck, a.Name);
                    if (every > 0 && DateTime.Now - chk > TimeSpan.FromDays(every))
                    {
                        var cr = Restic.Run(a, pw, "check", "--read-data-subset=5%");
                        if (cr.Code != 0) { bad[a.Name] = "Prüfung: " + Restic.Short(cr); ok.Remove(a); continue; }
                        lock (lastCheck) lastCheck[a.Name] = DateTime.Now;
                        Log.W("Geprüft: " + a.Name);
                    }
                }
                catch (Exception ex) { bad[a.Name] = ex.Message; }
            }
            foreach (var kv in bad) Log.W("FEHLER " + kv.Key + ": " + kv.Value);
            // The worker leaves running and the menu alone; Finish resets them on the UI thread.
            ui.BeginInvoke(new Action(delegate() { Finish(manual, stamp, ok, bad, skipped); }));
        }

        void Finish(bool manual, DateTime stamp,
            List<Ablage> ok, Dictionary<string, string> bad, List<string> skipped)
        {
            // Runs on the UI thread, so the dictionaries need no lock here.
            running = false;
            miNow.Enabled = true;
            // Successful targets get the start stamp and lose failure, error and notification
            // entries; failed ones get the current time, so the retry delay counts from the end of
            // the run.
            foreach (var a in ok) { lastOk[a.Name] = stamp; lastFail.Remove(a.Name); lastErr.Remove(a.Name); notified.Remove(a.Name); }
            foreach (var kv in bad) { lastFail[kv.Key] = DateTime.Now; lastErr[kv.Key] = kv.Value; }
            if (ok.Count > 0) lastBackup = stamp;
            // No failures with at least one success gives "OK", no failures and no success (all
            // skipped) keeps the old text, mixed gives "n Ziel(e) mit Fehler", only failures gives
            // "FEHLER"; the icon follows the same split.
            lastResult = bad.Count == 0 ? (ok.Count > 0 ? "OK" : lastResult)
                : (ok.Count > 0 ? bad.Count + " Ziel(e) mit Fehler" : "FEHLER");
            SaveState();
            SetStatus(bad.Count == 0 ? St.Ok : (ok.Count > 0 ? St.Warn : St.Err));

            // New failures are shown once, cut to 250 characters; otherwise a success balloon
            // appears only for manual runs or runs that used a "laufwerk" target; a manual run
            // with every target skipped reports that.
            var newBad = bad.Keys.Where(delegate(string k) { return !notified.Contains(k); }).ToList();
            if (newBad.Count > 0)
            {
                foreach (var k in newBad) notified.Add(k);
                var msg = string.Join("\n", newBad.Select(delegate(string k) { return k + ": " + bad[k]; }));
                tray.ShowBalloonTip(8000, "Tresor-Backup: Problem",
                    msg.Length > 250 ? msg.Substring(0, 250) : msg, ToolTipIcon.Warning);
            }
            else if (bad.Count == 0 && (manual || ok.Any(delegate(Ablage a) { return a.Art == "laufwerk"; })) && ok.Count > 0)
            {
                // Skipped targets are listed; for automatic runs with none skipped, the text says
                // the drive may now be unplugged.
                var msg = "Gesichert auf " + string.Join(" und ", ok.Select(delegate(Ablage a) { return a.Name; })) + ".";
                if (skipped.Count > 0) msg += "\nNicht angesteckt: " + string.Join(", ", skipped) + ".";
                else if (!manual) msg += " Du kannst das Laufwerk jetzt abziehen.";
                tray.ShowBalloonTip(4000, "Tresor-Backup", msg, ToolTipIcon.Info);
            }
            else if (manual && ok.Count == 0 && bad.Count == 0 && skipped.Count > 0)
                tray.ShowBalloonTip(4000, "Tresor-Backup",
                    "Kein Ziel angesteckt: " + string.Join(", ", skipped) + ".", ToolTipIcon.Info);
            UpdateInfo();
        }

        void UpdateInfo()
        {
            var last = lastBackup == DateTime.MinValue ? "noch nie" : lastBackup.ToString("dd.MM. HH:mm");
            miInfo.Text = "Zuletzt gesichert: " + last;
            miTargets.DropDownItems.Clear();
            if (Cfg.E != null)
                foreach (var a in Cfg.E.Ablagen)
                {
                    // Error text wins if the failure is newer than the last success, then "nicht
                    // angesteckt", then the last success time; entries are cut to 70 characters.
                    var ok = Get(lastOk, a.Name);
                    string s;
                    if (lastErr.ContainsKey(a.Name) && Get(lastFail, a.Name) > ok) s = "Fehler: " + lastErr[a.Name];
                    else if (!a.Angeschlossen()) s = "nicht angesteckt" + (ok != DateTime.MinValue ? " · zuletzt " + ok.ToString("dd.MM. HH:mm") : "");
                    else s = ok == DateTime.MinValue ? "noch nie" : ok.ToString("dd.MM. HH:mm");
                    if (s.Length > 70) s = s.Substring(0, 70) + " …";
                    miTargets.DropDownItems.Add(new ToolStripMenuItem(a.Name + "   ·   " + s) { Enabled = false });
                }
            var tip = "Tresor-Backup – " + (running ? "sichert …" : "zuletzt " + last);
            // NotifyIcon.Text rejects strings longer than 63 characters.
            tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        enum St { Ok, Busy, Warn, Err }
        /// <summary>
        /// The old icon is disposed after the new one is set, so its handle is not leaked.
        /// </summary>
        void SetStatus(St s) { var old = tray.Icon; tray.Icon = MakeIcon(s); if (old != null) old.Dispose(); UpdateInfo(); }

        /// <summary>
        /// Ok passes no colours and uses the plain logo, other states pass a colour pair; if
        /// LogoPng throws, a filled circle is drawn instead.
        /// </summary>
        static Drawing.Icon MakeIcon(St s)
        {
            string hell = null, dunkel = null;
            if (s == St.Busy) { hell = "2DE2E6"; dunkel = "2F7BFF"; }
            else if (s == St.Warn) { hell = "FFD24A"; dunkel = "FF8A1A"; }
            else if (s == St.Err) { hell = "FF5A5A"; dunkel = "FF2E63"; }
            byte[] png;
            try { png = UI.LogoPng(32, hell, dunkel); } catch { png = new byte[0]; }
            using (var bmp = new Drawing.Bitmap(32, 32))
            using (var g = Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                if (png.Length > 0)
                    using (var ms = new MemoryStream(png))
                    using (var src = new Drawing.Bitmap(ms))
                        g.DrawImage(src, 0, 0, 32, 32);
                else
                    using (var b = new Drawing.SolidBrush(s == St.Err ? Drawing.Color.FromArgb(255, 90, 90) : Drawing.Color.FromArgb(0, 255, 136)))
                        g.FillEllipse(b, 6, 6, 20, 20);
                // The returned Icon is a clone, so the raw handle from GetHicon can be released
                // right away with DestroyIcon.
                IntPtr h = bmp.GetHicon();
                var icon = (Drawing.Icon)Drawing.Icon.FromHandle(h).Clone();
                DestroyIcon(h);
                return icon;
            }
        }

        // ---------------------------------------------------- System-Anbindung

        public static void SetAutostart(bool on)
        {
            // Test runs never touch autostart. Both branches also remove the Run value, so the
            // constructor's call turns an old Run entry into a shortcut; errors are only logged.
            if (Werkzeug.Test) return;
            try
            {
                if (on) Werkzeug.Lnk(Werkzeug.AutostartLnk, Forms.Application.ExecutablePath, "",
                    "Tresor-Backup beim Anmelden starten");
                else Werkzeug.DelFile(Werkzeug.AutostartLnk);
                Werkzeug.RemoveRunValue();
            }
            catch (Exception e) { Log.W("Autostart nicht änderbar: " + e.Message); }
        }

        // ------------------------------------------------------------ Stand

        void LoadState()
        {
            try
            {
                // Lines are key=value, split at the first '='; "ergebnis" is text, other values
                // are invariant round-trip dates for "letzte", "ok|name" and "check|name". Lines
                // that cannot be parsed are skipped, and a missing file leaves the defaults.
                foreach (var l in File.ReadAllLines(Cfg.StateFile))
                {
                    int i = l.IndexOf('=');
                    if (i < 0) continue;
                    var k = l.Substring(0, i); var v = l.Substring(i + 1);
                    DateTime t;
                    if (k == "ergebnis") lastResult = v;
                    else if (DateTime.TryParse(v, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out t))
                    {
                        if (k == "letzte") lastBackup = t;
                        else if (k.StartsWith("ok|")) lastOk[k.Substring(3)] = t;
                        else if (k.StartsWith("check|")) lastCheck[k.Substring(6)] = t;
                    }
                }
            }
            catch { }
        }
        void SaveState()
        {
            try
            {
                // Dates use the "o" format so LoadState's RoundtripKind parse restores them with
                // their kind.
                var lines = new List<string>
                {
                    "letzte=" + lastBackup.ToString("o", CultureInfo.InvariantCulture),
                    "ergebnis=" + lastResult
                };
                lines.AddRange(lastOk.Select(delegate(KeyValuePair<string, DateTime> x)
                { return "ok|" + x.Key + "=" + x.Value.ToString("o", CultureInfo.InvariantCulture); }));
                lock (lastCheck)
                    lines.AddRange(lastCheck.Select(delegate(KeyValuePair<string, DateTime> x)
                    { return "check|" + x.Key + "=" + x.Value.ToString("o", CultureInfo.InvariantCulture); }));
                // Write errors are swallowed; only this save is lost.
                File.WriteAllLines(Cfg.StateFile, lines);
            }
            catch { }
        }
    }
}
