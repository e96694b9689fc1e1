/*
 * Holds the app's fixed paths, the persisted settings model with its backup targets, a
 * size-limited log, password storage under Windows DPAPI, and the wrapper that runs restic.exe as
 * a child process. Settings are read from JSON by Laden, which falls back to Migration, and are
 * clamped by Normalize; KeepArgs turns the retention fields into restic --keep-* options.
 * Restic.Run builds the repository URL from an Ablage, adds an ssh transport command for server
 * targets and passes the password through the environment. Prepare and Snapshots build on Run, and
 * Log.W serializes writes with a lock.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TresorBackup {

  /// <summary>
  /// Every path lies in the install directory except the ssh client, which comes from the Windows
  /// system directory; the readonly fields are computed once, at static initialization.
  /// </summary>
  internal static class Cfg {
    public const string Version = "1.3.0";

    public static Einstellungen E;

    public static readonly string Dir        = Werkzeug.InstallDir;
    public static readonly string Restic     = Path.Combine(Dir, "restic.exe");
    public static readonly string Key        = Path.Combine(Dir, "tresor_key");
    public static readonly string KnownHosts = Path.Combine(Dir, "known_hosts");
    public static readonly string PwFile     = Path.Combine(Dir, "passwort.dat");
    public static readonly string StateFile    = Path.Combine(Dir, "status.txt");
    public static readonly string LogFile      = Path.Combine(Dir, "protokoll.txt");
    public static readonly string SettingsFile = Path.Combine(Dir, "einstellungen.json");
    public static readonly string SshDir     = Path.Combine(Environment.SystemDirectory, "OpenSSH");
    public static readonly string Ssh        = Path.Combine(SshDir, "ssh.exe");

    public static readonly TimeSpan Quiet = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan Retry = TimeSpan.FromMinutes(15);

    /// <summary>
    /// German culture for number formatting, e.g. FolderInfo renders 1234 as "1.234".
    /// </summary>
    public static readonly CultureInfo De = new CultureInfo("de-DE");
  }

  /// <summary>
  /// A backup target whose Art picks one of three kinds: Server, Port and Benutzer matter only for
  /// "sftp", VolumeId (a volume serial) only for "laufwerk", where Pfad is relative to that drive's
  /// root.
  /// </summary>
  public class Ablage {
    public string  Name { get; set; }
    public string  Art { get; set; }          // sftp | ordner | laufwerk
    public string  Server { get; set; }
    public int     Port { get; set; }
    public string  Benutzer { get; set; }
    public string  Pfad { get; set; }
    public string  VolumeId { get; set; }
    public string  Bezeichnung { get; set; }

    /// <summary>
    /// New targets default to sftp on port 22, with empty strings rather than null in every text
    /// field.
    /// </summary>
    public Ablage() { Art = "sftp"; Port = 22;
                      Name = Server = Benutzer = Pfad = VolumeId = Bezeichnung = ""; }

    /// <summary>
    /// ScriptIgnore keeps these derived values out of the JSON written by Speichern and
    /// Einstellungen.Copy.
    /// </summary>
    [System.Web.Script.Serialization.ScriptIgnore] public bool   IstServer { get { return Art == "sftp"; } }
    [System.Web.Script.Serialization.ScriptIgnore] public string HostSpec  { get { return Benutzer + "@" + Server; } }

    /// <summary>
    /// For a drive target, joins the current root of the volume with serial VolumeId and Pfad (e.g.
    /// "E:\" and "Backup" give "E:\Backup"), or returns null when that volume is absent; a folder
    /// returns Pfad, sftp returns null.
    /// </summary>
    public string Ort() {
      if (Art == "laufwerk") { string r = Laufwerke.FindVolume(VolumeId); return r == null ? null : Path.Combine(r, Pfad); }
      if (Art == "ordner") return Pfad;
      return null;
    }

    /// <summary>
    /// Local targets use their path as repository, so this is null for a detached drive; server
    /// targets give "sftp:user@host:path" without the port, which Restic.Run hands to ssh
    /// separately.
    /// </summary>
    public string RepoUrl() {
      if (!IstServer) return Ort();
      return "sftp:" + HostSpec + ":" + Pfad;
    }

    /// <summary>
    /// Only drive targets can be absent; folder and sftp targets always count as connected.
    /// </summary>
    public bool Angeschlossen() { return Art != "laufwerk" || Laufwerke.FindVolume(VolumeId) != null; }

    /// <summary>
    /// Display text; the port is shown only when it is not 22, e.g. "u@h:2222:/repo".
    /// </summary>
    public string Beschreibung() {
      if (IstServer) return HostSpec + (Port != 22 ? ":" + Port : "") + ":" + Pfad;
      if (Art == "laufwerk") return Ort() ?? "nicht angeschlossen";
      return Pfad;
    }

    public string IconName() { return IstServer ? "server" : Art == "ordner" ? "network" : "hdd"; }
    /// <summary>
    /// Shallow copy; every property is a string or an int, so the copy shares nothing mutable.
    /// </summary>
    public Ablage Copy() { return (Ablage)MemberwiseClone(); }
  }

  /// <summary>
  /// Property names are the JSON keys of the settings file, so renaming one changes the file
  /// format.
  /// </summary>
  public class Einstellungen {
    public string Wissensordner { get; set; }
    public System.Collections.Generic.List<Ablage> Ablagen { get; set; }

    public string Zeitplan { get; set; }             // aenderung | taeglich
    public int    Wartezeit { get; set; }            // Minuten ohne Änderung
    public int    Stunden { get; set; }              // Höchstabstand bei "aenderung"
    public int    Uhrzeit { get; set; }              // Stunde bei "taeglich"

    /// <summary>
    /// Retention counts handed to restic; 0 turns a rule off, and Normalize keeps at least one
    /// positive.
    /// </summary>
    public int Letzte { get; set; }
    public int TageBehalten { get; set; }
    public int Wochen { get; set; }
    public int Monate { get; set; }
    public int Jahre { get; set; }
    public System.Collections.Generic.List<string> Ausnahmen { get; set; }
    public int    GroesseMB { get; set; }
    public string Komprimierung { get; set; }        // auto | max | off
    public string Pruefen { get; set; }              // nie | woche | monat
    public bool   NichtAufAkku { get; set; }
    public bool   AutoUpdate { get; set; }

    /// <summary>
    /// These defaults also fill any key absent from a loaded file, since the serializer builds the
    /// object through this constructor before setting the properties it finds.
    /// </summary>
    public Einstellungen() {
      Wissensordner = "";
      Ablagen = new System.Collections.Generic.List<Ablage>();
      Zeitplan = "aenderung"; Wartezeit = 5; Stunden = 6; Uhrzeit = 20;
      Letzte = 0; TageBehalten = 7; Wochen = 4; Monate = 6; Jahre = 0;
      Ausnahmen = new System.Collections.Generic.List<string>{ ".obsidian/workspace.json", ".obsidian/workspace-mobile.json", ".trash" };
      GroesseMB = 0; Komprimierung = "auto"; Pruefen = "monat"; NichtAufAkku = false; AutoUpdate = true;
    }

    /// <summary>
    /// Returns normalized settings from the file; a missing, unreadable or unparsable file, or one
    /// without Ablagen, falls through to Migration, which returns null whenever the file exists, so
    /// a broken file yields null rather than defaults.
    /// </summary>
    public static Einstellungen Laden() {
      try {
        if (File.Exists(Cfg.SettingsFile)) {
          string json = File.ReadAllText(Cfg.SettingsFile, Encoding.UTF8);
          Einstellungen e = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Einstellungen>(json);
          if (e != null && e.Ablagen != null) {
            // A file without the "Wochen" key predates weekly, monthly and yearly retention, so
            // these and keep-last are switched off and verification set to "nie" instead of taking
            // the defaults; only TageBehalten stays, and if it is 0 too, Normalize turns on
            // keep-last 1.
            if (!json.Contains("\"Wochen\"")) { e.Wochen = 0; e.Monate = 0; e.Jahre = 0; e.Letzte = 0; e.Pruefen = "nie"; }
            e.Normalize();
            return e;
          }
        }
      } catch (Exception ex) { Log.W("Einstellungen nicht lesbar: " + ex.Message); }
      return Migration();
    }

    private static Einstellungen Migration() {
      // Builds settings only when no settings file exists yet, both the password file and the key
      // exist and the Wissen folder is in Documents.
      if (File.Exists(Cfg.SettingsFile) || !File.Exists(Cfg.PwFile) || !File.Exists(Cfg.Key)) return null;
      string wissen = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Wissen");
      if (!Directory.Exists(wissen)) return null;
      // Migrated settings keep two daily snapshots, with weekly and monthly retention and
      // verification off; Jahre and Letzte stay at their 0 defaults.
      Einstellungen e = new Einstellungen { Wissensordner = wissen, TageBehalten = 2, Wochen = 0, Monate = 0, Pruefen = "nie" };
      // Both migrated targets keep the constructor's sftp kind and port 22 and differ only in name
      // and remote path.
      e.Ablagen.Add(new Ablage { Name="NVMe", Server="10.10.10.20", Benutzer="tresorbackup", Pfad="/mnt/bknvme/tresor-backup/repo" });
      e.Ablagen.Add(new Ablage { Name="HDD",  Server="10.10.10.20", Benutzer="tresorbackup", Pfad="/mnt/hdd24/tresor-backup/repo" });
      // A failed save is ignored, so the settings are still returned and migration runs again at
      // the next start, because the file still does not exist.
      try { e.Speichern(); Log.W("Einstellungen aus Version 1.0 übernommen"); } catch { }
      return e;
    }

    /// <summary>
    /// Clamps fields in place, e.g. Wartezeit 0 becomes 1 and 500 becomes 240, Stunden is capped at
    /// 168 and Uhrzeit kept within 0–23; unknown texts fall back to "aenderung", "auto" and "nie".
    /// </summary>
    public void Normalize() {
      if (Zeitplan != "taeglich") Zeitplan = "aenderung";
      Wartezeit = Math.Max(1, Math.Min(240, Wartezeit));
      Stunden   = Math.Max(1, Math.Min(168, Stunden));
      Uhrzeit   = Math.Max(0, Math.Min(23, Uhrzeit));
      Letzte = Math.Max(0, Letzte); TageBehalten = Math.Max(0, TageBehalten);
      Wochen = Math.Max(0, Wochen); Monate = Math.Max(0, Monate); Jahre = Math.Max(0, Jahre);
      // An all-zero policy becomes keeping the newest snapshot, the same fallback KeepArgs uses.
      if (Letzte + TageBehalten + Wochen + Monate + Jahre == 0) Letzte = 1;
      if (Ausnahmen == null) Ausnahmen = new System.Collections.Generic.List<string>();
      GroesseMB = Math.Max(0, GroesseMB);
      if (Komprimierung != "max" && Komprimierung != "off") Komprimierung = "auto";
      if (Pruefen != "woche" && Pruefen != "monat") Pruefen = "nie";
    }

    /// <summary>
    /// Emits flag/value pairs in a fixed order; with the defaults (0, 7, 4, 6, 0) the result is
    /// --keep-daily 7 --keep-weekly 4 --keep-monthly 6.
    /// </summary>
    public System.Collections.Generic.List<string> KeepArgs() {
      System.Collections.Generic.List<string> a = new System.Collections.Generic.List<string>();
      if (Letzte      > 0) { a.Add("--keep-last");    a.Add(Letzte.ToString()); }
      if (TageBehalten > 0) { a.Add("--keep-daily");  a.Add(TageBehalten.ToString()); }
      if (Wochen      > 0) { a.Add("--keep-weekly");  a.Add(Wochen.ToString()); }
      if (Monate      > 0) { a.Add("--keep-monthly"); a.Add(Monate.ToString()); }
      if (Jahre       > 0) { a.Add("--keep-yearly");  a.Add(Jahre.ToString()); }
      // Covers settings that did not pass through Normalize.
      if (a.Count == 0)    { a.Add("--keep-last"); a.Add("1"); }
      return a;
    }

    /// <summary>
    /// Overwrites the file as UTF-8 without a byte order mark; write errors propagate to the
    /// caller.
    /// </summary>
    public void Speichern() {
      Directory.CreateDirectory(Cfg.Dir);
      File.WriteAllText(Cfg.SettingsFile, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
    }

    /// <summary>
    /// Deep copy by a JSON round trip, so the Ablagen list and its entries are new objects; only
    /// serialized properties carry over.
    /// </summary>
    public Einstellungen Copy() {
      System.Web.Script.Serialization.JavaScriptSerializer s = new System.Web.Script.Serialization.JavaScriptSerializer();
      return s.Deserialize<Einstellungen>(s.Serialize(this));
    }

    /// <summary>
    /// Turns a drive path into a POSIX-style one with the letter as first segment, e.g.
    /// "c:\Users\x\Wissen\" becomes "/C/Users/x/Wissen"; Substring(2) drops the letter and colon,
    /// so the path must start with them.
    /// </summary>
    public string VaultPosix() {
      string w = Wissensordner.TrimEnd('\\');
      return "/" + w.Substring(0, 1).ToUpperInvariant() + w.Substring(2).Replace('\\', '/');
    }
  }

  /// <summary>
  /// One restic snapshot, tagged with the name of its target, its time in local time.
  /// </summary>
  internal class Snap {
    public string Id, RepoName;
    public DateTime Time;
  }

  /// <summary>
  /// Appends timestamped lines; the lock serializes writers within the process and every error is
  /// swallowed, so logging does not throw.
  /// </summary>
  internal static class Log {
    static readonly object L = new object();
    public static void W(string msg) {
      lock (L) {
        try {
          Directory.CreateDirectory(Cfg.Dir);
          // Past 1,000,000 bytes the older half of the lines is dropped before appending, e.g.
          // 20,000 lines shrink to the newest 10,000.
          if (File.Exists(Cfg.LogFile) && new FileInfo(Cfg.LogFile).Length > 1000000) {
            string[] lines = File.ReadAllLines(Cfg.LogFile);
            File.WriteAllLines(Cfg.LogFile, lines.Skip(lines.Length / 2));
          }
          File.AppendAllText(Cfg.LogFile, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8);
        } catch { }
      }
    }
  }

  /// <summary>
  /// Keeps the repository password encrypted with DPAPI for the current Windows user, with a fixed
  /// additional-entropy value, so only that user account can decrypt it.
  /// </summary>
  internal static class Pw {
    static readonly byte[] Salt    = Encoding.UTF8.GetBytes("Tresor-Backup");
    static readonly byte[] OldSalt = Encoding.UTF8.GetBytes("Tresor-Backup/Sky");
    public static bool Exists { get { return File.Exists(Cfg.PwFile); } }
    public static void Save(string pw) {
      Directory.CreateDirectory(Cfg.Dir);
      File.WriteAllBytes(Cfg.PwFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), Salt, DataProtectionScope.CurrentUser));
    }
    public static string Load() {
      byte[] data = File.ReadAllBytes(Cfg.PwFile);
      // Tries the current entropy first and, on a CryptographicException, the older one, so files
      // written with either stay readable; a failure of the second attempt propagates.
      try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Salt, DataProtectionScope.CurrentUser)); }
      catch (CryptographicException) { return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, OldSalt, DataProtectionScope.CurrentUser)); }
    }
    /// <summary>
    /// Null when the file is missing or cannot be read or decrypted.
    /// </summary>
    public static string TryLoad() { try { return Exists ? Load() : null; } catch { return null; } }
  }

  internal static class Restic {
    /// <summary>
    /// Fs swaps backslashes for forward slashes and Sq adds double quotes only when a space is
    /// present; both shape paths inside the sftp.command string, which Quote then escapes as a
    /// whole.
    /// </summary>
    static string Fs(string s) { return s.Replace('\\', '/'); }
    static string Sq(string s) { return s.IndexOf(' ') >= 0 ? "\"" + s + "\"" : s; }

    public class Result {
      public int Code;
      public string Out, Err;
    }

    /// <summary>
    /// Throws when restic.exe is missing, returns Code -2 without starting a process for a detached
    /// drive, and otherwise blocks until restic exits.
    /// </summary>
    public static Result Run(Ablage repo, string pw, params string[] args) {
      if (!File.Exists(Cfg.Restic)) throw new Exception("restic.exe fehlt in " + Cfg.Dir + " – bitte Tresor-Backup neu installieren.");
      string url = repo.RepoUrl();
      if (url == null) return new Result { Code = -2, Out = "", Err = "Laufwerk nicht angeschlossen" };
      // Server targets get their ssh command through the sftp.command option, so port, key, known
      // hosts and timeouts are set there; BatchMode and StrictHostKeyChecking make a prompt or an
      // unknown host key fail instead of waiting.
      var a = new System.Collections.Generic.List<string> { "-r", url };
      // -i: sonst sucht ssh in %USERPROFILE%\.ssh, der Schlüssel liegt aber hier.
      // IdentitiesOnly=yes: SSH-Agents liefern sonst weitere Schlüssel
      // an den Server aus und der Vorgang bricht wegen "too many authentication failures" ab.
      if (repo.IstServer) a.AddRange(new[] { "-o", "sftp.command=" + Sq(Fs(Cfg.Ssh)) + " -i " + Sq(Fs(Cfg.Key)) + " -p " + repo.Port +
        " -o BatchMode=yes -o IdentitiesOnly=yes -o StrictHostKeyChecking=yes " + Sq("-oUserKnownHostsFile=" + Fs(Cfg.KnownHosts)) +
        " -o ConnectTimeout=15 -o ServerAliveInterval=20 " + repo.HostSpec + " -s sftp" });
      a.Add("--no-cache");
      a.AddRange(args);
      // Each argument passes through Quote so restic receives it unsplit, e.g. a path with spaces
      // stays one argument.
      ProcessStartInfo psi = new ProcessStartInfo(Cfg.Restic, string.Join(" ", a.Select(Quote))) {
        UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardOutput = true, RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
      // The password goes only through the environment; the password-file and password-command
      // variables are removed so inherited values cannot compete with it.
      psi.EnvironmentVariables["RESTIC_PASSWORD"] = pw;
      psi.EnvironmentVariables.Remove("RESTIC_PASSWORD_FILE");
      psi.EnvironmentVariables.Remove("RESTIC_PASSWORD_COMMAND");
      using (Process p = Process.Start(psi)) {
        // stderr is drained asynchronously while stdout is read to the end, so a full stderr pipe
        // cannot stall restic while this thread waits on stdout.
        Task<string> err = p.StandardError.ReadToEndAsync();
        string stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return new Result { Code = p.ExitCode, Out = stdout, Err = err.Result };
      }
    }

    /// <summary>
    /// Non-empty values without space, quote or tab pass unchanged; otherwise each double quote
    /// gets a backslash (one already before it is doubled first) and a trailing backslash is
    /// doubled so it cannot escape the closing quote, e.g. C:\My Dir\ becomes "C:\My Dir\\" and an
    /// empty string becomes "".
    /// </summary>
    public static string Quote(string a) {
      if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '"', '\t' }) < 0) return a;
      string e = a.Replace("\\\"", "\\\\\"").Replace("\"", "\\\"");
      if (e.EndsWith("\\")) e += "\\";
      return "\"" + e + "\"";
    }

    /// <summary>
    /// A wrong password is detected by exit code 12 or "wrong password" in stderr; Missing likewise
    /// uses exit code 10 or two error texts to detect an absent repository.
    /// </summary>
    public static bool WrongPw(Result r)   { return r.Code == 12 || (r.Err ?? "").Contains("wrong password"); }
    public static bool Missing(Result r)   { string e = r.Err ?? ""; return r.Code == 10 || e.Contains("does not exist") || e.Contains("unable to open config file"); }
    // Nur die letzte nichtleere Zeile, höchstens 160 Zeichen.
    public static string Short(Result r) {
      // stderr is preferred and stdout used only when stderr is blank; with both blank the text is
      // "Exit <code>", and two groups of ssh messages map to fixed German texts before the
      // 160-character cut.
      string e = (r.Err ?? "").Trim(); if (e.Length == 0) e = (r.Out ?? "").Trim();
      string[] lines = e.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
      string last = lines.Length > 0 ? lines[lines.Length - 1] : "Exit " + r.Code;
      if (last.Contains("Permission denied")) return "Server lehnt den Schlüssel ab";
      if (last.Contains("timed out") || last.Contains("Connection refused") || last.Contains("No route")) return "Server nicht erreichbar";
      return last.Length > 160 ? last.Substring(0, 160) : last;
    }
    /// <summary>
    /// Probes with "cat config" and returns null on success; a wrong password or any other error
    /// returns a German message, and only a missing repository leads to init.
    /// </summary>
    public static string Prepare(Ablage a, string pw) {
      Result r = Run(a, pw, "cat", "config");
      if (r.Code == 0) return null;
      if (WrongPw(r)) return "Falsches Passwort für „" + a.Name + "“.";
      if (!Missing(r)) return a.Name + ": " + Short(r);
      // Folder creation errors are ignored; init then reports the failure.
      if (!a.IstServer) { try { Directory.CreateDirectory(a.Ort()); } catch { } }
      Result i = Run(a, pw, "init");
      if (i.Code != 0) return a.Name + ": " + Short(i);
      Log.W("Backup-Ablage angelegt: " + a.Name);
      return null;
    }
    /// <summary>
    /// Lists one target's snapshots newest first; a failed call throws with the Short text, and a
    /// JSON "null" yields an empty list.
    /// </summary>
    public static System.Collections.Generic.List<Snap> Snapshots(Ablage repo, string pw) {
      Result r = Run(repo, pw, "snapshots", "--json");
      if (r.Code != 0) throw new Exception(Short(r));
      System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>> list =
        new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>>(r.Out)
        ?? new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>();
      // Timestamps are parsed with their offset kept and converted to local time before sorting.
      return list.Select(d => new Snap { Id = (string)d["id"], RepoName = repo.Name,
                                         Time = DateTime.Parse((string)d["time"], null, DateTimeStyles.RoundtripKind).ToLocalTime() })
                 .OrderByDescending(s => s.Time).ToList();
    }
  }

}
