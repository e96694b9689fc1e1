/*
 * Runs the real restic through Restic against folder repositories: Prepare creating or opening a
 * target, Snapshots listing and ordering, and Short turning a failed run into one short line. The
 * repositories come from Umgebung and share the password Umgebung.Passwort.
 */
using System;
using System.IO;
using Xunit;

namespace TresorBackup
{
    /// <summary>Die restic-Aufrufe, auf denen Sicherung, Passwortwechsel und Einrichtung ruhen.</summary>
    public class ResticTests
    {
        [Fact]
        public void Prepare_LegtFehlendesZielAn_ErkenntFalschesPasswort()
        {
            var a = Umgebung.Ordner("Neu mit Leerzeichen");
            // The first call creates the repository (its config file appears), and the second
            // finds it and again returns null; a different password returns a German message
            // naming the target.
            Assert.Null(Restic.Prepare(a, Umgebung.Passwort));
            Assert.True(File.Exists(Path.Combine(a.Pfad, "config")));
            Assert.Null(Restic.Prepare(a, Umgebung.Passwort));
            Assert.Equal("Falsches Passwort für „Neu mit Leerzeichen“.", Restic.Prepare(a, "anderes-passwort"));
            var datei = Path.Combine(Umgebung.Scratch, "datei");
            File.WriteAllText(datei, "");
            // A repository path below a regular file cannot be created, so the message starts with
            // the target name and a colon.
            Assert.StartsWith("Kaputt: ", Restic.Prepare(new Ablage { Art = "ordner", Name = "Kaputt", Pfad = Path.Combine(datei, "repo") }, Umgebung.Passwort));
        }

        [Fact]
        public void Snapshots_NeuesterZuerst_FehlerMitKurzerMeldung()
        {
            var liste = Restic.Snapshots(Umgebung.Repos[0], Umgebung.Passwort);
            Assert.Equal(2, liste.Count);
            Assert.True(liste[0].Time > liste[1].Time);
            Assert.All(liste, s => Assert.Equal("Platte1", s.RepoName));
            // A failure throws, and the exception message keeps restic's own error text.
            var ex = Assert.Throws<Exception>(() => Restic.Snapshots(Umgebung.Repos[0], "anderes-passwort"));
            Assert.Contains("wrong password", ex.Message);
        }

        [Fact]
        public void Short_LetzteZeileKurzUndVerstaendlich()
        {
            Func<string, string, string> kurz = (err, aus) => Restic.Short(new Restic.Result { Code = 3, Err = err, Out = aus });
            // Known SSH failures are mapped to fixed German phrases.
            Assert.Equal("Server lehnt den Schlüssel ab", kurz("open repository\nbackup@nas: Permission denied (publickey).\n", ""));
            Assert.Equal("Server nicht erreichbar", kurz("ssh: connect to host nas port 22: Connection refused", ""));
            Assert.Equal("Server nicht erreichbar", kurz("ssh: connect to host nas port 22: Connection timed out", ""));
            // An error text of only whitespace falls back to the output, and the last non-empty
            // line is used.
            Assert.Equal("zweite", kurz(" ", "erste\nzweite\n\n"));
            // With no text at all, the result is "Exit " plus the exit code, here 3.
            Assert.Equal("Exit 3", kurz(null, null));
            // Long lines are cut to 160 characters.
            Assert.Equal(new string('x', 160), kurz(new string('x', 300), ""));
        }
    }
}
