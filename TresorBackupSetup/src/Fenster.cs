/*
 * Installs or updates the program for the current user only, either through a borderless WPF
 * window or silently when started with "--still". TresorWindow builds the frame: a header with a
 * title, drag support and a close button, a Body area whose content each screen replaces, and a
 * Busy flag that blocks closing. SetupWindow shows the welcome screen with options, runs the
 * install steps on a background thread and sends status text back through the Dispatcher. When the
 * steps finish it shows either the done screen or the welcome screen again with the error. The
 * silent path Still reuses the same static steps StopTray, Put and Register without any window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Path = System.IO.Path;

namespace TresorBackup
{
    /// <summary>Native Oberfläche (WPF): randlose Fenster in der Tresor-Optik.</summary>
    internal class TresorWindow : Window
    {
        /// <summary>
        /// The only area that changes between screens: each screen sets Body.Content, while the
        /// header, close button and outer frame stay in place.
        /// </summary>
        protected ContentControl Body;
        /// <summary>Schließen verweigern, solange eine Arbeit läuft.</summary>
        public bool Busy;

        /// <summary>
        /// The width is the content width; 28 is added for the outer border's 14 margin on each
        /// side, which leaves room for the drop shadow, so 500 gives a window 528 wide.
        /// </summary>
        public TresorWindow(string title, double width)
        {
            Body = new ContentControl();
            Resources.MergedDictionaries.Add(UI.Res);
            Title = title;
            Width = width + 28;
            // Only the height follows the content, so each new screen in Body resizes the window
            // vertically while the width stays fixed.
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            // WPF only accepts AllowsTransparency together with WindowStyle.None, so the style
            // must be set first. The transparent background then lets the rounded corners and the
            // shadow show through.
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 14;
            Foreground = UI.B("Tx");
            // Pixelscharfe Darstellung von Text und Kanten.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            var ico = UI.AppIcon();
            if (ico != null) Icon = ico;

            // Der Schimmer legt sich in die Ecke oben links.
            var sheen = new Border
            {
                CornerRadius = new CornerRadius(12),
                IsHitTestVisible = false,
                Background = new RadialGradientBrush(Color.FromArgb(34, 0, 255, 136), Colors.Transparent)
                {
                    Center = new System.Windows.Point(.12, .0), GradientOrigin = new System.Windows.Point(.12, .0), RadiusX = .7, RadiusY = .6
                }
            };

            var header = new Grid { Height = 42, Background = System.Windows.Media.Brushes.Transparent };
            var hLeft = UI.H(UI.LogoImage(20), UI.M(UI.T(title, 13, "Dim", true), l: 9));
            hLeft.VerticalAlignment = VerticalAlignment.Center;
            hLeft.Margin = new Thickness(16, 0, 0, 0);
            header.Children.Add(hLeft);
            var close = new Button { Style = UI.S("Close"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0), ToolTip = "Schließen" };
            var x = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M1,1 L11,11 M11,1 L1,11"), StrokeThickness = 1.6,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round, Width = 12, Height = 12
            };
            // The cross's stroke follows the close button's Foreground, so it takes whatever
            // colour the Close style gives the button.
            x.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = close });
            close.Content = x;
            // Close() still goes through the Closing handler below, so a click does nothing while
            // Busy is set.
            close.Click += (s, e) => Close();
            header.Children.Add(close);
            // DragMove throws when the left button is no longer pressed; that exception is
            // swallowed so a quick click on the header does no harm.
            header.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

            var shell = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            shell.Children.Add(header);
            Body.Margin = new Thickness(22, 2, 22, 20);
            shell.Children.Add(Body);

            // The sheen is added first so it lies behind the shell, and because it ignores hit
            // tests, clicks pass through it to the controls.
            var layers = new Grid();
            layers.Children.Add(sheen);
            layers.Children.Add(shell);
            Content = new Border
            {
                Margin = new Thickness(14), CornerRadius = new CornerRadius(12), Background = UI.B("Bg"), BorderBrush = UI.B("Bd2"), BorderThickness = new Thickness(1),
                Child = layers,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 26, ShadowDepth = 6, Direction = 270, Opacity = .55 }
            };

            // Cancelling here covers every way of closing: the close button, Alt+F4 and any
            // Close() call from code.
            Closing += (s, e) => { if (Busy) e.Cancel = true; };
            KeyDown += (s, e) => { if (e.Key == Key.Escape && !Busy) Close(); };
        }
    }

    /// <summary>Einrichtung: kopiert die Programmdateien aus den eingebetteten Ressourcen, legt Verknüpfungen an, meldet bei Claude Code an.</summary>
    internal class SetupWindow : TresorWindow
    {
        /// <summary>
        /// Written to the registry as DisplayVersion, shown as a tag on the welcome screen and
        /// logged after a silent update.
        /// </summary>
        public const string Version = "1.3.0";
        private CheckBox cbAuto, cbMenu, cbClaude;
        private string exe = Path.Combine(Werkzeug.InstallDir, "TresorBackup.exe");
        /// <summary>
        /// Checked once when the window is created, so the button label and the texts on the done
        /// screen reflect the state before this install, even though Install creates the file.
        /// </summary>
        private bool update = File.Exists(Path.Combine(Werkzeug.InstallDir, "TresorBackup.exe"));

        public SetupWindow() : base("Tresor-Backup Setup", 500) { ShowWelcome(null); }

        /// <summary>
        /// Rebuilds the whole screen on every call, including new checkboxes, so after an error the
        /// options return to their defaults.
        /// </summary>
        private void ShowWelcome(string error)
        {
            var name = UI.H(UI.T("Tresor-Backup", 26, "Tx", true), UI.M(UI.Tag("v" + Version, true), l: 10));
            var header = UI.Row(UI.LogoImage(64), UI.V(name, UI.M(UI.T("Sichert deinen Wissensordner automatisch und verschlüsselt.", 14.5, "Dim"), t: 4)));
            header.Margin = new Thickness(0, 6, 0, 18);

            var f = UI.V(
                Feature("bolt", "Sichert von selbst, sobald sich etwas ändert"),
                Feature("cloud", "Auf Server, NAS oder in die Cloud – auf Wunsch auch lokal"),
                Feature("lock", "Verschlüsselt mit deinem eigenen Passwort"),
                Feature("restore", "Jeden gesicherten Stand mit zwei Klicks zurückholen"));
            var box = UI.Panel(f);
            box.Padding = new Thickness(14, 12, 14, 4);

            cbAuto = Switch("Mit Windows starten", true);
            cbMenu = Switch("Eintrag im Startmenü", true);
            // The Claude option is only shown, and only preset to on, when Werkzeug.FindClaude
            // returns something other than null.
            bool cc = Werkzeug.FindClaude() != null;
            cbClaude = Switch("Für Claude Code freigeben (Sicherungen nur lesen)", cc);
            cbClaude.Visibility = cc ? Visibility.Visible : Visibility.Collapsed;

            var where = UI.T("Ordner: " + Werkzeug.InstallDir, 12, "Faint");
            where.Margin = new Thickness(0, 2, 0, 0);
            where.ToolTip = "Wird nur für dein Benutzerkonto installiert, ohne Administratorrechte.";
            var install = UI.Btn(update ? "Aktualisieren" : "Installieren", true);
            install.IsDefault = true;
            install.MinWidth = 140;
            install.Click += (s, e) => Install();
            var cancel = UI.Btn("Abbrechen");
            cancel.Margin = new Thickness(0, 0, 8, 0);
            cancel.Click += (s, e) => Close();
            var buttons = UI.H(cancel, install);
            buttons.HorizontalAlignment = HorizontalAlignment.Right;

            var body = UI.V(header, box, UI.Section("Optionen"), cbAuto, cbMenu, cbClaude);
            if (error != null)
            {
                var er = UI.Panel(UI.Row(UI.Icon("warn", 18, UI.B("Red")), UI.T("Das hat nicht geklappt: " + error, 13.5, "Red")));
                er.BorderBrush = UI.B("Red");
                body.Children.Add(er);
            }
            // With LastChildFill off, the folder text keeps its own width on the left instead of
            // stretching, and the buttons stay docked at the right.
            var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
            DockPanel.SetDock(buttons, Dock.Right);
            footer.Children.Add(buttons);
            where.VerticalAlignment = VerticalAlignment.Center;
            where.MaxWidth = 250;
            footer.Children.Add(where);
            body.Children.Add(footer);
            Body.Content = body;
        }

        private static FrameworkElement Feature(string icon, string text)
        {
            var g = UI.Row(UI.Icon(icon, 18, UI.B("Acc")), UI.T(text, 14, "Tx"));
            g.Margin = new Thickness(0, 0, 0, 9);
            return g;
        }

        private static CheckBox Switch(string text, bool on)
        {
            return new CheckBox { Content = text, IsChecked = on, Style = UI.S("Switch") };
        }

        private void Install()
        {
            // The options are read on the UI thread before the worker starts, because WPF controls
            // may not be touched from another thread. A hidden Claude switch counts as off even if
            // it is checked.
            bool auto = cbAuto.IsChecked == true, menu = cbMenu.IsChecked == true, claude = cbClaude.IsChecked == true && cbClaude.IsVisible;
            var status = UI.T("Vorbereiten …", 13.5, "Dim");
            Body.Content = UI.V(UI.M(UI.T(update ? "Wird aktualisiert" : "Wird installiert", 20, "Tx", true), t: 8, b: 14),
                UI.BusyBar(), UI.M(status, t: 12, b: 8));

            // Busy is set before the thread starts and is only reset in the final Dispatcher
            // callback, so the window cannot be closed during the whole run.
            Busy = true;
            // A background thread does not keep the process alive if the window is closed after
            // all.
            new System.Threading.Thread(Run) { IsBackground = true }.Start();

            void Run()
            {
                string err = null, note = null;
                Action<string> step = s =>
                {
                    // BeginInvoke queues the text update without waiting, so the worker is never
                    // held up by the UI.
                    Dispatcher.BeginInvoke((Action)(() => status.Text = s));
                };
                try
                {
                    step("Beende laufendes Tresor-Backup …");
                    // Running copies from the install folder are stopped first, so Put finds their
                    // files as unlocked as possible.
                    StopTray();
                    Directory.CreateDirectory(Werkzeug.InstallDir);
                    step("Kopiere Programmdateien …");
                    Put("TresorBackup.exe");
                    step("Kopiere restic (Verschlüsselung) …");
                    Put("restic.exe");
                    Put("LIZENZ-restic.txt");
                    step("Lege Verknüpfungen an …");
                    Werkzeug.RemoveRunValue();
                    // Autostart uses only the shortcut; when the option is off, an existing
                    // shortcut is deleted, so reinstalling can also turn autostart off.
                    if (auto) Werkzeug.Lnk(Werkzeug.AutostartLnk, exe, "", "Tresor-Backup beim Anmelden starten");
                    else Werkzeug.DelFile(Werkzeug.AutostartLnk);
                    if (menu) Werkzeug.Lnk(Werkzeug.StartMenuLnk, exe, "", "Wissensordner sichern");
                    else Werkzeug.DelFile(Werkzeug.StartMenuLnk);
                    // Register reads the sizes of the copied files, so it has to run after Put.
                    Register(exe);
                    if (claude)
                    {
                        step("Melde bei Claude Code an …"); string msg;
                        // A failed Claude registration does not stop the install; it only becomes
                        // a note on the done screen, and its message is discarded.
                        if (!Werkzeug.ClaudeMcp(true, exe, out msg)) note = "Die Freigabe für Claude Code hat nicht geklappt.";
                    }
                    System.Threading.Thread.Sleep(400);
                }
                catch (Exception e) { err = e.Message; }
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Busy is cleared before the next screen is shown, so its buttons can close
                    // the window again.
                    Busy = false;
                    if (err != null) ShowWelcome(err);
                    else ShowDone(note);
                }));
            }
        }

        private void ShowDone(string note)
        {
            // An earlier setup counts as present if the settings file exists, or, on an update, if
            // passwort.dat exists. This choice sets both the subtitle and the label of the start
            // button.
            bool vorher = File.Exists(Path.Combine(Werkzeug.InstallDir, "einstellungen.json"))
                || (update && File.Exists(Path.Combine(Werkzeug.InstallDir, "passwort.dat")));
            var seal = new Border
            {
                Width = 64, Height = 64, CornerRadius = new CornerRadius(32), BorderBrush = UI.B("Acc"), BorderThickness = new Thickness(2),
                Child = UI.Icon("check", 34, UI.B("Acc"), true), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 14),
                Effect = new DropShadowEffect { Color = UI.AccColor, BlurRadius = 18, ShadowDepth = 0, Opacity = .45 }
            };
            var t = UI.T(update ? "Aktualisiert" : "Installiert", 22, "Tx", true); t.HorizontalAlignment = HorizontalAlignment.Center;
            var s = UI.T(vorher ? "Tresor-Backup läuft mit deinen bisherigen Einstellungen weiter."
                : "Jetzt nur noch auswählen, was gesichert wird und wohin.", 14.5, "Dim");
            s.HorizontalAlignment = HorizontalAlignment.Center; s.TextAlignment = TextAlignment.Center; s.Margin = new Thickness(0, 4, 0, 6);

            var body = UI.V(seal, t, s);
            if (note != null) { var n = UI.T(note, 13, "Amb"); n.HorizontalAlignment = HorizontalAlignment.Center; body.Children.Add(n); }

            var go = UI.Btn(vorher ? "Starten" : "Einrichtung starten", true);
            go.IsDefault = true;
            go.MinWidth = 170;
            // A failed start is ignored; the window closes either way.
            go.Click += (s2, e2) => { try { Process.Start(exe, "--nach-installation"); } catch { } Close(); };
            var close = UI.Btn("Schließen");
            close.Margin = new Thickness(0, 0, 8, 0);
            close.Click += (s2, e2) => Close();
            var buttons = UI.H(close, go);
            buttons.HorizontalAlignment = HorizontalAlignment.Center;
            buttons.Margin = new Thickness(0, 18, 0, 4);
            body.Children.Add(buttons);
            Body.Content = body;
        }

        private static void Register(string exe)
        {
            // The entry is written under HKCU, which needs no administrator rights; CreateSubKey
            // also opens an existing key, so a repeated install overwrites the values.
            using (var uninst = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Tresor-Backup"))
            {
                uninst.SetValue("DisplayName", "Tresor-Backup");
                uninst.SetValue("DisplayVersion", Version);
                uninst.SetValue("Publisher", "Tresor-Backup");
                // ",0" selects the first icon resource in the exe.
                uninst.SetValue("DisplayIcon", exe + ",0");
                uninst.SetValue("InstallLocation", Werkzeug.InstallDir);
                uninst.SetValue("UninstallString", "\"" + exe + "\" --deinstallieren");
                uninst.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                uninst.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                // The size in KB counts only the two executables, using integer division:
                // 3,000,000 + 25,000,000 bytes give 28,000,000 / 1024 = 27,343.
                long sz = (new FileInfo(exe).Length + new FileInfo(Path.Combine(Werkzeug.InstallDir, "restic.exe")).Length) / 1024;
                uninst.SetValue("EstimatedSize", (int)sz, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        /// <summary>Still-Modus für Aktualisierungen: beendet das laufende Programm, ersetzt die Dateien und startet es neu.</summary>
        public static int Still()
        {
            // Return codes: 2 when no installation exists, 1 when a step threw, 0 on success.
            string exe = Path.Combine(Werkzeug.InstallDir, "TresorBackup.exe");
            // Ohne vorhandene Installation wäre das hier keine Aktualisierung, sondern eine Neuinstallation –
            // die gehört in das Einrichtungsfenster, sonst fehlen die Verknüpfungen.
            if (!File.Exists(exe)) return 2;
            int rc = 0;
            try
            {
                // Der alte Prozess braucht einen Moment, um die eigene Datei freizugeben.
                System.Threading.Thread.Sleep(1500);
                StopTray();
                Put("TresorBackup.exe");
                Put("restic.exe");
                Put("LIZENZ-restic.txt");
                Werkzeug.RemoveRunValue();
                Register(exe);
                Note("Update auf Version " + Version + " installiert");
            }
            catch (Exception e) { Note("FEHLER Update: " + e.Message); rc = 1; }
            // The program is started even after a failed update, so whatever version is now in the
            // folder runs again.
            try { Process.Start(exe, "--nach-installation"); } catch { }
            return rc;
        }

        private static void Note(string msg)
        {
            // Each line looks like "05.03.2024 14:07:09  message"; write errors are ignored so
            // that logging can never break an update.
            try { File.AppendAllText(Path.Combine(Werkzeug.InstallDir, "protokoll.txt"), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + msg + "\r\n"); } catch { }
        }

        private static void StopTray()
        {
            // The full path is normalised so it can be compared with each process's path
            // regardless of spelling.
            string full = Path.GetFullPath(Path.Combine(Werkzeug.InstallDir, "TresorBackup.exe"));
            using (var s = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine, ExecutablePath FROM Win32_Process WHERE Name='TresorBackup.exe'"))
            foreach (System.Management.ManagementObject mo in s.Get())
            {
                // A missing command line becomes an empty string, so such a process is never
                // treated as an MCP instance.
                string cmd = mo["CommandLine"] as string ?? "";
                if (cmd.Contains("--mcp")) continue; // MCP-Instanzen gehören Claude – die nicht antasten
                string exePath = mo["ExecutablePath"] as string;
                // Nur beenden, was aus diesem Ordner läuft – denselben Prozessnamen kann auch ein fremder Prozess tragen.
                if (exePath != null && !string.Equals(Path.GetFullPath(exePath), full, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var p = Process.GetProcessById(Convert.ToInt32(mo["ProcessId"]));
                    // Waiting up to 5 seconds gives the process time to release its files before
                    // Put replaces them; a process that has already ended throws, and that is
                    // ignored.
                    p.Kill();
                    p.WaitForExit(5000);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the embedded resource to "name.neu" first, so a failed copy leaves the installed
        /// file untouched. A missing resource yields null and the copy throws, which both callers
        /// catch.
        /// </summary>
        private static void Put(string name)
        {
            string dest = Path.Combine(Werkzeug.InstallDir, name);
            string tmp = dest + ".neu";
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var f = File.Create(tmp)) s.CopyTo(f);
            // A file that cannot be deleted is moved aside to a name ending in the current Ticks,
            // so every attempt gets a unique name.
            if (File.Exists(dest)) try { File.Delete(dest); } catch { File.Move(dest, dest + ".alt-" + DateTime.Now.Ticks); }
            // File.Move fails if the target exists, which is why the old file is deleted or moved
            // aside first.
            File.Move(tmp, dest);
        }
    }

    internal static class SetupProgram
    {
        /// <summary>
        /// WPF windows need a single-threaded apartment.
        /// </summary>
        [System.STAThread]
        private static void Main(string[] args)
        {
            // Still-Modus für Aktualisierungen ohne Fenster.
            // Der MCP-/Claude-Serverprozess wird dabei nicht berührt; Claude darf währenddessen weiterlaufen.
            if (args.Length > 0 && args[0] == "--still") { Environment.Exit(SetupWindow.Still()); return; }
            // The application ends as soon as the setup window closes.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.Run(new SetupWindow());
        }
    }
}
