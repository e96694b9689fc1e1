/*
 * Builds one window that works both as a first-run wizard and as a settings dialog. It covers the
 * folder to back up, the backup targets and the encryption password, plus schedule, retention and
 * program options when settings already exist. The constructor fixes the page list and the mode.
 * Show rebuilds the tab strip and a fresh page control on every switch, and each Page method
 * renders its page from the window's fields (vault, drives, others, e and friends), so those
 * fields carry the user's choices between pages. Next validates through Validate and finally calls
 * Finish. Finish sets up SSH hosts on the UI thread, prepares every target with Restic.Prepare on
 * a background thread and then saves. Background threads for drive scans, folder details, the
 * repository probe and the external tool check report back through Dispatcher.BeginInvoke before
 * touching controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace TresorBackup
{
    /// <summary>
    /// Einrichtung = Assistent (Ordner, Ziele, Passwort). Einstellungen = dieselben Seiten
    /// ohne Vorwärts/Zurück und ohne das, was nur einmal gebraucht wird. Beides steht in
    /// einem Fenster mit einer Leiste oben, die Reitern ähnelt.
    /// </summary>
    class EinrichtungWindow : TresorWindow
    {
        /// <summary>
        /// Stays null unless Finish completes a save, so a null value after the window closes means
        /// nothing was saved.
        /// </summary>
        public Einstellungen Result;

        /// <summary>
        /// True when the constructor got no settings object; the Sicherung and Programm pages are
        /// added only when it is false.
        /// </summary>
        readonly bool first;
        /// <summary>
        /// Working settings, edited in place by the Sicherung page and filled with folder, targets
        /// and exclusions in Finish; it is either a fresh object or the one returned by cur.Copy(),
        /// and cur itself is never written here.
        /// </summary>
        readonly Einstellungen e;
        /// <summary>
        /// Page names in display order; Show, Validate and the drive timer all switch on these
        /// exact strings.
        /// </summary>
        readonly List<string> pages = new List<string>();
        /// <summary>
        /// Index into pages of the page currently shown in host.
        /// </summary>
        int page;

        readonly StackPanel tabs = new StackPanel { Orientation = Orientation.Horizontal };
        readonly ContentControl host = new ContentControl();
        /// <summary>
        /// Sits between the page and the footer and holds the busy bar only while Finish runs.
        /// </summary>
        readonly ContentControl busyHost = new ContentControl();
        Button back, next;
        TextBlock msg;

        /// <summary>
        /// Currently chosen backup folder; may be empty, which InsideVault and BuildDrives treat as
        /// no folder at all.
        /// </summary>
        string vault;
        /// <summary>
        /// Local-disk targets keyed by volume id, compared ignoring case, so one volume can be
        /// chosen at most once whatever letter it is mounted at.
        /// </summary>
        readonly Dictionary<string, Ablage> drives;
        /// <summary>
        /// Every target that is not a local disk: servers, network folders and cloud folders, the
        /// cloud ones told apart only by their path (see isCloud in PageZiele).
        /// </summary>
        readonly List<Ablage> others;
        // Passwort nur abfragen, wenn noch keins gespeichert ist.
        readonly bool needPw;
        /// <summary>
        /// probed turns true once the background check in PagePasswort has finished; repoExists is
        /// its result and decides between entering an existing password and choosing a new one.
        /// </summary>
        bool repoExists, probed;
        /// <summary>
        /// Recreated each time PagePasswort renders its form; Validate and Finish read whichever
        /// instances were built last.
        /// </summary>
        PasswordBox pw1, pw2;
        /// <summary>
        /// Applied through App.SetAutostart only when Finish saves; toggling the switch alone
        /// changes nothing on the system.
        /// </summary>
        bool autostart;
        /// <summary>
        /// Raw comma-separated exclusion text as typed; Finish splits and normalizes it.
        /// </summary>
        string ausnahmen;
        /// <summary>
        /// Ticks on the UI thread every 3 seconds for the window's lifetime; the tick handler only
        /// scans while the Ziele page is shown.
        /// </summary>
        readonly DispatcherTimer driveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Container for the drive cards; PageZiele sets it to null while the local-disk section is
        /// collapsed, and BuildDrives does nothing then.
        /// </summary>
        StackPanel drivePanel;
        /// <summary>
        /// Signature of the last drive list BuildDrives rendered; RefreshDrives compares against it
        /// to skip unchanged rescans.
        /// </summary>
        string driveSig;

        /// <summary>
        /// The title reads 'einrichten' for a first run or when no password is stored yet,
        /// otherwise 'Einstellungen'.
        /// </summary>
        public EinrichtungWindow(Einstellungen cur) : base(cur == null || !Pw.Exists ? "Tresor-Backup einrichten" : "Tresor-Backup Einstellungen", 600)
        {
            first = cur == null;
            // Edits go to the object returned by cur.Copy(), never to cur.
            e = first ? new Einstellungen() : cur.Copy();
            vault = (e.Wissensordner ?? "");
            // Without a saved folder, the first folder returned by Laufwerke.ObsidianVaults is
            // preselected, or nothing when none is found.
            if (string.IsNullOrEmpty(vault)) vault = Laufwerke.ObsidianVaults().FirstOrDefault() ?? "";

            drives = new Dictionary<string, Ablage>(StringComparer.OrdinalIgnoreCase);
            others = new List<Ablage>();
            // Saved targets are split: 'laufwerk' entries go into drives by volume id, so a later
            // entry with the same id replaces an earlier one, and every other kind goes into
            // others in saved order.
            foreach (var a in e.Ablagen)
            {
                if (a.Art == "laufwerk") drives[a.VolumeId] = a;
                else others.Add(a);
            }
            // The local-disk section starts expanded only if at least one disk is already chosen.
            localOpen = drives.Count > 0;
            needPw = !Pw.Exists;
            // The switch starts on if the autostart shortcut exists, and always on for a first
            // run.
            autostart = File.Exists(Werkzeug.AutostartLnk) || first;
            // Saved exclusions are shown as one editable line, for example a list of Bilder and
            // Archiv/alt becomes 'Bilder, Archiv/alt'.
            ausnahmen = string.Join(", ", e.Ausnahmen);

            // Resulting page sets: a first run without stored password gets Ordner, Ziele,
            // Passwort; existing settings with a stored password get Ordner, Ziele, Sicherung,
            // Programm; existing settings without a password get all five; a first run with a
            // stored password gets only Ordner and Ziele.
            pages.Add("Ordner");
            pages.Add("Ziele");
            if (needPw) pages.Add("Passwort");
            if (!first) { pages.Add("Sicherung"); pages.Add("Programm"); }

            msg = UI.T("", 13, "Dim");
            msg.VerticalAlignment = VerticalAlignment.Center;
            msg.MaxWidth = 300;
            msg.TextWrapping = TextWrapping.Wrap;

            // The label is chosen once here; the mode cannot change while the window is open
            // because needPw is readonly.
            back = UI.Btn(Wizard ? "Zurück" : "Abbrechen");
            back.Margin = new Thickness(0, 0, 8, 0);
            next = UI.Btn("Weiter", true);
            next.MinWidth = 130;
            // IsDefault lets Enter trigger Next from anywhere in the window, the password boxes
            // included.
            next.IsDefault = true;
            // In wizard mode this steps back one page; otherwise it closes without calling Finish,
            // so Result stays null.
            back.Click += (s, a) => { if (Wizard) { if (page > 0) Show(page - 1); } else Close(); };
            next.Click += (s, a) => Next();

            var buttons = UI.H(back, next);
            var bar = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            bar.Children.Add(buttons);
            bar.Children.Add(msg);
            var foot = UI.Footer(bar);

            tabs.Margin = new Thickness(0, 0, 0, 16);
            // A fixed height keeps the window from resizing as pages of different length are
            // swapped in; long pages scroll inside through Scroll.
            host.Height = 440;
            var dock = new DockPanel();
            DockPanel.SetDock(tabs, Dock.Top);
            dock.Children.Add(tabs);
            DockPanel.SetDock(foot, Dock.Bottom);
            dock.Children.Add(foot);
            // Docked after the footer so it sits just above it; host is added last and fills the
            // remaining space.
            DockPanel.SetDock(busyHost, Dock.Bottom);
            dock.Children.Add(busyHost);
            dock.Children.Add(host);

            Body.Content = dock;

            // Laufwerke neu laden, solange jemand auf die Ziele schaut
            driveTimer.Tick += (s, a) => { if (pages[page] == "Ziele") RefreshDrives(false); };
            driveTimer.Start();
            // Stops the timer so no tick runs after the window is gone.
            Closed += (s, a) => driveTimer.Stop();
            // Renders the tab strip and the first page.
            Show(0);
        }

        /// <summary>
        /// Wizard mode depends only on whether a password must be entered, not on first: a first
        /// run with a stored password shows its two pages as tabs with Abbrechen and Speichern.
        /// </summary>
        bool Wizard => needPw;

        /// <summary>
        /// All footer status and error text goes through here; Show clears it on every page change.
        /// </summary>
        void Say(string text, bool error) { msg.Text = text; msg.Foreground = UI.B(error ? "Red" : "Dim"); }

        void Show(int p)
        {
            // Rebuilds the whole tab strip and a new page control on every call, so page controls
            // keep no state of their own across switches; anything that must survive lives in
            // fields.
            page = p;
            Say("", false);
            tabs.Children.Clear();
            for (int i = 0; i < pages.Count; i++)
            {
                bool act = i == p;
                var num = UI.Mono((i + 1).ToString(), 12, act ? "Acc" : "Faint");
                var lab = UI.T(pages[i], 14, act ? "Tx" : "Dim", act);
                lab.Margin = new Thickness(7, 0, 0, 0);
                num.VerticalAlignment = VerticalAlignment.Center;
                lab.VerticalAlignment = VerticalAlignment.Center;
                var tab = new Button { Style = UI.S("Ghost"), Content = UI.H(num, lab), Padding = new Thickness(4, 4, 4, 6) };
                int idx = i;
                // Tabs after the current one stay disabled in wizard mode, so later pages are
                // reachable only through Next and its validation.
                tab.IsEnabled = !Wizard || i <= p;   // im Assistenten nur zurück
                tab.Click += (s, a) =>
                {
                    if (idx == page) return;
                    // In wizard mode only backward jumps proceed, without validation; in settings
                    // mode any tab works, but only if the page being left passes Validate, which
                    // otherwise shows its error text.
                    if (Wizard ? idx < page : Validate(page)) Show(idx);
                };
                var wrap = new Border
                {
                    BorderBrush = act ? UI.B("Acc") : UI.B("Bd"),
                    BorderThickness = new Thickness(0, 0, 0, 2),
                    Child = tab,
                    Margin = new Thickness(0, 0, 18, 0)
                };
                if (act) wrap.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = UI.AccColor, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.35
                };
                tabs.Children.Add(wrap);
            }
            // Hidden rather than collapsed keeps the next button in the same place on the first
            // wizard page.
            back.Visibility = Wizard && p == 0 ? Visibility.Hidden : Visibility.Visible;
            // The last wizard page reads 'Fertig stellen'; outside the wizard the button always
            // reads 'Speichern', since Next saves from any page there.
            next.Content = Wizard ? (p == pages.Count - 1 ? "Fertig stellen" : "Weiter") : "Speichern";

            switch (pages[p])
            {
                case "Ordner": host.Content = PageOrdner(); break;
                case "Ziele": host.Content = PageZiele(); break;
                case "Passwort": host.Content = PagePasswort(); break;
                case "Sicherung": host.Content = PageSicherung(); break;
                // Any page name not matched above renders PageProgramm.
                default: host.Content = PageProgramm(); break;
            }
        }

        // ---- helfers ------------------------------------------------------

        static FrameworkElement Head(string title, string sub) => UI.V(
            UI.T(title, 20, "Tx", true),
            UI.M(UI.T(sub, 14, "Dim"), 0, 4, 0, 14));

        static FrameworkElement Scroll(UIElement content) => UI.Scroll(content);

        /// <summary>
        /// Docks the first element on top and lets the second fill the rest; every page pairs its
        /// Head with its content this way.
        /// </summary>
        static FrameworkElement Dock2(FrameworkElement top, FrameworkElement fill)
        {
            var d = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            d.Children.Add(top);
            d.Children.Add(fill);
            return d;
        }

        /// <summary>Schaltfläche, die wie eine Ziel-Karte aussieht und eine Aktion öffnet.</summary>
        ToggleButton ActionCard(string icon, string text, Action act)
        {
            var c = new ToggleButton { Style = UI.S("Card"), Content = UI.Row(UI.Icon(icon, 20, UI.B("Acc")), UI.T(text, 14, "Tx")) };
            // The toggle unchecks itself at once so the card never stays pressed, and the action
            // is queued with BeginInvoke so this Checked event finishes before the action opens a
            // dialog or replaces the page holding the card.
            c.Checked += (s, a) => { c.IsChecked = false; Dispatcher.BeginInvoke(act); };
            return c;
        }

        // ---- Seite 1: Ordner ---------------------------------------------

        FrameworkElement PageOrdner()
        {
            var p = new StackPanel();

            // found holds the detected folders; shown puts the current choice in front when it is
            // not among them, so a hand-picked folder stays visible and selected.
            var found = Laufwerke.ObsidianVaults();
            var shown = found.ToList();
            if (!string.IsNullOrEmpty(vault) && !shown.Contains(vault, StringComparer.OrdinalIgnoreCase)) shown.Insert(0, vault);
            foreach (var path in shown)
            {
                // Starts as the bare path; the background thread below appends folder details once
                // they arrive.
                var info = UI.T(path, 12.5, "Dim");
                // The cards share the group 'vault', so picking one unchecks the others; the
                // preselection compares paths ignoring case.
                var r = new RadioButton
                {
                    Style = UI.S("Card"),
                    GroupName = "vault",
                    IsChecked = string.Equals(path, vault, StringComparison.OrdinalIgnoreCase),
                    Content = UI.Row(
                        UI.Icon("folder", 22, UI.B("Acc")),
                        UI.V(UI.T(Path.GetFileName(path.TrimEnd('\\')), 14.5, "Tx", true), info),
                        found.Contains(path, StringComparer.OrdinalIgnoreCase) ? UI.Tag("Obsidian") : null)
                };
                // Selecting a card changes only the vault field and clears an earlier message such
                // as the Ordner validation error.
                r.Checked += (s, a) => { vault = path; Say("", false); };
                p.Children.Add(r);
                // Laufwerke.FolderInfo runs off the UI thread for each row so listing the rows
                // does not wait for it; an empty result leaves the label as the bare path.
                new Thread(() =>
                {
                    string fi = Laufwerke.FolderInfo(path);
                    if (fi.Length > 0) Dispatcher.BeginInvoke(new Action(() => info.Text = path + "   ·   " + fi));
                }) { IsBackground = true }.Start();
            }
            // shown is empty only when nothing was detected and no folder is set yet.
            if (shown.Count == 0)
                p.Children.Add(UI.Panel(UI.Dim("Kein Obsidian-Tresor gefunden – wähle deinen Ordner einfach aus.")));

            p.Children.Add(ActionCard("plus", "Anderen Ordner wählen …", () =>
            {
                string f = FolderPicker.Pick(this, "Welcher Ordner soll gesichert werden?", vault);
                // A cancelled picker returns null and keeps the old choice; otherwise the rebuilt
                // page shows the picked folder at the top, checked.
                if (f != null) { vault = f; host.Content = PageOrdner(); }
            }));

            return Dock2(Head("Was soll gesichert werden?",
                "Wähle deinen Wissensordner, zum Beispiel deinen Obsidian-Tresor."), Scroll(p));
        }

        // ---- Seite 2: Ziele ----------------------------------------------

        FrameworkElement PageZiele()
        {
            var p = new StackPanel();

            // Each entry pairs a name (Key) with a base path (Value); a cloud target always lives
            // at that path plus 'Tresor-Backup'.
            var clouds = Laufwerke.CloudFolders();
            // An entry in others counts as a cloud target only when its kind is 'ordner' and its
            // path equals one of those cloud paths exactly, ignoring case; such entries are listed
            // under Cloud instead of here.
            Func<Ablage, bool> isCloud = a => a.Art == "ordner" && clouds.Any(c => string.Equals(Path.Combine(c.Value, "Tresor-Backup"), a.Pfad, StringComparison.OrdinalIgnoreCase));

            p.Children.Add(UI.Section("Server und NAS"));
            // Each server, network folder or other non-cloud target gets a row with a delete
            // button, servers also an edit button.
            foreach (var t in others.Where(x => !isCloud(x)).ToList())
            {
                var extra = UI.H();
                if (t.IstServer)
                {
                    var edit = UI.IconBtn("edit", null, "Bearbeiten");
                    edit.Click += (s, a) =>
                    {
                        var w = new ServerWindow(t) { Owner = this };
                        w.ShowDialog();
                        // A null result means the dialog was cancelled and the entry stays
                        // unchanged.
                        if (w.Results == null) return;
                        // The edited entry is removed first and its results are inserted at the
                        // same position in order, at++ placing each behind the previous one. The
                        // duplicate check therefore no longer sees the original and only skips
                        // results matching another server target by Server and Pfad. Math.Min
                        // keeps the index inside the list.
                        int at = others.IndexOf(t);
                        others.RemoveAt(at);
                        foreach (var r in w.Results)
                            if (!others.Any(x => x.IstServer && x.Server == r.Server && x.Pfad == r.Pfad))
                            { r.Name = Unique(r.Name); others.Insert(Math.Min(at++, others.Count), r); }
                        host.Content = PageZiele();
                    };
                    extra.Children.Add(edit);
                }
                var del = UI.IconBtn("trash", null, "Aus der Liste nehmen (die Sicherung dort bleibt erhalten)");
                // Removing only drops the entry from the list; nothing on the target itself is
                // touched.
                del.Click += (s, a) => { others.Remove(t); host.Content = PageZiele(); };
                extra.Children.Add(del);
                var row = UI.Panel(UI.Row(UI.Icon(t.IconName(), 22, UI.B("Acc")), UI.V(UI.T(t.Name, 14.5, "Tx", true), UI.T(t.Beschreibung(), 12.5, "Dim")), extra));
                row.BorderBrush = UI.B("Acc50");
                p.Children.Add(row);
            }

            var server = ActionCard("server", "Server (SSH/SFTP) …", AddServer);
            server.Margin = new Thickness(0, 0, 4, 8);
            var net = ActionCard("network", "Netzwerkordner / NAS …", AddFolder);
            net.Margin = new Thickness(4, 0, 0, 8);
            var two = new UniformGrid { Columns = 2 };
            two.Children.Add(server);
            two.Children.Add(net);
            p.Children.Add(two);

            p.Children.Add(UI.Section("Cloud"));
            // One toggle card per detected cloud folder, checked when others already holds a
            // target at its 'Tresor-Backup' path.
            foreach (var cloud in clouds)
            {
                var dir = Path.Combine(cloud.Value, "Tresor-Backup");
                // A cloud whose base folder or backup subfolder overlaps the vault in either
                // direction is disabled; an already chosen overlapping target stays enabled so it
                // can still be unchecked.
                bool overVault = InsideVault(cloud.Value) || InsideVault(dir);
                var have = others.FirstOrDefault(x => x.Art == "ordner" && string.Equals(x.Pfad, dir, StringComparison.OrdinalIgnoreCase));
                var c = new ToggleButton
                {
                    Style = UI.S("Card"),
                    IsChecked = have != null,
                    IsEnabled = !overVault || have != null,
                    Content = UI.Row(UI.Icon("cloud", 22, UI.B(overVault ? "Faint" : "Acc")),
                        UI.V(UI.T(cloud.Key, 14.5, "Tx", true),
                            UI.T(overVault ? "Dein Wissensordner liegt schon hier drin." : "Sicherung im Ordner " + dir,
                                12.5, "Dim")))
                };
                c.Checked += (s, a) =>
                {
                    // Adds the cloud target only if no target of any kind has that path yet,
                    // naming it after the cloud through Unique.
                    if (!others.Any(x => string.Equals(x.Pfad, dir, StringComparison.OrdinalIgnoreCase)))
                        others.Add(new Ablage { Art = "ordner", Pfad = dir, Name = Unique(cloud.Key) });
                    Say("", false);
                };
                // Unchecking removes every 'ordner' target with this path.
                c.Unchecked += (s, a) => others.RemoveAll(x => x.Art == "ordner" && string.Equals(x.Pfad, dir, StringComparison.OrdinalIgnoreCase));
                p.Children.Add(c);
            }
            // Shown when detection finds no cloud folder at all.
            if (clouds.Count == 0)
                p.Children.Add(UI.Panel(UI.Row(UI.Icon("cloud", 20, UI.B("Faint")),
                    UI.T("Kein Cloud-Programm gefunden. Ist iCloud, Google Drive, OneDrive oder Dropbox installiert, erscheint es hier.", 13, "Dim"))));

            // Platten: aufgeklappt nur, wenn schon welche gewählt sind.
            var arr = UI.Icon(localOpen ? "chevron-down" : "chevron-right", 16, UI.B("Dim"));
            // The chip counts all chosen disks, including those not plugged in right now.
            var chip = drives.Count > 0 ? UI.M(UI.Tag(drives.Count + " gewählt", true), 10, 0, 0, 0) : null;
            var hd = UI.H(arr, UI.M(UI.T("Lokale Festplatten", 14, "Tx", true), 8, 0, 0, 0));
            if (chip != null) hd.Children.Add(chip);
            hd.Children.Add(UI.M(UI.T("nur als Zusatz", 12.5, "Faint"), 10, 0, 0, 0));
            // Centers every header element vertically, chip and hint included.
            foreach (FrameworkElement ch in hd.Children) ch.VerticalAlignment = VerticalAlignment.Center;
            var head = new Button
            {
                Style = UI.S("Ghost"), Content = hd,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-4, 8, 0, 6),
                Padding = new Thickness(4, 5, 8, 5)
            };
            // Only toggles localOpen and rebuilds; the expanded state survives page switches
            // because it is a field.
            head.Click += (s, a) => { localOpen = !localOpen; host.Content = PageZiele(); };
            p.Children.Add(head);

            // Reset before building, so a collapsed section leaves BuildDrives with nothing to
            // fill.
            drivePanel = null;
            if (localOpen)
            {
                var note = UI.H();
                note.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 7, Height = 7, Fill = UI.B("Acc"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = UI.AccColor, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9
                    }
                });
                note.Children.Add(UI.M(UI.T("Liegen im selben Raum wie der PC. USB-Festplatten erscheinen beim Anstecken.", 12, "Faint"), 7, 0, 0, 0));
                note.Margin = new Thickness(2, 0, 0, 8);
                p.Children.Add(note);

                drivePanel = new StackPanel();
                // The busy bar stays until the first scan result reaches BuildDrives, which clears
                // the panel.
                drivePanel.Children.Add(UI.M(UI.BusyBar(), 0, 6, 0, 14));
                p.Children.Add(drivePanel);
                // Clearing the signature and passing force=true make the first scan after building
                // this page always render, even if the drives are unchanged.
                driveSig = "";
                RefreshDrives(true);
            }

            return Dock2(Head("Wohin soll gesichert werden?",
                "Am sichersten auf einem Server oder in der Cloud – gern beides."), Scroll(p));
        }

        bool InsideVault(string p)
        {
            // True when p and the vault overlap either way, that is p lies inside the vault or the
            // vault lies inside p; false when no vault is set.
            if (string.IsNullOrEmpty(vault)) return false;
            // Appending a backslash to both makes the prefix test stop at folder boundaries: vault
            // C:\Notes and p C:\Notes2 give C:\Notes\ and C:\Notes2\, neither a prefix of the
            // other, so false; p C:\ is a prefix of the vault, so true.
            var a = vault.TrimEnd('\\') + "\\";
            var b = p.TrimEnd('\\') + "\\";
            return b.StartsWith(a, StringComparison.OrdinalIgnoreCase)
                || a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }

        string Unique(string name)
        {
            // Blank names become 'Ziel'; other names are trimmed.
            name = string.IsNullOrWhiteSpace(name) ? "Ziel" : name.Trim();
            // Names are compared ignoring case across all current targets, disks and others alike.
            var taken = new HashSet<string>(drives.Values.Concat(others).Select(a => a.Name), StringComparer.OrdinalIgnoreCase);
            var n = name;
            int i = 2;
            while (taken.Contains(n)) n = name + " " + (i++);
            return n;
        }

        /// <summary>
        /// Set while a drive scan thread runs; RefreshDrives returns at once while it is set, so
        /// timer ticks never start overlapping scans.
        /// </summary>
        bool driveScan;
        /// <summary>
        /// Whether the local-disk section on the Ziele page is expanded; initialised in the
        /// constructor.
        /// </summary>
        bool localOpen;

        void RefreshDrives(bool force)
        {
            if (driveScan) return;
            driveScan = true;
            new Thread(() =>
            {
                List<LW> all;
                // A failing scan is treated as no drives found, so the panel shows its empty
                // message instead of the exception escaping the background thread.
                try { all = Laufwerke.Alle(); }
                catch { all = new List<LW>(); }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Cleared on the UI thread, the same thread that checks and sets it, so no
                    // lock is needed.
                    driveScan = false;
                    // Eine Karte pro Laufwerk anlegen/abgleichen ist vergleichsweise teuer,
                    // und der Timer feuert alle paar Sekunden – deshalb nur bei Änderung.
                    string sig = string.Join("|", all.Select(x => x.Root + x.VolumeId + (x.Free >> 30)));
                    // The signature joins root, volume id and free space in whole GiB (Free >> 30,
                    // so 500 GiB free gives 500); small changes in free space do not rebuild the
                    // cards, plugging or unplugging a disk does.
                    if (sig == driveSig && !force) return;
                    driveSig = sig;
                    BuildDrives(all);
                }));
            }) { IsBackground = true }.Start();
        }

        void BuildDrives(List<LW> all)
        {
            // Recreates every card from the scan result; checked state is read from drives, so
            // rebuilding loses no choice.
            if (drivePanel == null) return;
            drivePanel.Children.Clear();
            // Upper-cased root of the vault, such as C:\, used to spot the disk that holds the
            // folder.
            string vaultRoot = string.IsNullOrEmpty(vault) ? "" : Path.GetPathRoot(vault).ToUpperInvariant();

            foreach (var lw in all)
            {
                // own marks the vault's disk; its card is disabled unless it was already chosen,
                // so an existing choice can still be removed.
                bool own = lw.Root == vaultRoot;
                bool chosen = drives.ContainsKey(lw.VolumeId);
                var sub = UI.T(own ? "Hier liegt dein Ordner – eine Sicherung gehört auf ein anderes Laufwerk." : "Sicherung im Ordner " + lw.Root + "Tresor-Backup", 12.5, "Dim");
                var title = UI.H(UI.T(lw.Titel, 14.5, "Tx", true));
                // The type tag appears only for disks with a label.
                if (lw.Label.Length > 0) title.Children.Add(UI.M(UI.Tag(lw.Typ, lw.Usb), 8, 0, 0, 0));

                // The meter shows the used fraction: Total 1000 and Free 250 give 0.75; a total of
                // 0 shows an empty meter.
                var meter = UI.Meter(lw.Total > 0 ? 1.0 - (double)lw.Free / lw.Total : 0, 96);
                var place = UI.V(UI.T(UI.Size(lw.Free) + " frei", 12.5, "Dim"), meter);
                ((TextBlock)place.Children[0]).HorizontalAlignment = HorizontalAlignment.Right;

                var card = new ToggleButton
                {
                    Style = UI.S("Card"),
                    IsChecked = chosen,
                    IsEnabled = !own || chosen,
                    Content = UI.Row(
                        UI.Icon(lw.Removable ? "usb" : "hdd", 22, UI.B(own ? "Faint" : "Acc")),
                        UI.V(title, sub),
                        place)
                };
                card.Checked += (s, a) =>
                {
                    // A new disk target stores the relative Pfad 'Tresor-Backup' and is named
                    // after the label, or without one 'USB-Laufwerk E' or 'Laufwerk E' from the
                    // first character of the root, made unique.
                    if (!drives.ContainsKey(lw.VolumeId))
                        drives[lw.VolumeId] = new Ablage
                        {
                            Art = "laufwerk", VolumeId = lw.VolumeId, Bezeichnung = lw.Label,
                            Pfad = "Tresor-Backup",
                            Name = Unique(lw.Label.Length > 0 ? lw.Label : (lw.Usb ? "USB-Laufwerk " : "Laufwerk ") + lw.Root.Substring(0, 1))
                        };
                    Say("", false);
                };
                // Unchecking drops the target from drives; checking again creates a fresh entry.
                card.Unchecked += (s, a) => drives.Remove(lw.VolumeId);
                drivePanel.Children.Add(card);
            }

            // Laufwerke mit gespeicherten Daten, die gerade nicht angesteckt sind
            foreach (var a in drives.Values.Where(x => all.All(d => d.VolumeId != x.VolumeId)).ToList())
            {
                // Chosen disks missing from the scan still get a checked card so they can be
                // removed from the list.
                var card = new ToggleButton
                {
                    Style = UI.S("Card"),
                    IsChecked = true,
                    Content = UI.Row(
                        UI.Icon("hdd", 22, UI.B("Faint")),
                        UI.V(UI.H(UI.T(a.Name, 14.5, "Tx", true), UI.M(UI.Tag("nicht angesteckt"), 8, 0, 0, 0)),
                             UI.T("Wird gesichert, sobald es angesteckt ist.", 12.5, "Dim")))
                };
                card.Unchecked += (s, x) => drives.Remove(a.VolumeId);
                drivePanel.Children.Add(card);
            }
            // Reached only when no disk was found and none is chosen.
            if (drivePanel.Children.Count == 0)
                drivePanel.Children.Add(UI.Panel(UI.Dim("Kein weiteres Laufwerk gefunden.")));
        }

        // ---- Seite 3: Passwort -------------------------------------------

        FrameworkElement PagePasswort()
        {
            var p = new StackPanel();

            // Vorab: erst klären, ob es schon eine Sicherung gibt – das bestimmt, ob nach einem
            // neuen Passwort gefragt wird.
            if (!probed)
            {
                // The first visit only shows progress and starts the check; the real form is built
                // on a later call once probed is true.
                p.Children.Add(UI.M(UI.BusyBar(), 0, 8, 0, 10));
                p.Children.Add(UI.Dim("Prüfe, ob auf deinen Zielen schon eine Sicherung liegt …"));
                // Next stays disabled until the check finishes, so the page cannot be left forward
                // before repoExists is known.
                next.IsEnabled = false;
                // Targets are collected on the UI thread, so the worker only reads its own list.
                var targets = Targets();
                new Thread(() =>
                {
                    bool exists = false;
                    foreach (var t in targets)
                    {
                        try
                        {
                            // Targets that are not connected are skipped, an exception on one
                            // target is logged and the next is tried, and the loop ends at the
                            // first target for which Restic.WrongPw reports true.
                            if (t.Angeschlossen())
                            {
                                // Ohne Passwort reicht schon: wird es abgelehnt, existiert die Sicherung.
                                var r = Restic.Run(t, "probe-ohne-passwort", "cat", "config");
                                if (Restic.WrongPw(r)) { exists = true; break; }
                            }
                        }
                        catch (Exception ex) { Log.W("Prüfung " + t.Name + ": " + ex.Message); }
                    }
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The result is stored on the UI thread, and the page is rebuilt only if
                        // it is still shown; otherwise the form appears when the user returns.
                        probed = true;
                        repoExists = exists;
                        next.IsEnabled = true;
                        if (pages[page] == "Passwort") host.Content = PagePasswort();
                    }));
                }) { IsBackground = true }.Start();
                return Dock2(Head("Passwort für die Verschlüsselung", "Einen Moment …"), p);
            }

            // pw2 is created even for an existing repository but only placed on the page for a new
            // one, and Validate then reads only pw1.
            pw1 = new PasswordBox();
            pw2 = new PasswordBox();
            p.Children.Add(UI.M(UI.Dim("Passwort"), 0, 0, 0, 5));
            p.Children.Add(pw1);

            // Strength meter, confirmation box and warning appear only when a new password is
            // being chosen.
            if (!repoExists)
            {
                var meter = new Border { Height = 4, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = 0, Background = UI.B("Red") };
                var meterT = UI.T("", 12, "Faint");
                var track = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = UI.B("Card2"), Child = meter, Margin = new Thickness(0, 8, 0, 4) };
                p.Children.Add(track);
                p.Children.Add(meterT);

                pw1.PasswordChanged += (s, a) =>
                {
                    // One point each for a length of at least 10, 14 and 20, for mixing digits and
                    // letters, and for any other character; capped at 4 and forced to 0 below 10
                    // characters.
                    string v = pw1.Password;
                    int sc = 0;
                    if (v.Length >= 10) sc++;
                    if (v.Length >= 14) sc++;
                    if (v.Length >= 20) sc++;
                    if (v.Any(char.IsDigit) && v.Any(char.IsLetter)) sc++;
                    if (v.Any(c => !char.IsLetterOrDigit(c))) sc++;
                    // Example: 'abcdefghij1' has 11 characters with letters and digits, so sc = 2,
                    // giving an amber bar at 3/5 of the track and 'Gut'; any 9-character input
                    // scores 0, a red bar at 1/5 and 'Mindestens 10 Zeichen'.
                    sc = v.Length < 10 ? 0 : Math.Min(4, sc);
                    // Width is (sc + 1) / 5 of the track, full at sc = 4; an empty box gives 0,
                    // and Math.Max keeps a 4-pixel stub visible.
                    meter.Width = Math.Max(4, track.ActualWidth * (v.Length == 0 ? 0 : (sc + 1) / 5.0));
                    meter.Background = UI.B(sc <= 1 ? "Red" : (sc == 2 ? "Amb" : "Acc"));
                    meterT.Text = v.Length == 0 ? "" : (v.Length < 10 ? "Mindestens 10 Zeichen" : (sc <= 1 ? "Geht so" : (sc == 2 ? "Gut" : "Stark")));
                };

                p.Children.Add(UI.M(UI.Dim("Nochmal zur Kontrolle"), 0, 10, 0, 5));
                p.Children.Add(pw2);

                var warn = UI.Panel(UI.Row(UI.Icon("lock", 20, UI.B("Amb")),
                    UI.T("Ohne dieses Passwort kann niemand die Sicherung öffnen – auch du nicht. Speichere es zusätzlich im Passwort-Manager.", 13, "Tx")));
                warn.Margin = new Thickness(0, 16, 0, 0);
                p.Children.Add(warn);
            }

            // Focus is queued at Input priority so it runs after the new page is in the visual
            // tree; the local copy keeps the box of this render.
            var focus = pw1;
            Dispatcher.BeginInvoke(new Action(() => focus.Focus()), System.Windows.Threading.DispatcherPriority.Input);

            return Dock2(Head("Passwort für die Verschlüsselung", repoExists
                ? "Auf einem Ziel liegt schon eine Sicherung. Gib das Passwort ein, mit dem sie angelegt wurde."
                : "Damit wird alles verschlüsselt, bevor es den PC verlässt."), p);
        }

        // ---- Seite 4: Sicherung ------------------------------------------

        FrameworkElement PageSicherung()
        {
            // Every control writes straight into e; nothing is stored until Finish calls
            // Speichern.
            var p = new StackPanel();

            p.Children.Add(UI.Section("Wann"));
            var when = new StackPanel();
            // Rebuilds the timing rows for the current schedule: one hour stepper (0 to 23) for
            // 'taeglich', otherwise a quiet-time stepper in minutes and a minimum-interval stepper
            // in hours.
            Action buildWhen = () =>
            {
                when.Children.Clear();
                if (e.Zeitplan == "taeglich")
                {
                    when.Children.Add(Line("Ab Uhrzeit", "War der PC aus, wird beim nächsten Start nachgeholt.", Stepper(e.Uhrzeit, 0, 23, 1, "Uhr", null, v => e.Uhrzeit = v)));
                }
                else
                {
                    // Quiet time ranges from 1 to 240 minutes, the minimum interval from 1 to 168
                    // hours, one week.
                    when.Children.Add(Line("Warten nach Änderung", "Gesichert wird, wenn so lange Ruhe ist.", Stepper(e.Wartezeit, 1, 240, 1, "Min.", null, v => e.Wartezeit = v)));
                    when.Children.Add(Line("Höchstens alle", "Auch bei vielen Änderungen nicht öfter.", Stepper(e.Stunden, 1, 168, 1, "Std.", null, v => e.Stunden = v)));
                }
            };
            buildWhen();
            // Index 1 means 'taeglich'; any other stored value shows as index 0 and is written as
            // 'aenderung' once the segment is clicked.
            var seg = UI.Seg(new[] { "Nach Änderungen", "Einmal am Tag" }, e.Zeitplan == "taeglich" ? 1 : 0,
                i => { e.Zeitplan = i == 1 ? "taeglich" : "aenderung"; buildWhen(); });
            var battery = new CheckBox { Style = UI.S("Switch"), Content = "Im Akkubetrieb nicht automatisch sichern", IsChecked = e.NichtAufAkku, Margin = new Thickness(0, 8, 0, 2) };
            // The switch writes its state to e.NichtAufAkku in both directions.
            battery.Checked += (s, a) => e.NichtAufAkku = true; battery.Unchecked += (s, a) => e.NichtAufAkku = false;
            p.Children.Add(UI.Panel(UI.V(UI.M(seg, 0, 0, 0, 6), when, battery)));

            p.Children.Add(UI.Section("Wie lange behalten"));
            var sum = UI.T("", 12.5, "Acc");
            sum.TextWrapping = TextWrapping.Wrap;
            sum.Margin = new Thickness(0, 8, 0, 0);
            // Refreshes the summary line after each retention stepper change.
            Action upd = () => sum.Text = KeepSummary();
            // Each retention count can go down to 0, shown as 'aus'; the limits are 100 snapshots,
            // 365 days, 104 weeks, 120 months and 50 years.
            var keep = UI.V(
                Line("Letzte Stände", "Die neuesten Sicherungen, egal wann.", Stepper(e.Letzte, 0, 100, 1, "", "aus", v => { e.Letzte = v; upd(); })),
                Line("Tage", "Pro Tag der letzte Stand.", Stepper(e.TageBehalten, 0, 365, 1, "", "aus", v => { e.TageBehalten = v; upd(); })),
                Line("Wochen", "Pro Woche der letzte Stand.", Stepper(e.Wochen, 0, 104, 1, "", "aus", v => { e.Wochen = v; upd(); })),
                Line("Monate", "Pro Monat der letzte Stand.", Stepper(e.Monate, 0, 120, 1, "", "aus", v => { e.Monate = v; upd(); })),
                Line("Jahre", "Pro Jahr der letzte Stand.", Stepper(e.Jahre, 0, 50, 1, "", "aus", v => { e.Jahre = v; upd(); })),
                sum);
            upd();
            p.Children.Add(UI.Panel(keep));

            p.Children.Add(UI.Section("Was nicht"));
            var tb = new TextBox { Text = ausnahmen };
            // Keeps only the raw text; Finish parses it.
            tb.TextChanged += (s, a) => ausnahmen = tb.Text;
            // The size limit runs from 0 to 10000 MB in steps of 10, with 0 shown as 'aus'.
            var exc = UI.V(UI.M(UI.T("Ordner und Dateien, mit Komma getrennt, relativ zum Wissensordner.", 12.5, "Dim"), 0, 0, 0, 6),
                tb,
                UI.M(Line("Größere Dateien auslassen", "Zum Beispiel große Videos.", Stepper(e.GroesseMB, 0, 10000, 10, "MB", "aus", v => e.GroesseMB = v)), 0, 8, 0, 0));
            p.Children.Add(UI.Panel(exc));

            p.Children.Add(UI.Section("Wie"));
            // Stored 'max' shows as index 1, 'off' as 2 and anything else as 0, which is written
            // back as 'auto' when clicked.
            var segC = UI.Seg(new[] { "Normal", "Stark", "Aus" },
                e.Komprimierung == "max" ? 1 : e.Komprimierung == "off" ? 2 : 0,
                i => e.Komprimierung = i == 2 ? "off" : (i == 1 ? "max" : "auto"));
            // Stored 'woche' shows as index 1, 'monat' as 2 and anything else as 0, written back
            // as 'nie'.
            var segV = UI.Seg(new[] { "Nie", "Wöchentlich", "Monatlich" },
                e.Pruefen == "woche" ? 1 : e.Pruefen == "monat" ? 2 : 0,
                i => e.Pruefen = i == 2 ? "monat" : (i == 1 ? "woche" : "nie"));
            var how = UI.V(
                Line("Komprimierung", "Stark spart Platz, braucht etwas länger.", segC),
                Line("Sicherung prüfen", "Liest dabei 5 % der Daten zurück.", segV));
            p.Children.Add(UI.Panel(how));

            return Dock2(Head("Sicherung", "Wann, wie lange und was gesichert wird."), Scroll(p));
        }

        /// <summary>Fasst zusammen, was die Staffel mit den gewählten Zahlen hält.</summary>
        string KeepSummary()
        {
            // Builds the German sentence from the five retention counts, leaving out counts of 0
            // and using singular forms for 1.
            var parts = new List<string>();
            if (e.Letzte > 0) parts.Add("die letzten " + e.Letzte + (e.Letzte == 1 ? " Stand" : " Stände"));
            if (e.TageBehalten > 0) parts.Add(e.TageBehalten == 1 ? "1 Tag" : e.TageBehalten + " Tage");
            if (e.Wochen > 0) parts.Add(e.Wochen == 1 ? "1 Woche" : e.Wochen + " Wochen");
            if (e.Monate > 0) parts.Add(e.Monate == 1 ? "1 Monat" : e.Monate + " Monate");
            if (e.Jahre > 0) parts.Add(e.Jahre == 1 ? "1 Jahr" : e.Jahre + " Jahre");
            // All five at 0 yield this fixed sentence.
            if (parts.Count == 0) return "Alles aus: es bleibt nur der neueste Stand.";

            // Joins with commas and 'und' before the last part, for example 'die letzten 3 Stände,
            // 7 Tage und 4 Wochen'.
            string desc = parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " und " + parts[parts.Count - 1];
            // Approximate reach in days from the longest rule, counting 7 days per week, 31 per
            // month and 366 per year; Letzte does not count. Example: Tage 7, Wochen 4, Monate 12
            // gives max(7, 28, 372) = 372.
            int span = Math.Max(e.TageBehalten, Math.Max(e.Wochen * 7, Math.Max(e.Monate * 31, e.Jahre * 366)));
            // 372 is at least 366, so it reads 'reicht etwa 1 Jahr zurück'; 70 days give 70 / 31 =
            // 2 Monate; 30 days give 30 / 7 = 4 Wochen; under 14 days, or with only Letzte set,
            // the sentence ends with a period. Integer division rounds down.
            string time = span >= 366 ? " – reicht etwa " + (span / 366 == 1 ? "1 Jahr" : span / 366 + " Jahre") + " zurück."
                : span >= 62 ? " – reicht etwa " + span / 31 + " Monate zurück."
                : span >= 14 ? " – reicht etwa " + span / 7 + " Wochen zurück."
                : ".";
            return "Behalten: " + desc + time;
        }

        // ---- Seite 5: Programm -------------------------------------------

        FrameworkElement PageProgramm()
        {
            var p = new StackPanel();

            p.Children.Add(UI.Section("Start"));
            // Only the field changes here; Finish applies it.
            var auto = new CheckBox { Style = UI.S("Switch"), Content = "Mit Windows starten", IsChecked = autostart };
            auto.Checked += (s, a) => autostart = true;
            auto.Unchecked += (s, a) => autostart = false;
            // Writes e.AutoUpdate directly in both directions.
            var upd = new CheckBox { Style = UI.S("Switch"), Content = "Automatisch aktualisieren", IsChecked = e.AutoUpdate };
            upd.Checked += (s, a) => e.AutoUpdate = true;
            upd.Unchecked += (s, a) => e.AutoUpdate = false;
            p.Children.Add(UI.Panel(UI.V(auto, UI.M(new Border { Height = 1, Background = UI.B("Bd") }, 0, 12, 0, 12),
                upd, UI.M(UI.T("Neue Versionen kommen von updates.example, sind digital unterschrieben und werden still installiert, wenn gerade nichts gesichert wird.", 12.5, "Dim"), 0, 4, 0, 0))));

            p.Children.Add(UI.Section("Passwort"));
            var shown = UI.Mono("••••••••••••", 15, "Tx"); shown.VerticalAlignment = VerticalAlignment.Center; shown.TextWrapping = TextWrapping.Wrap;
            var show = UI.IconBtn("lock", "Anzeigen", "30 Sekunden lang anzeigen");
            // The revealed password is masked again 30 seconds after the last click, because each
            // click stops and restarts this timer.
            var hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            hide.Tick += (s, a) => { hide.Stop(); shown.Text = "••••••••••••"; };
            // A null from Pw.TryLoad shows 'nicht lesbar' instead of the password.
            show.Click += (s, a) => { var v = Pw.TryLoad(); shown.Text = v ?? "nicht lesbar"; hide.Stop(); hide.Start(); };
            // Stops a pending mask timer when the window unloads.
            Unloaded += (s, a) => hide.Stop();
            var chg = UI.IconBtn("edit", "Ändern …"); chg.Margin = new Thickness(8, 0, 0, 0);
            chg.Click += (s, a) =>
            {
                // The dialog gets the current target list, including targets chosen in this window
                // but not yet saved.
                var w = new PasswortWindow(Targets()) { Owner = this };
                w.ShowDialog();
                // After a change the field is masked again, so a value revealed earlier does not
                // stay on screen.
                if (w.Changed) { shown.Text = "••••••••••••"; Say("Passwort geändert.", false); }
            };
            p.Children.Add(UI.Panel(UI.V(
                UI.Row(UI.Icon("lock", 20, UI.B("Acc")), shown, UI.H(show, chg)),
                UI.M(UI.T("Ohne dieses Passwort lässt sich keine Sicherung öffnen. Bewahre es zusätzlich im Passwort-Manager auf.", 12.5, "Dim"), 32, 8, 0, 0))));

            p.Children.Add(UI.Section("Claude und andere KI-Programme"));
            var cl = new CheckBox { Style = UI.S("Switch"), Content = "Für Claude Code freigeben", IsEnabled = false, VerticalAlignment = VerticalAlignment.Center };
            var clState = UI.T("Wird geprüft …", 12.5, "Dim");
            clState.TextWrapping = TextWrapping.Wrap;
            // loading suppresses the Checked and Unchecked handlers while the initial state is set
            // from the background check, so setting IsChecked there does not itself start
            // SetClaude.
            bool loading = true;
            cl.Checked += (s, a) => { if (!loading) SetClaude(cl, clState, true); };
            cl.Unchecked += (s, a) => { if (!loading) SetClaude(cl, clState, false); };
            // Looks for the tool with Werkzeug.FindClaude and asks it for the 'tresor-backup'
            // entry; exit code 0 counts as enabled, any exception or other code as disabled.
            new Thread(() =>
            {
                string claude = Werkzeug.FindClaude();
                bool on = false;
                if (claude != null)
                {
                    try { string output; on = Werkzeug.RunHidden(claude, "mcp get tresor-backup", out output, 30000) == 0; }
                    catch { }
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    cl.IsChecked = on;
                    loading = false;
                    // The switch stays disabled when the tool is not found.
                    cl.IsEnabled = claude != null;
                    clState.Text = claude == null ? "Claude Code ist auf diesem PC nicht installiert."
                        : on ? "Claude kann deine Sicherungen lesen, aber nichts ändern oder löschen."
                        : "Claude hat keinen Zugriff auf deine Sicherungen.";
                }));
            }) { IsBackground = true }.Start();
            var copy = UI.IconBtn("copy", "Einstellung kopieren", "Für Claude Desktop, Cursor und andere Programme mit MCP");
            copy.Click += (s, a) =>
            {
                // Escapes backslashes and quotes so the path is valid inside a JSON string, for
                // example C:\Apps\x.exe becomes C:\\Apps\\x.exe.
                string exe = System.Windows.Forms.Application.ExecutablePath.Replace("\\", "\\\\").Replace("\"", "\\\"");
                // The snippet registers this executable under 'tresor-backup' with the single
                // argument --mcp.
                string json = "{\n  \"mcpServers\": {\n    \"tresor-backup\": {\n      \"command\": \"" + exe + "\",\n      \"args\": [\"--mcp\"]\n    }\n  }\n}";
                try
                {
                    // Clipboard.SetText throws when another process holds the clipboard; the catch
                    // turns that into a red retry hint.
                    Clipboard.SetText(json);
                    Say("Kopiert. In die MCP-Einstellungen des Programms einfügen.", false);
                }
                catch { Say("Zwischenablage gerade belegt – bitte nochmal.", true); }
            };
            p.Children.Add(UI.Panel(UI.V(cl, UI.M(clState, 0, 4, 0, 0), UI.M(new Border { Height = 1, Background = UI.B("Bd") }, 0, 12, 0, 12),
                UI.Row(UI.Icon("terminal", 20, UI.B("Acc")),
                    UI.V(UI.T("Andere KI-Programme", 14, "Tx", true), UI.T("Nur lesen, über MCP. Einstellung kopieren und dort einfügen.", 12.5, "Dim")),
                    copy))));

            p.Children.Add(UI.Section("Info"));
            var log = UI.IconBtn("edit", "Protokoll öffnen");
            // Opens the log in Notepad only if the file exists; otherwise the click does nothing.
            log.Click += (s, a) => { if (File.Exists(Cfg.LogFile)) Process.Start("notepad.exe", "\"" + Cfg.LogFile + "\""); };
            var ver = UI.T("Version " + Cfg.Version, 12.5, "Faint");
            ver.VerticalAlignment = VerticalAlignment.Center;
            ver.Margin = new Thickness(12, 0, 0, 0);
            var lic = UI.IconBtn("edit", "Lizenzen", "Tresor-Backup nutzt restic (BSD-2-Lizenz) zum Verschlüsseln.");
            lic.Margin = new Thickness(8, 0, 0, 0);
            // The license text is looked up in Cfg.Dir; a missing file makes the button do
            // nothing.
            string licFile = Path.Combine(Cfg.Dir, "LIZENZ-restic.txt");
            lic.Click += (s, a) => { if (File.Exists(licFile)) Process.Start("notepad.exe", "\"" + licFile + "\""); };
            p.Children.Add(UI.M(UI.H(log, lic, ver), 0, 0, 0, 4));

            return Dock2(Head("Programm", "Start, Updates, Passwort und Zugriff für KI-Programme."), Scroll(p));
        }

        /// <summary>Trägt den MCP-Server in die Einstellungen von Claude Code ein (oder nimmt ihn heraus).</summary>
        void SetClaude(CheckBox cl, TextBlock state, bool on)
        {
            // The switch stays locked until the worker reports back, so a second toggle cannot
            // start while the first runs.
            cl.IsEnabled = false;
            state.Text = on ? "Wird freigegeben …" : "Freigabe wird entfernt …";
            state.Foreground = UI.B("Dim");
            // Read on the UI thread and passed to Werkzeug.ClaudeMcp together with the on or off
            // flag.
            string exe = System.Windows.Forms.Application.ExecutablePath;
            new Thread(() =>
            {
                string msg; bool ok;
                // An exception counts as a failed call, with its message as the reason.
                try { ok = Werkzeug.ClaudeMcp(on, exe, out msg); }
                catch (Exception ex) { ok = false; msg = ex.Message; }
                // The outcome is logged in both cases before the UI is touched.
                Log.W("Claude-Freigabe " + (on ? "an" : "aus") + ": " + (ok ? "ok" : msg));
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    cl.IsEnabled = true;
                    if (ok)
                    {
                        state.Text = on ? "Freigegeben. Claude Code neu starten, damit es die Sicherungen sieht." : "Freigabe entfernt.";
                    }
                    else
                    {
                        // Error messages are cut to their first 120 characters so the status line
                        // stays short.
                        state.Text = "Hat nicht geklappt: " + (msg.Length > 120 ? msg.Substring(0, 120) : msg);
                        state.Foreground = UI.B("Red");
                    }
                }));
            }) { IsBackground = true }.Start();
        }

        static FrameworkElement Line(string title, string hint, FrameworkElement control)
        {
            // Two columns: title and optional hint take the remaining width, the control sits on
            // the right at its natural width.
            var g = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var txt = UI.V(UI.T(title, 14, "Tx"));
            if (hint != null) txt.Children.Add(UI.T(hint, 12, "Faint"));
            txt.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(txt);
            control.VerticalAlignment = VerticalAlignment.Center;
            control.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(control, 1);
            g.Children.Add(control);
            return g;
        }

        static FrameworkElement Stepper(int value, int min, int max, int step, string unit, string zeroText, Action<int> set)
        {
            // With zeroText set, 0 is shown as that text, for example 'aus', in the faint color.
            Func<int, string> fmt = x => (x == 0 && zeroText != null) ? zeroText : x.ToString();
            var val = UI.T(fmt(value), 14.5, "Tx", true);
            val.Width = 46;
            val.TextAlignment = TextAlignment.Center;
            val.VerticalAlignment = VerticalAlignment.Center;
            var minus = UI.Btn("−"); var plus = UI.Btn("+");
            foreach (var b in new[] { minus, plus })
            {
                b.Padding = new Thickness(0);
                b.Width = 30;
                b.Height = 30;
            }

            // The current value lives in this closure, separate from the caller's field, and is
            // reported through set on every change.
            int v = value;
            Action<int> go = d =>
            {
                // Clamps to min..max and does nothing when the value would not change: at 0 with
                // min 0, minus calls no callback; at 9995 with max 10000 and step 10, plus gives
                // 10000.
                int x = Math.Max(min, Math.Min(max, v + d));
                if (x == v) return;
                v = x;
                val.Text = fmt(v);
                val.Foreground = UI.B(v == 0 && zeroText != null ? "Faint" : "Tx");
                set(v);
            };
            if (value == 0 && zeroText != null) val.Foreground = UI.B("Faint");
            minus.Click += (s, a) => go(-step);
            plus.Click += (s, a) => go(+step);

            var p = UI.H(minus, val, plus);
            // The unit label is 34 wide plus an 8 margin, matching the 42-wide spacer used without
            // a unit, so all stepper rows line up.
            if (!string.IsNullOrEmpty(unit))
            {
                var u = UI.T(unit, 13, "Dim"); u.VerticalAlignment = VerticalAlignment.Center; u.Width = 34; u.Margin = new Thickness(8, 0, 0, 0);
                p.Children.Add(u);
            }
            else
            {
                // gleiche Breite wie „Uhr“, damit die Spalten zusammenstehen
                p.Children.Add(new Border { Width = 42 });
            }
            return p;
        }

        // ---- add targets ---------------------------------------------------

        List<Ablage> Targets() => drives.Values.Concat(others).ToList();

        // ---- validation / save ---------------------------------------------

        /// <summary>
        /// Prüft eine Seite, bevor man sie verlässt.
        /// </summary>
        bool Validate(int p)
        {
            // Returns false and explains why through Say when the page is not ready; pages without
            // rules always pass.
            switch (pages[p])
            {
                case "Ordner":
                    if (string.IsNullOrEmpty(vault) || !Directory.Exists(vault))
                    { Say("Bitte einen Ordner auswählen.", true); return false; }
                    // Requires a drive-letter path such as D:\Notizen; a network path like
                    // \\server\share fails because its second character is not a colon.
                    if (vault.Length < 3 || vault[1] != ':')
                    { Say("Der Ordner muss auf einem Laufwerk dieses PCs liegen.", true); return false; }
                    return true;

                case "Ziele":
                    // At least one target of any kind must be chosen.
                    if (Targets().Count == 0) { Say("Bitte mindestens ein Ziel auswählen.", true); return false; }
                    // A chosen disk currently mounted at the vault's root is rejected; disks that
                    // are not plugged in, where FindVolume returns null, pass.
                    string vr = Path.GetPathRoot(vault).ToUpperInvariant();
                    foreach (var t in drives.Values)
                    {
                        var dl = Laufwerke.FindVolume(t.VolumeId);
                        if (dl != null && dl.ToUpperInvariant() == vr)
                        { Say("„" + t.Name + "“ ist das Laufwerk deines Ordners.", true); return false; }
                    }
                    // Folder targets, cloud ones included, must not overlap the vault in either
                    // direction (see InsideVault).
                    foreach (var x in others.Where(x => x.Art == "ordner"))
                        if (InsideVault(x.Pfad)) { Say("„" + x.Name + "“ liegt im Wissensordner.", true); return false; }
                    return true;

                case "Passwort":
                    // Fails without a message until the form exists and the probe has finished.
                    if (pw1 == null || !probed) return false;
                    if (repoExists)
                    {
                        // For an existing repository any non-empty password passes here; whether
                        // it is right only shows in Finish.
                        if (pw1.Password.Length == 0) { Say("Bitte das Passwort eingeben.", true); return false; }
                        return true;
                    }
                    // A new password needs at least 10 characters, and both boxes must match.
                    if (pw1.Password.Length < 10) { Say("Mindestens 10 Zeichen.", true); return false; }
                    if (pw1.Password != pw2.Password) { Say("Die beiden Eingaben stimmen nicht überein.", true); return false; }
                    return true;
            }
            return true;
        }

        /// <summary>„Weiter“: von der letzten Seite aus wird alles geprüft und gespeichert.</summary>
        void Next()
        {
            // Ignored while Finish is working in the background.
            if (Busy) return;
            if (!Validate(page)) return;
            // In the wizard every page but the last simply advances.
            if (Wizard && page < pages.Count - 1) { Show(page + 1); return; }

            // On the last wizard page, and on any settings page, all pages are checked in order
            // and the first failing one is shown; Validate runs a second time because Show clears
            // the message the first call wrote.
            for (int i = 0; i < pages.Count; i++)
                if (!Validate(i)) { Show(i); Validate(i); return; }
            // Reached only when every page passes.
            Finish();
        }

        void Finish()
        {
            var targets = Targets();
            try
            {
                // Server targets are handled on the UI thread first: SshSetup.PublicKey is called
                // for each, and EnsureHost returning false ends Finish with nothing saved.
                foreach (var t in targets.Where(x => x.IstServer))
                {
                    SshSetup.PublicKey();
                    if (!SshSetup.EnsureHost(this, t)) return;
                }
            }
            catch (Exception ex) { Say(ex.Message, true); return; }

            // The password entered in this window in wizard mode, otherwise the stored one; a null
            // from Pw.TryLoad stops here.
            string pw = needPw ? pw1.Password : Pw.TryLoad();
            if (pw == null) { Say("Gespeichertes Passwort nicht lesbar.", true); return; }

            // Busy, the disabled buttons and the busy bar block a second Finish until the worker
            // reports back.
            Busy = true;
            next.IsEnabled = false; back.IsEnabled = false;
            busyHost.Content = UI.M(UI.BusyBar(), 0, 12, 0, 0);
            Say("Ziele werden vorbereitet …", false);

            // Targets are prepared in turn on a background thread: unplugged ones become warnings,
            // Restic.Prepare returns null on success or a message otherwise, and a message
            // starting with 'Falsches' ends the loop as fatal.
            new Thread(() =>
            {
                string fatal = null;
                var warn = new List<string>();
                int ok = 0;
                foreach (var t in targets)
                {
                    if (!t.Angeschlossen()) { warn.Add(t.Name + ": nicht angesteckt"); continue; }
                    string why = null;
                    // An exception becomes a warning naming the target.
                    try { why = Restic.Prepare(t, pw); } catch (Exception ex) { why = t.Name + ": " + ex.Message; }
                    if (why == null) ok++;
                    else if (why.StartsWith("Falsches")) { fatal = why; break; }
                    else warn.Add(why);
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Controls are re-enabled in every outcome before deciding whether to save.
                    Busy = false;
                    next.IsEnabled = true; back.IsEnabled = true;
                    busyHost.Content = null;
                    // A fatal result keeps the window open with the error and saves nothing.
                    if (fatal != null)
                    {
                        Say(fatal + " Diese Sicherung wurde mit einem anderen Passwort angelegt.", true);
                        return;
                    }
                    // If no target could be prepared, the user chooses between saving anyway and
                    // going back; with at least one success it saves without asking.
                    if (ok == 0 && !Dlg.Ask(this, "Kein Ziel erreichbar",
                        "Gerade ist kein Ziel erreichbar:\n\n" + string.Join("\n", warn) +
                        "\n\nTrotzdem speichern? Gesichert wird, sobald ein Ziel erreichbar ist.", "Speichern", "Zurück"))
                    { Say("", false); return; }

                    // The password is stored only when it was entered in this window.
                    if (needPw) { Pw.Save(pw); Log.W("Passwort gespeichert (Windows-verschlüsselt)"); }
                    // Trailing backslashes are dropped from the folder path.
                    e.Wissensordner = vault.TrimEnd('\\');
                    // Targets are stored in the order of Targets(): disks first, then all others.
                    e.Ablagen = targets;
                    e.Normalize();
                    // Exclusions are split at commas, trimmed, given forward slashes and stripped
                    // of outer slashes, then empty and repeated entries dropped: ' Bilder\ ,
                    // /Archiv/alt/ , Bilder' becomes Bilder and Archiv/alt. This assignment comes
                    // after Normalize.
                    e.Ausnahmen = (ausnahmen ?? "").Split(',').Select(x => x.Trim().Replace('\\', '/').Trim('/')).Where(x => x.Length > 0).Distinct().ToList();
                    e.Speichern();
                    // Autostart is applied only after the settings have been written.
                    App.SetAutostart(autostart);
                    Log.W("Einstellungen gespeichert: " + e.Wissensordner + " -> " + string.Join(", ", e.Ablagen.Select(x => x.Name)));
                    // Result is set just before closing, so only a completed save hands settings
                    // back.
                    Result = e;
                    Close();
                }));
            }) { IsBackground = true }.Start();
        }

        // ---- Ziele hinzufügen ----------------------------------------------

        void AddServer()
        {
            var w = new ServerWindow(null) { Owner = this };
            w.ShowDialog();
            // A cancelled dialog adds nothing.
            if (w.Results == null) return;
            // Results matching an existing server target by Server and Pfad are skipped; the rest
            // get unique names and are appended.
            foreach (var r in w.Results)
                if (!others.Any(x => x.IstServer && x.Server == r.Server && x.Pfad == r.Pfad))
                { r.Name = Unique(r.Name); others.Add(r); }
            // Rebuilds the page so the new rows appear.
            host.Content = PageZiele();
        }

        void AddFolder()
        {
            string dir = FolderPicker.Pick(this, "Ordner für die Sicherung wählen (z. B. auf dem NAS)", null);
            if (dir == null) return;
            // A folder overlapping the vault is refused with a message and not added.
            if (InsideVault(dir)) { Say("Dieser Ordner liegt in deinem Wissensordner – bitte einen anderen wählen.", true); return; }
            // The name is the last path segment, or 'Netzwerk' when the trimmed path has none,
            // passed through Unique.
            others.Add(new Ablage { Art = "ordner", Pfad = dir, Name = Unique(Path.GetFileName(dir.TrimEnd('\\')).Length > 0 ? Path.GetFileName(dir.TrimEnd('\\')) : "Netzwerk") });
            host.Content = PageZiele();
        }
    }
}
