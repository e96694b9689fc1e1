/*
 * Checks for and downloads program updates from an update server. Pruefen fetches latest.json and
 * its signature, checks the signature against an RSA public key read from an embedded resource,
 * and returns an Info only when the offered version is newer than Cfg.Version. Laden takes that
 * Info, downloads the named file into a temp folder and accepts it only if its size and SHA-256
 * match the signed values. Both methods build their URLs from Basis and Id, and the folder in
 * Ordner is cleared by Aufraeumen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TresorBackup
{
    // =============================================================
    // Automatische Aktualisierung:
    //   Prüfsumme  -  RSA-Unterschrift  -  der Schlüssel ist ins Programm eingebrannt
    // =============================================================
    static class Aktualisierung
    {
        public const string Id = "tresorbackup";
        /// <summary>
        /// TRESOR_BACKUP_UPDATEURL points the update search at another server, such as a test server.
        /// </summary>
        public static readonly string Basis = Environment.GetEnvironmentVariable("TRESOR_BACKUP_UPDATEURL") ?? "https://updates.example/apps/downloads/";
        public static readonly string Ordner = Path.Combine(Path.GetTempPath(), "Tresor-Backup-Update");

        /// <summary>
        /// Holds the signed fields of latest.json, where Sha256 is stored in lowercase hex so it
        /// can be compared directly with the computed hash in Laden.
        /// </summary>
        public class Info
        {
            public string Version, Datei, Sha256, Hinweis;
            public long Groesse;
        }

        static string Schluessel()
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SkySchluessel"))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        static WebClient Client()
        {
            // If setting the combined TLS 1.2 and 1.3 flags throws, only TLS 1.2 is set.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            var c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "fentaLix-Updater/1.0 (tresorbackup " + Cfg.Version + ")";
            c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return c;
        }

        public static Info Pruefen()
        {
            var baum = Basis + Id + "/";
            // The changing tick value makes each request URL unique so caches don't return an
            // older latest.json or latest.sig.
            var noCache = "?t=" + DateTime.UtcNow.Ticks;
            byte[] json, sig;
            using (var c = Client())
            {
                json = c.DownloadData(baum + "latest.json" + noCache);
                sig = Convert.FromBase64String(Encoding.ASCII.GetString(c.DownloadData(baum + "latest.sig" + noCache)).Trim());
            }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(Schluessel());
                // The signature covers the raw JSON bytes, so nothing from the file is parsed or
                // trusted before this check passes.
                if (!rsa.VerifyData(json, CryptoConfig.MapNameToOID("SHA256"), sig))
                    throw new Exception("Unterschrift des Updates ungültig");
            }

            var js = new JavaScriptSerializer();
            var v = js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(json));
            if ((v["id"] as string) != Id)
                throw new Exception("Update gehört zu einem anderen Programm");

            var info = new Info
            {
                Version = (string)v["version"],
                Datei = (string)v["datei"],
                Groesse = Convert.ToInt64(v["groesse"]),
                Sha256 = ((string)v["sha256"]).ToLowerInvariant(),
                Hinweis = v.ContainsKey("hinweis") ? v["hinweis"] as string : null
            };
            // The file name must be 1 to 81 letters, digits, dots, underscores or hyphens followed
            // by .exe and must not start with a dot, so it can't contain path separators when
            // combined with Ordner.
            if (!Regex.IsMatch(info.Datei, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,80}\.exe$"))
                throw new Exception("Ungültiger Dateiname im Update");
            // Version comparison is numeric per part, so "1.10.0" beats "1.9.0"; an equal or older
            // version returns null, and a malformed string throws.
            return new Version(info.Version) > new Version(Cfg.Version) ? info : null;
        }

        public static string Laden(Info u)
        {
            // Clears leftovers from earlier attempts before the new download.
            Aufraeumen();
            Directory.CreateDirectory(Ordner);
            var ziel = Path.Combine(Ordner, u.Datei);
            // Downloads to a ".teil" name first, so the final file name only exists once the
            // checks have passed.
            var temp = ziel + ".teil";
            using (var c = Client()) c.DownloadFile(Basis + Id + "/" + u.Datei, temp);

            string sum;
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(temp))
                sum = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            if (new FileInfo(temp).Length != u.Groesse || sum != u.Sha256)
            {
                Werkzeug.DelFile(temp);
                throw new Exception("Update-Datei beschädigt (Prüfsumme passt nicht)");
            }
            Werkzeug.DelFile(ziel);
            File.Move(temp, ziel);
            return ziel;
        }

        /// <summary>
        /// Deletes only files directly in Ordner, not subfolders, and swallows every error so
        /// cleanup never aborts the caller.
        /// </summary>
        public static void Aufraeumen()
        {
            try { if (Directory.Exists(Ordner)) foreach (var f in Directory.GetFiles(Ordner)) Werkzeug.DelFile(f); }
            catch { }
        }
    }
}
