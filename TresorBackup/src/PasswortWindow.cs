/*
 * Lets the user replace the backup password on every restic target from one dialog. Go checks the
 * inputs on the UI thread and then runs Change on a background thread. Change first tests each
 * target with the current password, then writes the new and old passwords to temporary files. It
 * then runs key passwd on each target and checks the result, and if a target fails it rolls back
 * the targets already changed. The new password is stored locally and given to App.Current only
 * after all targets succeed. Busy and App.PwChanging stay set for the whole run and are cleared on
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TresorBackup {
    // Passwort für die Sicherung ändern, auf allen Zielen.
    internal class PasswortWindow : TresorWindow {
        /// <summary>
        /// Set to true only on the success path, just before the window closes, so the caller can
        /// read it afterwards.
        /// </summary>
        public bool Changed;
        readonly List<Ablage> targets;
        readonly PasswordBox old = new PasswordBox(), n1 = new PasswordBox(), n2 = new PasswordBox();
        /// <summary>
        /// Shared status line; every message goes through Say, which also picks its colour.
        /// </summary>
        readonly TextBlock msg = UI.T("", 13, "Dim", false);
        /// <summary>
        /// Holds the busy bar while Change runs and is emptied when it finishes, whether it
        /// succeeded or failed.
        /// </summary>
        readonly ContentControl busy = new ContentControl();
        Button ok, cancel;

        public PasswortWindow(List<Ablage> targets) : base("Passwort ändern", 440) {
            this.targets = targets;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            msg.TextWrapping = TextWrapping.Wrap;
            ok = UI.Btn("Ändern", true);
            ok.IsDefault = true;
            ok.MinWidth = 120;
            cancel = UI.Btn("Abbrechen", false);
            cancel.Margin = new Thickness(0, 0, 8, 0);
            cancel.Click += (s, e) => Close();
            ok.Click += (s, e) => Go();
            StackPanel foot = UI.H(cancel, ok);
            foot.HorizontalAlignment = HorizontalAlignment.Right;
            Body.Content = UI.V(
                UI.M(UI.T("Neues Passwort für alle Ziele", 18, "Tx", true), 0, 0, 0, 4),
                UI.M(UI.T("Alle Ziele müssen dafür erreichbar sein. Die Sicherungen bleiben erhalten.", 13, "Dim", false), 0, 0, 0, 14),
                UI.M(UI.Dim("Bisheriges Passwort"), 0, 0, 0, 5), old,
                UI.M(UI.Dim("Neues Passwort (mindestens 10 Zeichen)"), 0, 12, 0, 5), n1,
                UI.M(UI.Dim("Neues Passwort nochmal"), 0, 10, 0, 5), n2,
                busy, UI.M(msg, 0, 12, 0, 0), UI.Footer(foot));
            ((TextBlock)((StackPanel)Body.Content).Children[1]).TextWrapping = TextWrapping.Wrap;
            // Focus goes to the old-password box once the window has loaded.
            Loaded += (s, e) => old.Focus();
        }

        void Say(string s, bool err) {
            msg.Text = s;
            msg.Foreground = UI.B(err ? "Red" : "Dim");
        }

        /// <summary>
        /// Each failed check shows a message and returns before any state is touched, so the dialog
        /// can simply be tried again.
        /// </summary>
        void Go() {
            if (Busy) return;
            // The entered old password is compared with the stored one, and no target is contacted
            // before that.
            string cur = Pw.TryLoad();
            if (cur == null) { Say("Gespeichertes Passwort nicht lesbar.", true); return; }
            if (old.Password != cur) { Say("Das bisherige Passwort stimmt nicht.", true); old.Focus(); return; }
            string np = n1.Password;
            if (np.Length < 10) { Say("Das neue Passwort braucht mindestens 10 Zeichen.", true); return; }
            if (np != n2.Password) { Say("Die beiden neuen Eingaben stimmen nicht überein.", true); return; }
            // Leading or trailing spaces are refused. Secret writes the text without a BOM, so the
            // file restic reads holds exactly what was typed.
            if (np.Trim() != np) { Say("Bitte ohne Leerzeichen am Anfang oder Ende.", true); return; }
            if (np == cur) { Say("Das ist dasselbe Passwort wie bisher.", true); return; }
            if (App.Current != null && App.Current.Running) {
                Say("Gerade läuft eine Sicherung. Bitte gleich nochmal versuchen.", true); return;
            }
            // These flags and the disabled buttons stop a second run or closing via Abbrechen
            // until the UI-thread callback below resets them.
            Busy = true;
            App.PwChanging = true;
            ok.IsEnabled = cancel.IsEnabled = false;
            busy.Content = UI.M(UI.BusyBar(), 0, 14, 0, 0);
            Say("Prüfe die Ziele …", false);
            // ToList gives the thread its own list, so later changes to targets do not affect the
            // running change.
            List<Ablage> list = targets.ToList();
            var th = new Thread(delegate () {
                string err = Change(list, cur, np,
                    delegate (string s) { Dispatcher.BeginInvoke((Action)(() => Say(s, false))); });
                if (err == null) {
                    // Zu diesem Zeitpunkt ist auf allen Zielen schon das neue eingetragen.
                    try { Pw.Save(np); }
                    catch (Exception e) { err = "Neues Passwort nicht speicherbar: " + e.Message; }
                }
                // The result is applied on the UI thread. On error the dialog stays open with the
                // buttons enabled again.
                Dispatcher.BeginInvoke((Action)(() => {
                    Busy = false;
                    App.PwChanging = false;
                    ok.IsEnabled = cancel.IsEnabled = true;
                    busy.Content = null;
                    if (err != null) { Say(err, true); return; }
                    if (App.Current != null) App.Current.Password = np;
                    Log.W("Passwort geändert auf " + list.Count + " Zielen");
                    Changed = true;
                    Dlg.Info(this, "Passwort geändert", "Das neue Passwort gilt jetzt für alle Ziele.\n\nTrage es auch in deinen Passwort-Manager ein.");
                    Close();
                }));
            });
            // As a background thread, it does not keep the process alive on exit.
            th.IsBackground = true;
            th.Start();
        }

        // restic key passwd je Ziel. Erst alles prüfen, dann ändern;
        // scheitert ein Ziel mittendrin, kommen die schon geänderten zurück.
        // Ergebnis null = alle geändert. Sonst die Meldung.
        static string Change(List<Ablage> list, string cur, string np, Action<string> say) {
            List<Ablage> ok = new List<Ablage>();
            foreach (Ablage t in list) {
                if (!t.Angeschlossen())
                    return "„" + t.Name + "“ ist nicht angeschlossen. Bitte anstecken oder in den Zielen entfernen.";
                say("Prüfe „" + t.Name + "“ …");
                Restic.Result r = Restic.Run(t, cur, "cat", "config");
                // A target whose repository restic reports as missing is neither added to ok nor
                // treated as an error, so it is left out of the change.
                if (r.Code == 0) { ok.Add(t); continue; }
                if (Restic.WrongPw(r))
                    return "„" + t.Name + "“ nutzt ein anderes Passwort. Nichts geändert.";
                if (!Restic.Missing(r))
                    return "„" + t.Name + "“ nicht erreichbar: " + Restic.Short(r) + ". Nichts geändert.";
            }
            // The temporary password files live in Cfg.Dir, so the folder must exist before they
            // are written.
            Directory.CreateDirectory(Cfg.Dir);
            string nf = Path.Combine(Cfg.Dir, "pw-neu.tmp");
            string of = Path.Combine(Cfg.Dir, "pw-alt.tmp");
            try {
                Secret(nf, np);
                Secret(of, cur);
                List<Ablage> done = new List<Ablage>();
                foreach (Ablage t in ok) {
                    say("Ändere „" + t.Name + "“ …");
                    Restic.Result r = Restic.Run(t, cur, "key", "passwd", "--new-password-file", nf);
                    // Each target is checked again with the new password after key passwd, because
                    // a zero exit code alone does not count as success.
                    if (r.Code != 0 || Restic.Run(t, np, "cat", "config").Code != 0) {
                        string why = r.Code != 0 ? Restic.Short(r) : "neues Passwort greift nicht";
                        // Targets whose revert fails keep the new password and are named.
                        string left = "";
                        // Example: with targets A, B and C, a failure at C reverts A and B from
                        // the new password back to the old one.
                        foreach (Ablage d in done)
                            if (Restic.Run(d, np, "key", "passwd", "--new-password-file", of).Code != 0) left += " „" + d.Name + "“";
                        // The failing target itself is reverted only if key passwd succeeded there
                        // and only the check failed.
                        if (r.Code == 0 && Restic.Run(t, np, "key", "passwd", "--new-password-file", of).Code != 0) left += " „" + t.Name + "“";
                        Log.W("Passwortwechsel abgebrochen bei " + t.Name + ": " + why);
                        return "„" + t.Name + "“: " + why + (left != "" ? ". Nicht zurückgesetzt, dort gilt das neue Passwort:" + left + "."
                                                                        : ". Alles bleibt beim alten Passwort.");
                    }
                    done.Add(t);
                }
                return null;
            } catch (Exception e) {
                return e.Message;
            } finally {
                // Both temporary files are deleted on success, on failure and on an exception.
                Werkzeug.DelFile(nf);
                Werkzeug.DelFile(of);
            }
        }

        // restic liest das Passwort aus einer Datei; die ist nur für dieses Konto lesbar.
        // UTF-8 ohne BOM — die Leerzeichenprüfung oben sagt nur dann die Wahrheit.
        static void Secret(string file, string text) {
            // The file is created empty and restricted first, so the password is written only
            // after access has been narrowed.
            File.WriteAllText(file, "");
            SshSetup.Restrict(file);
            File.WriteAllText(file, text, new UTF8Encoding(false));
        }
    }
}
