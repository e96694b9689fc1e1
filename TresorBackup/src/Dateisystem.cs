/*
 * Finds local drives, cloud-sync folders and note vaults to offer as backup targets or sources,
 * and maps a stored volume serial back to its current drive root. Alle combines DriveInfo with a
 * WMI storage query in DiskLetters to tell USB from internal disks and to drop fixed volumes that
 * no listed partition has. FindVolume and Serial let a drive target find its disk by serial even
 * after its letter changes. The folder finders read environment variables and JSON files, swallow
 * errors and return whatever they found; FolderInfo gives a file count and size for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace TresorBackup {
  /// <summary>
  /// Titel joins the root without trailing backslash with the label, or with Typ when the label is
  /// empty, e.g. "E:  Backup".
  /// </summary>
  public class LW {
    public string Root, Label, VolumeId, Typ;
    public long Total, Free;
    public bool System, Usb, Removable;
    public string Titel { get { return Root.TrimEnd('\\') + "  " + (Label.Length > 0 ? Label : Typ); } }
  }

  internal static class Laufwerke {
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetVolumeInformation(string root, StringBuilder name, int nameSize, out uint serial,
                                            out uint maxLen, out uint flags, StringBuilder fs, int fsSize);

    /// <summary>
    /// Volume serial as eight uppercase hex digits, or null if it cannot be read; FindVolume
    /// compares stored VolumeIds against this.
    /// </summary>
    public static string Serial(string root) {
      uint s, m, f;
      return GetVolumeInformation(root, null, 0, out s, out m, out f, null, 0) ? s.ToString("X8") : null;
    }

    /// <summary>
    /// Root (e.g. "E:\") of the first ready fixed or removable drive with that serial; null for an
    /// empty id or no match, and drives that throw are skipped.
    /// </summary>
    public static string FindVolume(string id) {
      if (string.IsNullOrEmpty(id)) return null;
      foreach (DriveInfo d in DriveInfo.GetDrives()) {
        try { if ((d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable) && d.IsReady && Serial(d.Name) == id) return d.Name; } catch { }
      }
      return null;
    }

    // Nur feste Laufwerke und Wechseldatenträger mit Laufwerksbuchstabe – keine Netzlaufwerke, keine CD-Laufwerke.
    public static List<LW> Alle() {
      // alle receives every letter WMI gives a partition, usb only those on disks of the listed
      // bus types; both are empty when WMI fails.
      HashSet<string> alle;
      HashSet<string> usb = DiskLetters(out alle);
      // Root of the system drive, e.g. "C:\", compared with the uppercased drive root.
      string sysLetter = Path.GetPathRoot(Environment.SystemDirectory).ToUpperInvariant();
      List<LW> list = new List<LW>();
      foreach (DriveInfo d in DriveInfo.GetDrives()) {
        try {
          if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
          if (!d.IsReady) continue;                                   // leeres Kartenlesegerät
          if ((d.DriveFormat ?? "").StartsWith("FUSE", StringComparison.OrdinalIgnoreCase)) continue;
          // When WMI returned letters, fixed drives outside that set are skipped; without WMI data
          // this filter is off.
          if (alle.Count > 0 && d.DriveType == DriveType.Fixed && !alle.Contains(d.Name.Substring(0, 1).ToUpperInvariant())) continue;
          LW l = new LW { Root=d.Name.ToUpperInvariant(), Label=d.VolumeLabel ?? "", VolumeId=Serial(d.Name),
                          Total=d.TotalSize, Free=d.AvailableFreeSpace, Removable=(d.DriveType==DriveType.Removable) };
          // Drives without a readable serial are dropped, since a target could not find them
          // again.
          if (l.VolumeId == null) continue;
          l.System = (l.Root == sysLetter);
          l.Usb = l.Removable || usb.Contains(l.Root.Substring(0, 1));
          // Type by precedence: removable, then USB bus, then system drive, else internal.
          l.Typ = l.Removable ? "USB-Stick" : l.Usb ? "Externe Festplatte" : l.System ? "Systemlaufwerk" : "Interne Festplatte";
          list.Add(l);
        } catch { }
      }
      // Non-system drives first, USB before internal, then by letter, so the system drive comes
      // last.
      return list.OrderBy(x => x.System).ThenBy(x => !x.Usb).ThenBy(x => x.Root).ToList();
    }

    // Laufwerksbuchstaben auf USB-, SD- oder MMC-Datenträgern; leer, wenn WMI nichts liefert.
    // all: alle Buchstaben, die WMI einer Partition zuordnet.
    static HashSet<string> DiskLetters(out HashSet<string> all) {
      // Disks on the three bus type codes below mark their lettered partitions as USB; an
      // exception leaves both sets with what was gathered so far.
      HashSet<string> r = new HashSet<string>();
      all = new HashSet<string>();
      try {
        ManagementScope scope = new ManagementScope(@"root\Microsoft\Windows\Storage");
        HashSet<uint> disks = new HashSet<uint>();
        using (ManagementObjectSearcher q = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Number, BusType FROM MSFT_Disk")))
          foreach (ManagementObject d in q.Get()) { int bus = Convert.ToInt32(d["BusType"]); if (bus == 7 || bus == 12 || bus == 13) disks.Add(Convert.ToUInt32(d["Number"])); }
        using (ManagementObjectSearcher q = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DiskNumber, DriveLetter FROM MSFT_Partition")))
          foreach (ManagementObject p in q.Get()) {
            char c = Convert.ToChar(p["DriveLetter"]);
            // A partition without a letter reports character 0.
            if (c == 0) continue;
            string l = char.ToUpperInvariant(c).ToString();
            all.Add(l);
            if (disks.Contains(Convert.ToUInt32(p["DiskNumber"]))) r.Add(l);
          }
      } catch { }
      return r;
    }

    // Synchronisierte Cloud-Ordner (iCloud, Google Drive, OneDrive, Dropbox) als Name und Pfad.
    public static List<System.Collections.Generic.KeyValuePair<string, string>> CloudFolders() {
      List<System.Collections.Generic.KeyValuePair<string, string>> res = new List<System.Collections.Generic.KeyValuePair<string, string>>();
      // A candidate is kept only if it exists and neither its path (case-insensitive) nor its name
      // is listed yet, so for each name the first existing candidate in call order wins; paths are
      // stored without trailing backslash.
      Action<string, string> add = (n, p) => {
        try { if (string.IsNullOrEmpty(p) || !Directory.Exists(p)) return;
              if (res.Any(x => string.Equals(x.Value, p, StringComparison.OrdinalIgnoreCase) || x.Key == n)) return;
              res.Add(new System.Collections.Generic.KeyValuePair<string, string>(n, p.TrimEnd('\\'))); } catch { }
      };
      string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      add("iCloud Drive",      Path.Combine(home, "iCloudDrive"));
      // Drives labelled with the service name are searched for a localized or English root folder
      // before the folder in the user profile.
      foreach (DriveInfo d in DriveInfo.GetDrives()) {
        try {
          if (!d.IsReady || (d.VolumeLabel ?? "").IndexOf("Google Drive", StringComparison.OrdinalIgnoreCase) < 0) continue;
          foreach (string sub in new[] { "Meine Ablage", "My Drive" })
            if (Directory.Exists(Path.Combine(d.Name, sub))) { add("Google Drive", Path.Combine(d.Name, sub)); break; }
        } catch { }
      }
      add("Google Drive",      Path.Combine(home, "Google Drive"));
      // The consumer variable is tried before the generic one, which the name check skips if the
      // first was found.
      add("OneDrive",          Environment.GetEnvironmentVariable("OneDriveConsumer"));
      add("OneDrive (Arbeit)", Environment.GetEnvironmentVariable("OneDriveCommercial"));
      add("OneDrive",          Environment.GetEnvironmentVariable("OneDrive"));
      try {
        // The first entry in info.json that has a "path" key wins over the default folder in the
        // user profile.
        string info = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Dropbox\info.json");
        if (File.Exists(info)) {
          System.Collections.Generic.Dictionary<string, object> d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(info));
          foreach (object v in d.Values) {
            System.Collections.Generic.Dictionary<string, object> e = v as System.Collections.Generic.Dictionary<string, object>;
            if (e != null && e.ContainsKey("path")) { add("Dropbox", e["path"] as string); break; }
          }
        }
      } catch { }
      add("Dropbox", Path.Combine(home, "Dropbox"));
      return res;
    }

    // Alle in Obsidian eingetragenen Tresore, deren Ordner noch existiert
    public static List<string> ObsidianVaults() {
      // Reads the vault map from the app's config JSON and keeps each existing path once, compared
      // case-insensitively; any error returns what was collected.
      List<string> r = new List<string>();
      try {
        string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"obsidian\obsidian.json");
        if (!File.Exists(cfg)) return r;
        System.Collections.Generic.Dictionary<string, object> j = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(cfg));
        System.Collections.Generic.Dictionary<string, object> vaults = j.ContainsKey("vaults") ? j["vaults"] as System.Collections.Generic.Dictionary<string, object> : null;
        if (vaults == null) return r;
        foreach (object v in vaults.Values) {
          System.Collections.Generic.Dictionary<string, object> e = v as System.Collections.Generic.Dictionary<string, object>;
          string pth = e != null && e.ContainsKey("path") ? e["path"] as string : null;
          if (pth != null && Directory.Exists(pth) && !r.Contains(pth, StringComparer.OrdinalIgnoreCase)) r.Add(pth);
        }
      } catch { }
      return r;
    }

    /// <summary>
    /// Counts files recursively and sums their sizes, e.g. 1234 files give "1.234 Dateien · " plus
    /// the size; past 200,000 files the loop stops with partial totals, and an unreadable or
    /// missing folder yields "".
    /// </summary>
    public static string FolderInfo(string dir) {
      try {
        long n = 0, b = 0;
        foreach (FileInfo f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)) {
          n++; b += f.Length;
          if (n > 200000) break;                // Groessenangabe ist nur Information, keine Bremse
        }
        return n.ToString("N0", Cfg.De) + " Dateien · " + UI.Size(b);
      } catch { return ""; }
    }
  }
}
