using System;
using System.IO;
using System.Text;
using Xunit;

namespace TresorBackup
{
    /// <summary>Update-Suche gegen den Ersatz-Server aus stubs/: Unterschrift, Prüfsumme, Version.</summary>
    public class AktualisierungTests : IClassFixture<UpdateServer>
    {
        const string Json = "tresorbackup/latest.json", Datei = "TresorBackup-Setup.exe";
        readonly UpdateServer server;
        readonly byte[] inhalt = File.ReadAllBytes(typeof(AktualisierungTests).Assembly.Location);

        public AktualisierungTests(UpdateServer server)
        {
            this.server = server;
            Environment.SetEnvironmentVariable("TRESOR_BACKUP_UPDATEURL", server.Basis);
        }

        [Fact]
        public void NeuereVersion_WirdGefundenUndGeladen()
        {
            server.Veroeffentlichen("tresorbackup", "1.4.0", Datei, inhalt);
            var u = Aktualisierung.Pruefen();
            Assert.Equal("1.4.0", u.Version);
            string f = Aktualisierung.Laden(u);
            Assert.Equal(Path.Combine(Aktualisierung.Ordner, Datei), f);
            Assert.Equal(inhalt, File.ReadAllBytes(f));
        }

        [Fact]
        public void Abgewiesen_VeraenderteBeschreibung_FalschePruefsumme_GleicheVersion()
        {
            server.Veroeffentlichen("tresorbackup", "1.4.0", Datei, inhalt);
            var echt = server.Dateien[Json];
            server.Dateien[Json] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(echt).Replace("1.4.0", "1.4.1"));
            Assert.Equal("Unterschrift des Updates ungültig", Assert.Throws<Exception>(() => Aktualisierung.Pruefen()).Message);

            server.Dateien[Json] = echt;
            var u = Aktualisierung.Pruefen();
            var falsch = (byte[])inhalt.Clone();
            falsch[100] ^= 1;
            server.Dateien["tresorbackup/" + Datei] = falsch;
            Assert.Equal("Update-Datei beschädigt (Prüfsumme passt nicht)", Assert.Throws<Exception>(() => Aktualisierung.Laden(u)).Message);
            Assert.Empty(Directory.GetFiles(Aktualisierung.Ordner));

            server.Veroeffentlichen("tresorbackup", "1.3.0", Datei, inhalt);
            Assert.Null(Aktualisierung.Pruefen());
        }
    }
}
