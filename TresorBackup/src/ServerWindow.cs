/*
 * Dialog for entering or editing an SFTP backup destination: name, address, port, user and one or
 * more server folders. It shows a ready shell command, filled in with this PC's public key, that
 * the user copies to the server to create the user and folders and authorize the key. The test
 * button validates the fields, confirms the host key and runs a restic probe on a background
 * thread. If the server answered, it also lists the server's disks via df, and ticking disk cards
 * rewrites the folder field. On accept, Read turns the fields into one Ablage per distinct folder,
 * stored in Results before the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TresorBackup
{
    // Nur für SFTP-Ablagen; ohne übergebene Ablage wird eine neue angelegt.
    class ServerWindow : TresorWindow
    {
        /// <summary>
        /// Assigned only by the accept button, from Read after the host check; any other way of
        /// closing leaves it unassigned, so callers can tell cancel from accept.
        /// </summary>
        public List<Ablage> Results;

        // Von der SFTP-Probe gefundene Festplatten (für die Platten-Auswahl)
        public class Disk
        {
            public string Dev;
            public string Mount;
            /// <summary>
            /// Bytes: df reports 1024-byte blocks, and ServerDisks multiplies Total and Free by
            /// 1024.
            /// </summary>
            public long Total;
            public long Free;
        }

        Button test;
        Button ok;
        readonly TextBox name = new TextBox();
        readonly TextBox server = new TextBox();
        readonly TextBox port = new TextBox();
        readonly TextBox user = new TextBox();
        readonly TextBox path = new TextBox();
        readonly TextBlock result = UI.T("", 13, "Dim", false);
        readonly StackPanel disks = new StackPanel();
        /// <summary>
        /// Holds DiskTarget strings in the order they were ticked; while it is non-empty, the
        /// folder field is generated from it and locked.
        /// </summary>
        readonly List<string> chosen = new List<string>();   // angehakte Festplatten (Mehrfachauswahl)
        /// <summary>
        /// Last non-empty probe result, used by DiskLabel to name destinations after their mount
        /// point; a later probe that finds nothing leaves it unchanged, because ShowDisks returns
        /// before assigning it.
        /// </summary>
        List<Disk> lastDisks = new List<Disk>();
        public ServerWindow(Ablage a) : base(a == null ? "Server hinzufügen" : "Server bearbeiten", 540)
        {
            // Defaults for a new destination; Port is not set here, so its value comes from Ablage
            // itself.
            if (a == null) a = new Ablage { Name = "Server", Benutzer = "tresorbackup", Pfad = "/srv/tresor-backup" };
            name.Text = a.Name;
            server.Text = a.Server;
            port.Text = a.Port.ToString();
            user.Text = a.Benutzer;
            path.Text = a.Pfad;

            // Three columns: name and user on the left, address and folder wider (1.6 star), and a
            // fixed 80 px column for the port.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition());
            Add(g, "Name", name, 0, 0, 1);
            Add(g, "Adresse (IP oder Name)", server, 0, 1, 1);
            Add(g, "Port", port, 0, 2, 1);
            Add(g, "Benutzer", user, 1, 0, 1);
            // The folder spans columns 1 and 2 of the second row, so it is as wide as address plus
            // port.
            Add(g, "Ordner auf dem Server", path, 1, 1, 2);

            // Befehl für den Server – fertig ausgefüllt, kopieren und einfügen.
            // Der eigene Schlüssel steht schon drin: kein Abtippen, keine kryptischen Formate.
            string key; bool keyOk = false;
            // If the key cannot be read, the error text takes its place, so the box and tooltip
            // show it; the copy button then shows the error instead of copying it.
            try { key = SshSetup.PublicKey(); keyOk = true; } catch (Exception ex) { key = ex.Message; }
            var cmd = UI.Mono("", 11.5, "Faint");
            cmd.Margin = new Thickness(0, 8, 0, 0);
            cmd.TextWrapping = TextWrapping.Wrap;
            cmd.TextTrimming = TextTrimming.CharacterEllipsis;
            cmd.MaxHeight = 48;
            // Only user and folder appear in the command, so only their fields trigger a refresh;
            // invalid values show as placeholders inside SetupCommand.
            Action upd = () => cmd.Text = SetupCommand(user.Text.Trim(), path.Text.Trim(), key);
            user.TextChanged += (s, e) => upd();
            path.TextChanged += (s, e) => upd();
            upd();
            var copy = UI.IconBtn("copy", "Befehl kopieren");
            copy.Click += (s, e) =>
            {
                string u = user.Text.Trim(), p = path.Text.Trim();
                // The preview may contain placeholders, but copying needs a readable key and a
                // valid user and folder list, so a copied command never holds BENUTZER or /ORDNER.
                if (!keyOk || !SafeArg(u) || !PathsOk(p))
                {
                    result.Foreground = UI.B("Red");
                    result.Text = keyOk ? "Erst Benutzer und Ordner richtig ausfüllen." : key;
                    return;
                }
                try
                {
                    // Clipboard.SetText can throw while another process holds the clipboard. The
                    // status line then says so.
                    Clipboard.SetText(SetupCommand(u, p, key));
                    result.Foreground = UI.B("Acc");
                    result.Text = "Kopiert – jetzt auf dem Server einfügen und Enter drücken.";
                }
                catch
                {
                    result.Foreground = UI.B("Red");
                    result.Text = "Zwischenablage gerade belegt – bitte nochmal.";
                }
            };
            var box = UI.Panel(UI.V(
                UI.Row(UI.Icon("terminal", 20, UI.B("Acc")),
                    UI.V(
                        UI.T("Server vorbereiten", 14, "Tx"),
                        UI.T("Befehl einmal auf dem Server ausführen. Er legt Benutzer und Ordner an und lässt diesen PC hinein.",
                             12.5, "Dim", false)), copy),
                cmd));
            box.Margin = new Thickness(0, 6, 0, 10);
            // The tooltip shows the key, or the error text when reading it failed.
            box.ToolTip = "Läuft auf Linux-Servern (Debian, Ubuntu, Proxmox, Raspberry Pi …). Schlüssel dieses PCs:\n" + key;

            test = UI.IconBtn("bolt", "Verbindung testen");
            test.Click += delegate { Test(); };
            ok = UI.Btn("Übernehmen", true);
            ok.IsDefault = true;
            ok.MinWidth = 120;
            ok.Click += delegate
            {
                // Read writes its own error to the status line and returns null, so the window
                // simply stays open.
                var read = Read();
                if (read == null) return;
                // All destinations from Read share server, port and user, so checking the host key
                // with the first covers them all.
                var first = read[0];
                // Schlüssel sicherstellen und Server vertrauen.
                try
                {
                    SshSetup.PublicKey();
                    // EnsureHost returning false keeps the window open; an exception from either
                    // call lands in the catch, where the user may still accept without a confirmed
                    // host.
                    if (!SshSetup.EnsureHost(this, first)) return;
                }
                catch (Exception ex)
                {
                    if (!Dlg.Ask(this, "Server nicht erreichbar", ex.Message + "\n\nTrotzdem übernehmen? Der Fingerabdruck wird dann beim Speichern abgefragt.",
                                 "Übernehmen", "Zurück")) return;
                }
                Results = read;
                Close();
            };
            var cancel = UI.Btn("Abbrechen", false); cancel.Margin = new Thickness(0, 0, 8, 0);
            cancel.Click += delegate { Close(); };

            // Cancel and accept are docked right; the test button, added last, fills the remaining
            // space on the left.
            var right = UI.H(cancel, ok);
            var foot = new DockPanel();
            DockPanel.SetDock(right, Dock.Right);
            foot.Children.Add(right);
            foot.Children.Add(UI.H(test));

            Body.Content = UI.V(
                UI.T("Server (SFTP)", 20, "Tx"),
                UI.M(UI.T("Der Server braucht SSH. Am besten einen eigenen Benutzer nur für Backups anlegen.",
                     14, "Dim", false), 0, 4, 0, 14),
                g,
                box,
                UI.M(result, 0, 0, 0, 8),
                disks,
                UI.Footer(foot));
        }

        // Findet die Festplatten des entfernten Rechners über df in der SSH-Sitzung.
        // Gibt nichts zurück, wenn df nicht läuft (NAS, Windows-OpenSSH …); die Platten-Liste bleibt dann aus.
        static List<Disk> ServerDisks(Ablage a)
        {
            try
            {
                // BatchMode forbids prompts, and StrictHostKeyChecking with the program's own
                // known-hosts file lets ssh connect only to an already confirmed host; df -P -k
                // prints POSIX columns in 1024-byte blocks: device, total, used, available,
                // capacity, mount point.
                string o, args = "-i \"" + Cfg.Key + "\" -p " + a.Port + " -o BatchMode=yes -o IdentitiesOnly=yes -o StrictHostKeyChecking=yes "
                               + "\"-oUserKnownHostsFile=" + Cfg.KnownHosts + "\" -o ConnectTimeout=10 " + a.HostSpec + " df -P -k";
                // A non-zero exit code means no disk list; the caller then shows no cards.
                if (Werkzeug.RunHidden(Cfg.Ssh, args, out o, 25000) != 0) return null;
                var skip = new[] { "tmpfs", "devtmpfs", "udev", "overlay", "none", "shm", "efivarfs", "lxcfs" };
                // Systempfade: Boot-Partition, Docker-/Snap-Zeug.
                var systemPaths = new[] { "/dev", "/run", "/sys", "/proc", "/boot", "/snap", "/var/lib/docker", "/var/snap" };
                var found = new List<Disk>();
                // Skip(1) drops df's header line.
                foreach (var line in o.Split('\n').Skip(1))
                {
                    var c = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    long total, free;
                    if (c.Length >= 6 && long.TryParse(c[1], out total) && long.TryParse(c[3], out free))
                    {
                        // Mount points containing spaces arrive split over several columns and are
                        // rejoined here, only to be rejected below.
                        string mnt = string.Join(" ", c.Skip(5)); // Mountpunkt aus den restlichen Spalten
                        // Dropped: pseudo filesystems, anything under 1048576 KiB (1 GiB), mount
                        // points with spaces (the folder field splits on spaces), system paths and
                        // their subpaths, and a device already taken from an earlier line.
                        if (skip.Contains(c[0]) || total < 1048576 || mnt.Contains(" ")
                            || systemPaths.Any(s => mnt == s || mnt.StartsWith(s + "/"))
                            || found.Any(x => x.Dev == c[0])) continue;
                        found.Add(new Disk { Dev = c[0], Mount = mnt, Total = total * 1024, Free = free * 1024 });
                    }
                }
                // Die mit dem meisten freien Platz zuerst, höchstens sechs.
                return found.OrderByDescending(x => x.Free).Take(6).ToList();
            }
            catch { return null; }
        }

        // Wohin eine Festplatte gehört. Auf der Systemplatte liegt die Sicherung unter /srv,
        // sonst direkt auf der Platte.
        static string DiskTarget(Disk d)
        {
            // Example: mount "/" gives "/srv/tresor-backup", and "/mnt/data/" gives
            // "/mnt/data/tresor-backup".
            return d.Mount == "/" ? "/srv/tresor-backup" : d.Mount.TrimEnd('/') + "/tresor-backup";
        }

        // Eine Karte pro brauchbarem Datenträger.
        void ShowDisks(List<Disk> found)
        {
            disks.Children.Clear();
            // Ticks of an earlier probe go; their folders stay in the field, editable again, and
            // are ticked below where they match a disk of this probe.
            chosen.Clear();
            // With nothing ticked the field must be editable, including when the probe found no
            // disks and the method returns next.
            path.IsEnabled = true;
            if (found == null || found.Count == 0) return;
            lastDisks = found;

            disks.Children.Add(UI.Section("Festplatten auf dem Server – eine oder mehrere"));
            // Bereits eingetragene Ziele, die genau zu einer Platte passen, sind schon angehakt.
            var saved = Paths(path.Text);
            for (int i = 0; i < saved.Length; i++)
            {
                // A saved folder is ticked only if it equals a disk's target exactly:
                // "/mnt/a/tresor-backup" ticks the /mnt/a card, while "/mnt/a/tresor-backup/x"
                // matches the prefix but is not ticked.
                var d = found.FirstOrDefault(x => saved[i].StartsWith(DiskTarget(x), StringComparison.Ordinal));
                if (d != null && saved[i] == DiskTarget(d)) chosen.Add(saved[i]);
            }
            foreach (var d in found)
            {
                string target = DiskTarget(d);
                var detail = UI.V(
                    UI.T(UI.Size(d.Free) + " frei", 12.5, "Dim", false),
                    UI.Meter(d.Total > 0 ? 1 - (double)d.Free / d.Total : 0, 96));
                ((TextBlock)detail.Children[0]).HorizontalAlignment = HorizontalAlignment.Right;
                var card = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Style = UI.S("Card"),
                    IsChecked = chosen.Contains(target),
                    Content = UI.Row(UI.Icon("hdd", 20, UI.B("Acc")),
                        UI.V(UI.T(d.Mount, 14, "Tx"), UI.T(UI.Size(d.Total) + " · Sicherung in " + target, 12.5, "Dim", false)), detail)
                };
                // User clicks pass true, so the status line reminds them to rerun the setup
                // command for the new folders.
                card.Checked += delegate { if (!chosen.Contains(target)) chosen.Add(target); PathsChanged(); };
                card.Unchecked += delegate { chosen.Remove(target); PathsChanged(); };
                disks.Children.Add(card);
            }
            // Passing false syncs the field without a message; when any saved folder matched, the
            // field is rewritten to just the ticked targets.
            PathsChanged(false);
        }

        // Gewählte Festplatten → Ordner-Feld (Leerzeichen-getrennt, die gewohnte Form).
        void PathsChanged() { PathsChanged(true); }
        void PathsChanged(bool user)
        {
            // Unticking the last card unlocks the field and leaves the last generated text in it.
            path.IsEnabled = chosen.Count == 0;   // Bearbeitung von Hand bleibt die Ausnahme
            if (chosen.Count == 0) return;
            string joined = string.Join(" ", chosen);
            // No rewrite and no status message when the field already holds exactly this list.
            if (path.Text.Trim() == joined) return;
            path.Text = joined;
            if (user)
            {
                result.Foreground = UI.B("Amb");
                result.Text = chosen.Count > 1
                    ? chosen.Count + " Festplatten gewählt – jede wird ein eigenes Ziel. Befehl nochmal kopieren und auf dem Server ausführen."
                    : "Ordner geändert: Befehl nochmal kopieren und auf dem Server ausführen, damit er angelegt wird.";
            }
        }

        /// <summary>
        /// Splits on spaces only, dropping empty parts; null yields an empty array.
        /// </summary>
        static string[] Paths(string s) { return (s ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }
        static bool PathsOk(string s)
        {
            var p = Paths(s);
            // Valid means at least one folder, each starting with "/" and free of the characters
            // SafeArg rejects.
            return p.Length > 0 && p.All(x => x.StartsWith("/") && SafeArg(x));
        }

        /// <summary>
        /// Produces the name suffix for one of several destinations. Example:
        /// "/mnt/usb/tresor-backup" without a matching disk strips the suffix to "/mnt/usb" and
        /// gives "usb"; "/srv/tresor-backup" or mount "/" gives "System".
        /// </summary>
        string DiskLabel(string p)
        {
            var d = lastDisks.FirstOrDefault(x => DiskTarget(x) == p);
            string mnt = d != null ? d.Mount : p.EndsWith("/tresor-backup") ? p.Substring(0, p.Length - "/tresor-backup".Length) : p;
            if (mnt == "" || mnt == "/" || mnt == "/srv") return "System";
            return mnt.TrimEnd('/').Split('/').Last();
        }

        // Muss zuerst passen: ein Apostroph im Benutzer würde hinter dem Quoting weitermachen.
        static bool SafeArg(string s)
        {
            // Rejects empty strings and quotes, spaces, $, backtick, backslash, semicolon,
            // ampersand and pipe, since user and folders are pasted unquoted or inside double
            // quotes into a single-quoted sh script.
            return s.Length > 0 && s.IndexOfAny(new[] { '\'', '"', ' ', '$', '`', '\\', ';', '&', '|' }) < 0;
        }

        /// <summary>
        /// Builds a one-line script run with sudo when the server has it, otherwise with sh
        /// directly. It creates the user if missing, finds the home via getent, and appends the key
        /// only if that exact line is absent. It then sets owner and modes on .ssh, authorized_keys
        /// and the folders; $P is left unquoted so several folders become separate mkdir and chown
        /// arguments.
        /// </summary>
        static string SetupCommand(string u, string p, string key)
        {
            if (!SafeArg(u)) u = "BENUTZER";
            if (!PathsOk(p)) p = "/ORDNER";
            // Normalizes the folder list to single spaces between entries.
            p = string.Join(" ", Paths(p));
            return "$(command -v sudo) sh -c 'U=" + u + "; P=\"" + p + "\"; K=\"" + key + "\"; "
                 + "id \"$U\" >/dev/null 2>&1 || useradd -m -s /bin/sh \"$U\"; "
                 + "H=$(getent passwd \"$U\" | cut -d: -f6); mkdir -p \"$H/.ssh\" $P; "
                 + "grep -qxF \"$K\" \"$H/.ssh/authorized_keys\" 2>/dev/null || echo \"$K\" >> \"$H/.ssh/authorized_keys\"; "
                 + "chown -R \"$U\": \"$H/.ssh\" $P; chmod 700 \"$H/.ssh\"; chmod 600 \"$H/.ssh/authorized_keys\"; "
                 + "echo Tresor-Backup: Server bereit'";
        }

        static void Add(Grid g, string label, TextBox tb, int row, int col, int span)
        {
            var p = UI.V(UI.M(UI.Dim(label), 0, 0, 0, 5), tb);
            // 5 px gaps between neighbouring columns and none at the outer edges; col + span >= 3
            // means the cell reaches the last column.
            p.Margin = new Thickness(col == 0 ? 0 : 5, 0, col + span >= 3 ? 0 : 5, 10);
            Grid.SetRow(p, row);
            Grid.SetColumn(p, col);
            Grid.SetColumnSpan(p, span);
            g.Children.Add(p);
        }

        // Gibt die fertigen Ablagen zurück oder null, wenn etwas fehlt.
        // Mehrere Ordner werden zu mehreren unabhängigen Ablagen.
        List<Ablage> Read()
        {
            string nm = name.Text.Trim(), srv = server.Text.Trim(), usr = user.Text.Trim();
            string[] paths = Paths(path.Text);
            int p;
            string err = null;
            // Checks run in field order and only the first failure is shown; the port must parse
            // and lie in 1–65535.
            if (nm.Length == 0) err = "Bitte einen Namen eingeben.";
            else if (srv.Length == 0 || srv.Contains(' ')) err = "Bitte die Server-Adresse eingeben.";
            else if (!int.TryParse(port.Text.Trim(), out p) || p < 1 || p > 65535) err = "Port muss zwischen 1 und 65535 liegen.";
            else if (usr.Length == 0 || usr.Contains(' ')) err = "Bitte den Benutzer eingeben.";
            else if (!PathsOk(path.Text)) err = "Der Ordner auf dem Server beginnt mit / und hat keine Leerzeichen, z. B. /srv/backup/tresor";
            if (err != null) { result.Foreground = UI.B("Red"); result.Text = err; return null; }
            // Duplicate folders are dropped. With more than one folder typed, each name gets a
            // disk label, e.g. "Server" with "/srv/tresor-backup /mnt/usb/tresor-backup" gives
            // "Server System" and "Server usb"; the port is parsed again, already validated above.
            return paths.Distinct().Select(x => new Ablage
            {
                Art = "sftp", Name = paths.Length > 1 ? nm + " " + DiskLabel(x) : nm, Server = srv,
                Benutzer = usr, Pfad = x, Port = int.Parse(port.Text.Trim())
            }).ToList();
        }

        void Test()
        {
            var r = Read();
            if (r == null) return;
            var a = r[0];
            // The host key is confirmed on the UI thread before the probe, because the worker's
            // ssh calls do not prompt.
            try { if (!SshSetup.EnsureHost(this, a)) return; }
            catch (Exception ex) { result.Foreground = UI.B("Red"); result.Text = ex.Message; return; }
            // Busy and the disabled buttons keep a second test or an accept from starting while
            // the worker runs; the dispatched block below undoes them.
            Busy = true;
            test.IsEnabled = false;
            ok.IsEnabled = false;
            result.Foreground = UI.B("Dim");
            result.Text = "Teste Verbindung …";
            new System.Threading.Thread(delegate()
            {
                // Mit dem gespeicherten Passwort (oder einem Probepasswort) zeigt sich, ob Schlüssel und
                // Benutzer passen und ob dort schon eine Sicherung liegt.
                string pw = Pw.TryLoad() ?? "probe-ohne-passwort";
                Restic.Result rr;
                // An exception becomes a code -1 result, which falls into the error branch below.
                try { rr = Restic.Run(a, pw, "cat", "config"); }
                catch (Exception ex) { rr = new Restic.Result { Code = -1, Out = "", Err = ex.Message }; }
                string text; bool good;
                // Code 0 means a repository exists and the password fit. A wrong password counts
                // as success only when no password is stored, since the probe password cannot fit.
                // A missing repository is fine because saving creates it.
                if (rr.Code == 0) { text = "Verbindung klappt, Sicherung vorhanden."; good = true; }
                else if (Restic.WrongPw(rr)) { good = !Pw.Exists; text = good ? "Verbindung klappt, dort liegt schon eine Sicherung." : "Verbindung klappt – aber die Sicherung dort hat ein anderes Passwort."; }
                else if (Restic.Missing(rr)) { text = "Verbindung klappt. Die Sicherung wird beim Speichern angelegt."; good = true; }
                else { text = Restic.Short(rr); good = false; if (text.Contains("Schlüssel")) text += " – Schlüssel kopieren und auf dem Server eintragen."; }
                // Platten nur suchen, wenn der Server erreichbar war.
                bool reach = rr.Code == 0 || Restic.WrongPw(rr) || Restic.Missing(rr);
                // The disk probe also runs on this worker thread, so a slow df delays the status
                // update.
                List<Disk> found = reach ? ServerDisks(a) : null;
                // WPF controls belong to the UI thread, so results are applied there through the
                // dispatcher.
                Dispatcher.BeginInvoke(new Action(delegate()
                {
                    Busy = false;
                    test.IsEnabled = true;
                    ok.IsEnabled = true;
                    result.Foreground = UI.B(good ? "Acc" : "Red");
                    result.Text = text;
                    ShowDisks(found);
                }));
            }) { IsBackground = true }.Start();
        }

    }
}
