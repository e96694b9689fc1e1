/*
 * Exercises Werkzeug against a real claude found on PATH and programs in /bin: adding and removing
 * the tresor-backup MCP entry, the case where claude is missing, and RunHidden with output
 * capture, a time limit and a missing program.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TresorBackup
{
    /// <summary>Anmeldung bei Claude Code (echtes claude aus npm im PATH) und versteckte Prozesse.</summary>
    public class WerkzeugTests
    {
        [Fact]
        public void ClaudeMcp_MeldetAnUndWiederAb()
        {
            // The exe need not exist; the test only checks that its path and --mcp are registered.
            string exe = Path.Combine(Cfg.Dir, "TresorBackup.exe"), msg, o;
            Assert.True(Werkzeug.ClaudeMcp(true, exe, out msg), msg);
            string claude = Werkzeug.FindClaude();
            Assert.Equal(0, Werkzeug.RunHidden(claude, "mcp get tresor-backup", out o, 30000));
            Assert.Contains(exe, o);
            Assert.Contains("--mcp", o);
            // Adding twice and removing twice both succeed, so repeated calls are harmless.
            Assert.True(Werkzeug.ClaudeMcp(true, exe, out msg), msg);
            Assert.True(Werkzeug.ClaudeMcp(false, null, out msg), msg);
            // After removal, "claude mcp get" exits with a nonzero code.
            Assert.NotEqual(0, Werkzeug.RunHidden(claude, "mcp get tresor-backup", out o, 30000));
            Assert.True(Werkzeug.ClaudeMcp(false, null, out msg), msg);
        }

        [Fact]
        public void ClaudeMcp_OhneClaudeCode_FalseMitGrund()
        {
            string path = Environment.GetEnvironmentVariable("PATH"), msg;
            // PATH points at the scratch folder, where no claude exists; it is restored before the
            // message is checked.
            Environment.SetEnvironmentVariable("PATH", Umgebung.Scratch);
            try { Assert.False(Werkzeug.ClaudeMcp(true, "TresorBackup.exe", out msg)); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Equal("Claude Code ist auf diesem PC nicht installiert.", msg);
        }

        [Fact]
        public void RunHidden_BeideAusgaben_AbbruchNachZeit()
        {
            string o;
            // The exit code is returned, and o holds both standard output and standard error.
            Assert.Equal(3, Werkzeug.RunHidden("/bin/sh", "-c \"echo aus; echo fehler >&2; exit 3\"", out o, 10000));
            Assert.Contains("aus", o);
            Assert.Contains("fehler", o);
            var uhr = Stopwatch.StartNew();
            // On timeout it returns -1 and does not wait out the 20-second sleep.
            Assert.Equal(-1, Werkzeug.RunHidden("/bin/sleep", "20", out o, 300));
            Assert.True(uhr.ElapsedMilliseconds < 10000);
            // A missing program is not reported as a return code; Win32Exception reaches the
            // caller.
            Assert.Throws<Win32Exception>(() => Werkzeug.RunHidden(Path.Combine(Umgebung.Scratch, "fehlt.exe"), "", out o, 1000));
        }
    }
}
