/*
 * Checks the folder suggestions made during setup: Laufwerke.ObsidianVaults is expected to read
 * Obsidian's obsidian.json under the roaming application-data folder, and Laufwerke.CloudFolders
 * to turn an iCloudDrive folder in the user profile and the OneDrive environment variables into
 * labelled paths. Each test creates real folders, a config file or environment variables, checks
 * the result, and undoes what it wrote in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace TresorBackup
{
    /// <summary>Was die Ordner- und die Zielseite der Einrichtung vorschlagen.</summary>
    public class LaufwerkeTests
    {
        [Fact]
        public void ObsidianVaults_JederVorhandeneTresorEinmal()
        {
            string tresor = Path.Combine(Umgebung.Scratch, "Obsidian Tresor");
            Directory.CreateDirectory(tresor);
            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"obsidian\obsidian.json");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // Entries a and b point at the same existing folder and c at one that is never
            // created, so the single expected result proves both steps: a and b collapse to one
            // entry, and c is dropped.
            var vaults = new Dictionary<string, object> { { "a", new { path = tresor } }, { "b", new { path = tresor } }, { "c", new { path = tresor + " weg" } } };
            File.WriteAllText(cfg, new JavaScriptSerializer().Serialize(new { vaults }));
            try { Assert.Equal(new[] { tresor }, Laufwerke.ObsidianVaults()); }
            finally { File.Delete(cfg); }
        }

        [Fact]
        public void CloudFolders_NurVorhandene_ErsterNameJePfad()
        {
            string icloud = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "iCloudDrive");
            string firma = Path.Combine(Umgebung.Scratch, "OneDrive - Firma");
            Directory.CreateDirectory(icloud);
            Directory.CreateDirectory(firma);
            // OneDriveCommercial and OneDrive share one existing path, while OneDriveConsumer
            // points nowhere; the expected label "OneDrive (Arbeit)" shows that the first name
            // found for a path wins.
            Environment.SetEnvironmentVariable("OneDriveCommercial", firma);
            Environment.SetEnvironmentVariable("OneDrive", firma);
            Environment.SetEnvironmentVariable("OneDriveConsumer", firma + " weg");
            try
            {
                var c = Laufwerke.CloudFolders();
                Assert.Equal(new[] { "iCloud Drive", "OneDrive (Arbeit)" }, c.Select(x => x.Key));
                Assert.Equal(new[] { icloud, firma }, c.Select(x => x.Value));
            }
            finally
            {
                // Setting a variable to null removes it, so later tests see no OneDrive variables.
                foreach (var v in new[] { "OneDriveCommercial", "OneDrive", "OneDriveConsumer" }) Environment.SetEnvironmentVariable(v, null);
                Directory.Delete(icloud);
            }
        }
    }
}
