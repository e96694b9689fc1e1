/*
 * Sets up SSH access for backups and provides a borderless base window for the app's dialogs.
 * PublicKey creates a passwordless ed25519 key pair on first use, limits the private key to the
 * current Windows user, and returns the public key text. Before a server connection, EnsureHost
 * looks the host up in the app's own known-hosts file. If the host is not there, it scans the
 * server's ed25519 key, shows the SHA256 fingerprint, and stores the first scanned key only after
 * the user confirms. TresorWindow draws its own title bar, close button and shadow, and its Busy
 * flag blocks closing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TresorBackup
{
    // ---------- SSH ----------

    internal static class SshSetup
    {
        // Eigene, passwortfreie Schlüssel.
        public static bool HasKey { get { return File.Exists(Cfg.Key) && File.Exists(Cfg.Key + ".pub"); } }

        /// <summary>
        /// Creates a key pair only when either file is missing. Both old files are deleted first so
        /// ssh-keygen writes a complete new pair. A nonzero exit code or a still missing file
        /// raises an exception that carries the tool output.
        /// </summary>
        public static string PublicKey()
        {
            if (!HasKey)
            {
                Directory.CreateDirectory(Cfg.Dir);
                Werkzeug.DelFile(Cfg.Key);
                Werkzeug.DelFile(Cfg.Key + ".pub");
                // -N "" sets an empty passphrase, and -C adds a comment built from the lowercase
                // machine name.
                string o; int c = Werkzeug.RunHidden(Path.Combine(Cfg.SshDir, "ssh-keygen.exe"),
                    "-q -t ed25519 -N \"\" -C tresor-backup@" + Environment.MachineName.ToLowerInvariant() + " -f \"" + Cfg.Key + "\"", out o, 30000);
                if (c != 0 || !HasKey) throw new Exception("Schlüssel konnte nicht erzeugt werden: " + o);
                // Only the private key gets restricted permissions; the .pub file keeps its
                // default access.
                Restrict(Cfg.Key);
                Log.W("SSH-Schlüssel erzeugt");
            }
            return File.ReadAllText(Cfg.Key + ".pub").Trim();
        }

        /// <summary>
        /// Replaces the file's whole access list. SetAccessRuleProtection(true, false) turns off
        /// inheritance and drops inherited rules, so the only rule left is full control for the
        /// current user. OpenSSH refuses private keys that other accounts can read.
        /// </summary>
        public static void Restrict(string file)
        {
            FileSecurity dacl = new FileSecurity();
            dacl.SetAccessRuleProtection(true, false);
            dacl.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
            File.SetAccessControl(file, dacl);
        }

        // Fingerabdruck wird beim ersten Mal abgefragt und dann in der eigenen Datei hinterlegt.
        private static string HostEntry(Ablage a) { return a.Port == 22 ? a.Server : "[" + a.Server + "]:" + a.Port; }

        /// <summary>
        /// ssh-keygen -F searches the given file for the host name. A port other than 22 is looked
        /// up as "[server]:port". The host counts as known only on exit code 0 with non-empty
        /// output. A missing file returns false without running the tool.
        /// </summary>
        private static bool HostKnown(Ablage a)
        {
            if (!File.Exists(Cfg.KnownHosts)) return false;
            string o;
            return Werkzeug.RunHidden(Path.Combine(Cfg.SshDir, "ssh-keygen.exe"),
                "-F \"" + (HostEntry(a) ?? "").Replace("\"", "") + "\" -f \"" + Cfg.KnownHosts + "\"", out o, 15000) == 0
                   && o.Trim().Length > 0;
        }

        // Gibt false zurück, wenn der Nutzer den Fingerabdruck zurückweist.
        public static bool EnsureHost(Window owner, Ablage a)
        {
            // Targets that are not servers need no host key, so they pass at once.
            if (!a.IstServer || HostKnown(a)) return true;

            string o;
            // The exit code is ignored. Comment lines starting with # are dropped, and only lines
            // holding " ssh-" (host, type, key) are kept. No such line means the server did not
            // answer.
            Werkzeug.RunHidden(Path.Combine(Cfg.SshDir, "ssh-keyscan.exe"),
                "-T 10 -t ed25519 -p " + a.Port + " \"" + (a.Server ?? "").Replace("\"", "") + "\"", out o, 20000);
            var keys = o.Split('\n').Select(x => x.Trim())
                .Where(x => x.Length > 0 && !x.StartsWith("#") && x.Contains(" ssh-")).ToList();
            if (keys.Count == 0) throw new Exception("Server " + a.Server + " antwortet nicht.");

            // Fingerabdruck anzeigen
            string tmp = Path.GetTempFileName();
            string fp;
            try
            {
                // ssh-keygen -lf reads keys from a file, so the first scanned key goes into a temp
                // file. Its output is split on spaces and the SHA256: token is picked, with the
                // whole output as the fallback.
                File.WriteAllText(tmp, keys[0] + "\n");
                string f;
                Werkzeug.RunHidden(Path.Combine(Cfg.SshDir, "ssh-keygen.exe"), "-lf \"" + tmp + "\"", out f, 15000);
                var parts = f.Split(' ');
                fp = parts.FirstOrDefault(x => x.StartsWith("SHA256:")) ?? f;
            }
            finally { Werkzeug.DelFile(tmp); }

            // If the user declines, nothing is written and the caller gets false.
            if (!Dlg.Ask(owner, "Neuer Server",
                "Erste Verbindung zu " + a.Server + ".\n\nFingerabdruck:\n" + fp +
                "\n\nWenn du unsicher bist, vergleiche ihn auf dem Server mit:\nssh-keygen -lf /etc/ssh/ssh_host_ed25519_key.pub",
                "Vertrauen", "Abbrechen", false))
                return false;

            Directory.CreateDirectory(Cfg.Dir);
            // Appends exactly the line that was fingerprinted, so a later HostKnown check finds
            // this host.
            File.AppendAllText(Cfg.KnownHosts, keys[0] + "\n");
            return true;
        }
    }

    // ---------- UI ----------

    internal class TresorWindow : Window
    {
        /// <summary>
        /// Derived windows set their content here. It fills the space below the title bar.
        /// </summary>
        protected ContentControl Body = new ContentControl();
        /// <summary>
        /// While true, closing is cancelled and Escape is ignored.
        /// </summary>
        public bool Busy;

        public TresorWindow(string title, double width)
        {
            Resources.MergedDictionaries.Add(UI.Res);
            // The extra 28 covers the 14-pixel margin on each side of the outer Border, which
            // leaves room for the drop shadow.
            Title = title; Width = width + 28; SizeToContent = System.Windows.SizeToContent.Height;
            // WPF allows AllowsTransparency only with WindowStyle None, so the window draws its
            // own frame.
            WindowStyle = System.Windows.WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = System.Windows.ResizeMode.NoResize; WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 14; Foreground = UI.B("Tx");
            TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
            UseLayoutRounding = true; SnapsToDevicePixels = true;
            var ico = UI.AppIcon(); if (ico != null) Icon = ico;

            // Adds a faint green glow near the top left. It is not hit-testable, so clicks reach
            // the controls above it.
            var card = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(12), IsHitTestVisible = false,
                Background = new RadialGradientBrush(System.Windows.Media.Color.FromArgb(34, 0, 255, 136), Colors.Transparent)
                { Center = new System.Windows.Point(.12, 0), GradientOrigin = new System.Windows.Point(.12, 0), RadiusX = .7, RadiusY = .6 }
            };

            // Kopfleiste mit Logo, Titel und Schließen-Knopf
            var bar = new Grid { Height = 42, Background = System.Windows.Media.Brushes.Transparent };
            var head = UI.H(UI.LogoImage(20), UI.M(UI.T(title, 13, "Dim", true), l: 9));
            head.VerticalAlignment = VerticalAlignment.Center; head.Margin = new System.Windows.Thickness(16, 0, 0, 0);
            bar.Children.Add(head);
            var closeBtn = new System.Windows.Controls.Button { Style = UI.S("Close"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 8, 0), ToolTip = "Schließen" };
            var x = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M1,1 L11,11 M11,1 L1,11"),
                StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Width = 12, Height = 12 };
            // Binding the cross's stroke to the button's Foreground lets the button style recolour
            // the glyph.
            x.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = closeBtn });
            closeBtn.Content = x;
            closeBtn.Click += (s, e) => Close();
            bar.Children.Add(closeBtn);
            // DragMove throws when the left button is no longer pressed, so that exception is
            // swallowed.
            bar.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

            var root = new DockPanel();
            // The bar is docked to the top, and Body, as the last child, fills the remaining
            // space.
            DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
            Body.Margin = new System.Windows.Thickness(22, 2, 22, 20);
            root.Children.Add(Body);

            // The card is added first so it is drawn beneath the content.
            var layer = new Grid(); layer.Children.Add(card); layer.Children.Add(root);
            Content = new Border
            {
                Margin = new System.Windows.Thickness(14), CornerRadius = new System.Windows.CornerRadius(12), Background = UI.B("Bg"),
                BorderBrush = UI.B("Bd2"), BorderThickness = new System.Windows.Thickness(1), Child = layer,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 26, ShadowDepth = 6, Direction = 270, Opacity = 0.55 }
            };
            Closing += (s, e) => { if (Busy) e.Cancel = true; };
            KeyDown += (s, e) => { if (e.Key == Key.Escape && !Busy) Close(); };
        }
    }
}
