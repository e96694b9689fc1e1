using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TresorBackup
{
    /// <summary>System-Helfer für beide Programme: Ordner, Prozesse, Verknüpfungen, Claude Code.</summary>
    internal static class Werkzeug
    {
        /// <summary>
        /// A Debug build is the test build: own mutex and event, no autostart, no automatic update search.
        /// </summary>
#if DEBUG
        public static readonly bool Test = true;
#else
        public static readonly bool Test = false;
#endif

        // Nur für den eigenen Benutzer, ohne Administratorrechte.
        public static readonly string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Tresor-Backup");
        public static readonly string AutostartLnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Tresor-Backup.lnk");
        public static readonly string StartMenuLnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Tresor-Backup.lnk");

        const string McpName = "tresor-backup";

        public static void DelFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Runs a program without a window and returns its exit code; stdout and stderr both go to
        /// output. On timeout the process is killed and -1 returned.
        /// </summary>
        public static int RunHidden(string exe, string args, out string output, int timeoutMs)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(psi))
            {
                // Both pipes are read at the same time, so neither can fill up and block the other.
                var o = p.StandardOutput.ReadToEndAsync();
                var e = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    output = "";
                    return -1;
                }
                output = o.Result + e.Result;
                return p.ExitCode;
            }
        }

        /// <summary>Legt eine Windows-Verknüpfung über das COM-Objekt WScript.Shell an.</summary>
        public static void Lnk(string path, string target, string args, string description)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            dynamic lnk = shell.CreateShortcut(path);
            lnk.TargetPath = target;
            lnk.Arguments = args;
            lnk.Description = description;
            lnk.WorkingDirectory = Path.GetDirectoryName(target);
            lnk.Save();
        }

        /// <summary>Alter Autostart-Eintrag aus Version 1.0; Fehler werden übergangen.</summary>
        public static void RemoveRunValue()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (k != null) k.DeleteValue("Tresor-Backup", false);
            }
            catch { }
        }

        /// <summary>Claude Code im PATH, sonst an den Orten der beiden Installationsarten; null, wenn keins da ist.</summary>
        public static string FindClaude()
        {
            foreach (var eintrag in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                string dir = eintrag.Trim().Trim('"');
                if (dir.Length == 0) continue;
                // A malformed PATH entry is skipped.
                foreach (var name in new[] { "claude.exe", "claude.cmd" })
                    try { string f = Path.Combine(dir, name); if (File.Exists(f)) return f; } catch { }
            }
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "claude.exe");
            if (File.Exists(local)) return local;
            string npm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "claude.cmd");
            return File.Exists(npm) ? npm : null;
        }

        /// <summary>
        /// Registers (on) or removes (off) the MCP server with Claude Code for the current user.
        /// Never throws: a failure comes back as false with the reason in msg.
        /// </summary>
        public static bool ClaudeMcp(bool on, string exe, out string msg)
        {
            string claude = FindClaude();
            if (claude == null) { msg = "Claude Code ist auf diesem PC nicht installiert."; return false; }
            try
            {
                string o;
                // An entry from an earlier install is removed first, since add refuses an existing
                // name; remove exits 1 when there was none.
                Claude(claude, "mcp remove --scope user " + McpName, out o);
                if (on)
                {
                    bool ok = Claude(claude, "mcp add --scope user " + McpName + " -- \"" + exe + "\" --mcp", out o) == 0;
                    msg = ok ? "" : "Claude Code meldet: " + o.Trim();
                    return ok;
                }
                // Off counts as done when no entry is left; get exits 0 only while one exists.
                bool weg = Claude(claude, "mcp get " + McpName, out o) != 0;
                msg = weg ? "" : "Der Eintrag bei Claude Code ist noch da.";
                return weg;
            }
            catch (Exception e) { msg = "Claude Code lässt sich nicht starten: " + e.Message; return false; }
        }

        static int Claude(string claude, string args, out string output) { return RunHidden(claude, args, out output, 30000); }
    }
}
