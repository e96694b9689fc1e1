/*
 * Starts the program as MCP server (--mcp), as uninstaller (--deinstallieren) or as the single
 * tray instance. A named mutex allows one tray instance; a second start asks the running one to
 * show its settings and exits. The tray instance prepares its folder, clears leftover update files
 * and hooks error logging before the message loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace TresorBackup
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Aufruf von Claude: als MCP-Server über Standardein- und -ausgabe laufen.
            if (args.Contains("--mcp")) { Mcp.Run(); return; }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            if (args.Contains("--deinstallieren")) { Uninstall.Run(); return; }
            bool neu;
            // Test mode uses another mutex name, so both kinds can run side by side; the using
            // block keeps ownership until the message loop ends.
            using (var mtx = new Mutex(true, "TresorBackup.Tray" + (Werkzeug.Test ? ".Test" : ""), out neu))
            {
                // Nach der Installation kann die alte Instanz noch kurz laufen – bis zu fünf Sekunden auf ihr Ende warten.
                for (int i = 0; !neu && i < 10 && args.Contains("--nach-installation"); i++)
                { Thread.Sleep(500); try { neu = mtx.WaitOne(0); } catch (AbandonedMutexException) { neu = true; } }
                // If even the waiting did not win ownership, the running instance is signalled, or
                // a notice is shown when its event cannot be opened.
                if (!neu)
                {
                    try { using (var ev = EventWaitHandle.OpenExisting(App.ShowSettingsEvent)) ev.Set(); }
                    catch { Dlg.Info(null, "Tresor-Backup", "Tresor-Backup läuft schon – Symbol unten rechts neben der Uhr."); }
                    return;
                }
                Directory.CreateDirectory(Cfg.Dir);
                // Übriggebliebene alte Programmdateien einer Aktualisierung aufräumen.
                try { foreach (var f in Directory.GetFiles(Cfg.Dir, "*.alt-*")) Werkzeug.DelFile(f); } catch { }
                Log.W("Gestartet, Version " + Cfg.Version);
                System.Windows.Forms.Application.ThreadException += (s, e) => Log.W("FEHLER " + e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.W("FEHLER " + e.ExceptionObject);
                System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += (s, e) =>
                {
                    Log.W("FEHLER " + e.Exception);
                    // Marking the exception handled keeps the dispatcher running after the message
                    // is shown.
                    e.Handled = true;
                    Dlg.Info(null, "Tresor-Backup", "Da ist etwas schiefgelaufen:\n" + e.Exception.Message + "\n\nDetails stehen im Protokoll.");
                };
                System.Windows.Forms.Application.Run(new App());
            }
        }
    }
}
