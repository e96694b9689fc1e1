/*
 * Drives the MCP server in-process: Umgebung.Einrichten saves settings with the knowledge folder
 * C:\vault and chosen targets, and Umgebung.McpZeile passes one JSON-RPC request at a time to
 * Mcp's private Handle. The tests check the session handshake and the text of the four tools:
 * snapshots per target, folder listings, file reads by snapshot and target, pattern search, and
 * errors. The shared repositories Platte1 (two snapshots) and Platte2 (one) are built once on
 * first use of Umgebung.Repos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TresorBackup
{
    /// <summary>Der MCP-Server (--mcp): was Claude fragt und was es aus den Sicherungen bekommt.</summary>
    public class McpTests
    {
        /// <summary>
        /// Fails the test with the returned text as its message when the tool flags an error, so a
        /// success test never passes on an error string.
        /// </summary>
        static string Aufruf(string name, string argumente)
        {
            bool fehler;
            string text = Umgebung.Aufruf(name, argumente, out fehler);
            Assert.False(fehler, text);
            return text;
        }

        [Fact]
        public void Sitzung_NenntZieleUndDieVierWerkzeuge()
        {
            Umgebung.Einrichten(Umgebung.Repos);
            var init = Umgebung.McpZeile("{\"jsonrpc\":\"2.0\",\"id\":0,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\"}}");
            Assert.Equal("2024-11-05", init["protocolVersion"]);
            // The instructions name the knowledge folder in parentheses and list the target names
            // in single quotes.
            Assert.Contains("(C:\\vault)", (string)init["instructions"]);
            Assert.Contains("'Platte1', 'Platte2'", (string)init["instructions"]);
            Assert.Empty(Umgebung.McpZeile("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}"));
            var tools = (object[])Umgebung.McpZeile("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}")["tools"];
            Assert.Equal(new[] { "sicherungen_liste", "ordner_liste", "datei_lesen", "datei_suchen" },
                tools.Select(t => (string)((Dictionary<string, object>)t)["name"]));
            // An unknown method throws instead of answering; McpZeile unwraps the reflection
            // exception, so Assert.Throws sees the plain Exception type.
            Assert.Throws<Exception>(() => Umgebung.McpZeile("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"resources/list\"}"));
        }

        [Fact]
        public void SicherungenListe_JederStandJeZiel_FehlerNurBeimEinenZiel()
        {
            // The drive target matches no connected volume and the "Leer" folder holds no
            // repository; each must get its own error line while both repositories still list
            // their snapshots.
            var usb = new Ablage { Art = "laufwerk", Name = "USB", VolumeId = "0000ABCD", Pfad = "Tresor-Backup" };
            Umgebung.Einrichten(Umgebung.Repos[0], Umgebung.Repos[1], usb, Umgebung.Ordner("Leer"));
            var zeilen = Aufruf("sicherungen_liste", "{}").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Each snapshot line is the target name, date and time to the minute, and an
            // eight-digit hex id, separated by two spaces.
            Assert.Equal(2, zeilen.Count(z => Regex.IsMatch(z, @"^Platte1  \d{4}-\d\d-\d\d \d\d:\d\d  [0-9a-f]{8}$")));
            Assert.Single(zeilen, z => z.StartsWith("Platte2  "));
            Assert.Contains("USB  not connected", zeilen);
            Assert.Single(zeilen, z => z.StartsWith("Leer  not reachable: "));
        }

        [Fact]
        public void OrdnerListe_ZeigtEintraegeRelativZumWissensordner()
        {
            Umgebung.Einrichten(Umgebung.Repos);
            var wurzel = Aufruf("ordner_liste", "{}");
            Assert.StartsWith("Stand ", wurzel);
            // Carriage returns are stripped so the check holds with either line ending.
            Assert.Contains("[Ordner] Notizen\n", wurzel.Replace("\r", ""));
            // Start.md holds "Version 2" from the newest Platte1 snapshot, which is 9 bytes.
            Assert.Contains("Start.md  (9 B)", wurzel);
            // The root listing does not descend into folders, so Notizen/recap-1.md is absent.
            Assert.DoesNotContain("recap", wurzel);
            // Leading and trailing slashes are accepted, and the entries show their path relative
            // to the knowledge folder.
            var notizen = Aufruf("ordner_liste", "{\"pfad\":\"/Notizen/\"}");
            Assert.Contains("Notizen/a.md  (", notizen);
            Assert.Contains("Notizen/recap-1.md  (", notizen);
        }

        [Fact]
        public void DateiLesen_NachStandUndAblage()
        {
            Umgebung.Einrichten(Umgebung.Repos);
            // Without arguments, the newest snapshot of the first target is read; the header ends
            // with the target name, then a "---" line and the content.
            Assert.EndsWith("(Platte1)\n---\nVersion 2", Aufruf("datei_lesen", "{\"pfad\":\"Start.md\"}"));
            // With Platte1's two snapshots, "vortag" yields the older one, which still holds
            // "Version 1".
            Assert.EndsWith("---\nVersion 1", Aufruf("datei_lesen", "{\"pfad\":\"Start.md\",\"stand\":\"vortag\"}"));
            Assert.EndsWith("---\nNotiz Notizen/a.md", Aufruf("datei_lesen", "{\"pfad\":\"\\\\Notizen\\\\a.md\"}"));
            // The target name matches regardless of case.
            Assert.EndsWith("(Platte2)\n---\nNur einmal", Aufruf("datei_lesen", "{\"pfad\":\"Start.md\",\"ablage\":\"platte2\"}"));
        }

        [Fact]
        public void DateiSuchen_FindetNachMusterOhneGrossKlein()
        {
            Umgebung.Einrichten(Umgebung.Repos);
            Assert.EndsWith("(Platte1), 1 Treffer\nNotizen/recap-1.md", Aufruf("datei_suchen", "{\"muster\":\"*RECAP*\"}"));
        }

        [Fact]
        public void Fehler_KommenAlsWerkzeugfehler()
        {
            Umgebung.Einrichten(Umgebung.Repos);
            // Each case maps tool arguments to the exact error text expected: a ".." segment is
            // refused, Platte2 has only one snapshot, and the id ffffffff does not exist.
            var faelle = new Dictionary<string, string>
            {
                { "{\"pfad\":\"Notizen/../../geheim.md\"}", "Fehler: '..' is not allowed" },
                { "{\"pfad\":\"Start.md\",\"ablage\":\"Platte2\",\"stand\":\"vortag\"}", "Fehler: No previous-day snapshot yet" },
                { "{\"pfad\":\"Start.md\",\"stand\":\"ffffffff\"}", "Fehler: Snapshot ffffffff not found" },
            };
            foreach (var f in faelle)
            {
                bool fehler;
                // Errors come back as tool text beginning with "Fehler: " and flagged by isError,
                // not as exceptions.
                Assert.Equal(f.Value, Umgebung.Aufruf("datei_lesen", f.Key, out fehler));
                Assert.True(fehler);
            }
        }

        [Fact]
        public void OhneEinrichtung_NenntDenFehlendenSchritt()
        {
            var repos = Umgebung.Repos;
            bool fehler;
            // Removing the settings file and the key makes the tools report that setup has never
            // run.
            File.Delete(Cfg.SettingsFile);
            File.Delete(Cfg.Key);
            Assert.Equal("Fehler: Tresor-Backup is not set up yet (start it once).", Umgebung.Aufruf("sicherungen_liste", "{}", out fehler));
            Assert.True(fehler);
            Umgebung.Einrichten(repos);
            File.Delete(Cfg.PwFile);
            // The password is saved again in finally, so later tests can still open the
            // repositories.
            try { Assert.Equal("Fehler: No backup password set yet (start Tresor-Backup once).", Umgebung.Aufruf("sicherungen_liste", "{}", out fehler)); }
            finally { Pw.Save(Umgebung.Passwort); }
            // Settings with no targets give their own message.
            Umgebung.Einrichten();
            Assert.Equal("Fehler: No backup targets set up.", Umgebung.Aufruf("sicherungen_liste", "{}", out fehler));
        }
    }
}
