using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TresorBackup
{
    /// <summary>Einstellungen, Übernahme aus Version 1.0, Passwortablage und Protokoll.</summary>
    public class EinstellungenTests
    {
        [Fact]
        public void SpeichernUndLaden_BringtWerteInIhreGrenzen()
        {
            var e = new Einstellungen { Wissensordner = @"D:\Notizen\Wissen\", Zeitplan = "stündlich", Wartezeit = 999, Stunden = 0, Uhrzeit = 30,
                Komprimierung = "zstd", Pruefen = "täglich", Letzte = 0, TageBehalten = 0, Wochen = 0, Monate = 0, Jahre = 0, Ausnahmen = null };
            e.Ablagen.Add(new Ablage { Name = "NAS", Server = "nas", Port = 2222, Benutzer = "backup", Pfad = "/srv/tresor" });
            e.Speichern();
            var l = Einstellungen.Laden();
            Assert.Equal(new object[] { "aenderung", 240, 1, 23, "auto", "nie", 1 },
                new object[] { l.Zeitplan, l.Wartezeit, l.Stunden, l.Uhrzeit, l.Komprimierung, l.Pruefen, l.Letzte });
            Assert.Empty(l.Ausnahmen);
            Assert.Equal("sftp:backup@nas:/srv/tresor", l.Ablagen[0].RepoUrl());
            Assert.Equal("backup@nas:2222:/srv/tresor", l.Ablagen[0].Beschreibung());
            Assert.Equal("/D/Notizen/Wissen", l.VaultPosix());
        }

        [Fact]
        public void Laden_AlteDateiOhneWochen_UndUnlesbareDatei()
        {
            File.Delete(Cfg.Key);
            File.WriteAllText(Cfg.SettingsFile, "{\"Wissensordner\":\"C:\\\\vault\",\"Ablagen\":[],\"TageBehalten\":3}");
            var e = Einstellungen.Laden();
            Assert.Equal(new[] { "--keep-daily", "3" }, e.KeepArgs());
            Assert.Equal("nie", e.Pruefen);
            File.WriteAllText(Cfg.SettingsFile, "{kaputt");
            Assert.Null(Einstellungen.Laden());
            Assert.Contains("Einstellungen nicht lesbar: ", File.ReadAllText(Cfg.LogFile));
        }

        [Fact]
        public void KeepArgs_JeRegelEinPaar_OhneRegelDerLetzteStand()
        {
            var e = new Einstellungen { Letzte = 0, TageBehalten = 7, Wochen = 4, Monate = 0, Jahre = 2 };
            Assert.Equal(new[] { "--keep-daily", "7", "--keep-weekly", "4", "--keep-yearly", "2" }, e.KeepArgs());
            e = new Einstellungen { Letzte = 0, TageBehalten = 0, Wochen = 0, Monate = 0, Jahre = 0 };
            Assert.Equal(new[] { "--keep-last", "1" }, e.KeepArgs());
        }

        [Fact]
        public void Migration_UebernimmtVersion10NurMitOrdner()
        {
            string wissen = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Wissen");
            File.Delete(Cfg.SettingsFile);
            Pw.Save(Umgebung.Passwort);
            File.WriteAllText(Cfg.Key, "schluessel");
            try
            {
                Assert.Null(Einstellungen.Laden());
                Directory.CreateDirectory(wissen);
                File.WriteAllText(Cfg.SettingsFile, "{kaputt");
                Assert.Null(Einstellungen.Laden());
                Assert.Equal("{kaputt", File.ReadAllText(Cfg.SettingsFile));
                File.Delete(Cfg.SettingsFile);
                var e = Einstellungen.Laden();
                Assert.Equal(wissen, e.Wissensordner);
                Assert.Equal(new[] { "sftp:tresorbackup@10.10.10.20:/mnt/bknvme/tresor-backup/repo", "sftp:tresorbackup@10.10.10.20:/mnt/hdd24/tresor-backup/repo" },
                    e.Ablagen.Select(a => a.RepoUrl()));
                Assert.Equal(new[] { "--keep-daily", "2" }, e.KeepArgs());
                var gespeichert = Einstellungen.Laden();
                Assert.Equal(new[] { "NVMe", "HDD" }, gespeichert.Ablagen.Select(a => a.Name));
                Assert.Equal(new[] { "--keep-daily", "2" }, gespeichert.KeepArgs());
            }
            finally { File.Delete(Cfg.Key); File.Delete(Cfg.SettingsFile); if (Directory.Exists(wissen)) Directory.Delete(wissen); }
        }

        [Fact]
        public void Pw_VerschluesseltGespeichert_UnlesbarGibtNull()
        {
            try
            {
                Pw.Save("geheim äöü 123");
                Assert.Equal("geheim äöü 123", Pw.Load());
                Assert.DoesNotContain("geheim", Encoding.UTF8.GetString(File.ReadAllBytes(Cfg.PwFile)));
                File.WriteAllBytes(Cfg.PwFile, new byte[] { 1, 2, 3 });
                Assert.Null(Pw.TryLoad());
                File.Delete(Cfg.PwFile);
                Assert.Null(Pw.TryLoad());
            }
            finally { Pw.Save(Umgebung.Passwort); }
        }

        [Fact]
        public void Log_UeberEinerMillionBytesBleibtDieNeuereHaelfte()
        {
            File.WriteAllLines(Cfg.LogFile, Enumerable.Range(0, 20000).Select(i => "Zeile " + i.ToString("D5") + new string('.', 50)));
            Log.W("neu");
            var z = File.ReadAllLines(Cfg.LogFile);
            Assert.Equal(10001, z.Length);
            Assert.StartsWith("Zeile 10000", z[0]);
            Assert.EndsWith("  neu", z[10000]);
        }
    }
}
