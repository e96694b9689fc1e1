/*
 * Removes the program after two questions: the first aborts everything, the second decides whether
 * settings, stored password and keys are also deleted. It stops other running copies, removes
 * shortcuts, the autostart entry, the uninstall registration and the Claude entry, and deletes
 * helper files. The final deletion is handed to a hidden cmd process.
 */
using System.IO;

namespace TresorBackup
{
    /// <summary>Deinstallieren (Knopf in den Einstellungen): fragt nach einer Bestätigung und lässt einen Helfer das Programm entfernen.</summary>
    static class Uninstall
    {
        public static void Run()
        {
            if (!Dlg.Ask(null, "Tresor-Backup entfernen",
                "Tresor-Backup von diesem PC entfernen?\n\nDeine Sicherungen auf Festplatten und Servern bleiben erhalten.",
                "Entfernen", "Abbrechen", true)) return;
            bool wipe = Dlg.Ask(null, "Tresor-Backup entfernen",
                "Auch Einstellungen, gespeichertes Passwort und SSH-Schlüssel löschen?\n\nWenn du Tresor-Backup später neu installierst, brauchst du sie sonst nicht neu einzurichten.",
                "Auch löschen", "Behalten", true);
            int me = System.Diagnostics.Process.GetCurrentProcess().Id;
            // Every TresorBackup process except this one is killed; failures are ignored so
            // removal goes on.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("TresorBackup"))
            { if (p.Id != me) { try { p.Kill(); p.WaitForExit(3000); } catch { } } }
            Werkzeug.DelFile(Werkzeug.AutostartLnk);
            Werkzeug.DelFile(Werkzeug.StartMenuLnk);
            Werkzeug.RemoveRunValue();
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Tresor-Backup", false); } catch { }
            string _; Werkzeug.ClaudeMcp(false, null, out _); // den Tresor-MCP-Eintrag bei Claude abmelden
            string dir = Cfg.Dir;
            try { foreach (var f in Directory.GetFiles(dir, "*.alt-*")) Werkzeug.DelFile(f); } catch { }
            Werkzeug.DelFile(Path.Combine(dir, "restic.exe"));
            Werkzeug.DelFile(Path.Combine(dir, "LIZENZ-restic.txt"));
            Aktualisierung.Aufraeumen();
            string entfernen = wipe ? "rmdir /s /q \"" + dir + "\"" : "del /f /q \"" + Path.Combine(dir, "TresorBackup.exe") + "\"";
            // ping -n 3 to the local host delays the command by about two seconds; with wipe the
            // whole folder is removed, otherwise only the program file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                "/c ping -n 3 127.0.0.1 >nul & " + entfernen)
            { CreateNoWindow = true, UseShellExecute = false });
            Dlg.Info(null, "Tresor-Backup", "Tresor-Backup wurde entfernt." + (wipe ? "" : "\n\nEinstellungen und Schlüssel liegen noch in:\n" + dir));
        }
    }
}
