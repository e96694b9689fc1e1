using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

// The tests share the install folder, the settings file and the working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TresorBackup
{
    /// <summary>
    /// What the setup leaves in Cfg.Dir (restic.exe, here a link to Debian's restic, and the saved
    /// password), plus restic repositories of kind "ordner" with real snapshots of C:\vault.
    /// </summary>
    internal static class Umgebung
    {
        public const string Passwort = "test-passwort-123";
        public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "tresor-test-" + Guid.NewGuid().ToString("N"));
        static readonly Lazy<Ablage[]> repos = new Lazy<Ablage[]>(Anlegen);

        static Umgebung()
        {
            Directory.CreateDirectory(Cfg.Dir);
            if (!File.Exists(Cfg.Restic)) Process.Start("ln", "-s /usr/bin/restic \"" + Cfg.Restic + "\"").WaitForExit();
        }

        /// <summary>Platte1 mit zwei Ständen, Platte2 mit einem.</summary>
        public static Ablage[] Repos { get { return repos.Value; } }

        public static Ablage Ordner(string name) { return new Ablage { Art = "ordner", Name = name, Pfad = Path.Combine(Scratch, "ziel " + name) }; }

        static Ablage[] Anlegen()
        {
            Pw.Save(Passwort);
            var a = Ordner("Platte1");
            var b = Ordner("Platte2");
            Assert.Null(Restic.Prepare(a, Passwort));
            Assert.Null(Restic.Prepare(b, Passwort));
            Sichern(a, "Version 1", "Notizen/a.md");
            Sichern(a, "Version 2", "Notizen/recap-1.md");
            Sichern(b, "Nur einmal", "Notizen/b.md");
            return new[] { a, b };
        }

        /// <summary>
        /// Backs up C/vault relative to the scratch folder, so the snapshot holds /C/vault, the
        /// path restic gives the Windows folder C:\vault.
        /// </summary>
        static void Sichern(Ablage a, string start, string notiz)
        {
            string vault = Path.Combine(Scratch, "C", "vault");
            Directory.CreateDirectory(Path.Combine(vault, "Notizen"));
            File.WriteAllText(Path.Combine(vault, "Start.md"), start);
            File.WriteAllText(Path.Combine(vault, notiz), "Notiz " + notiz);
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Scratch);
            try { Assert.Equal(0, Restic.Run(a, Passwort, "backup", "C/vault").Code); }
            finally { Directory.SetCurrentDirectory(cwd); }
        }

        /// <summary>Schreibt die Einstellungen, wie sie die Einrichtung speichert.</summary>
        public static void Einrichten(params Ablage[] ablagen)
        {
            var e = new Einstellungen { Wissensordner = @"C:\vault" };
            e.Ablagen.AddRange(ablagen);
            e.Speichern();
        }

        /// <summary>
        /// One JSON-RPC line handled as Mcp.Run handles it: parsed, then Handle(method, params).
        /// </summary>
        public static Dictionary<string, object> McpZeile(string zeile)
        {
            var req = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(zeile);
            var handle = typeof(Mcp).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Static);
            try { return (Dictionary<string, object>)handle.Invoke(null, new object[] { (string)req["method"], req.ContainsKey("params") ? req["params"] as Dictionary<string, object> : null }); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>tools/call eines Werkzeugs; gibt den Text zurück und ob er ein Fehler ist.</summary>
        public static string Aufruf(string name, string argumente, out bool fehler)
        {
            var r = McpZeile("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"" + name + "\",\"arguments\":" + argumente + "}}");
            fehler = (bool)r["isError"];
            return (string)((Dictionary<string, object>)((object[])r["content"])[0])["text"];
        }
    }
}
