/*
 * Serves read-only tools over standard input and output, one JSON-RPC message per line, so Claude
 * can browse the restic backups of the knowledge folder. Run reads each line and Handle answers
 * the protocol method. For tool calls, Call loads the settings and stored password, lets Pick
 * choose a target and snapshot, runs restic, and turns its output into plain text. Client paths
 * pass through RelPath, which anchors them under the vault path. Tool failures come back as text
 * flagged as an error, while other failures become JSON-RPC error responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace TresorBackup
{
    /// <summary>Claude-Anbindung: Nur-Lesen-Zugriff auf alle Sicherungen – Tresor-Backup zeigt sich bei Claude als MCP-Server über Standardein- und -ausgabe.</summary>
    static class Mcp
    {
        // ---------- Protokoll: einfach über Leitungen schreiben und lesen.
        //    Die Rückgaben an Claude werden in Textform aufgebaut. ----------

        static readonly JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Checked against the UTF-8 byte count of a dumped file; when it is exceeded, datei_lesen
        /// keeps the first 200000 characters, so a 500000-byte text shrinks to 200000 characters
        /// plus a cut marker.
        /// </summary>
        const int MaxBytes = 400000; // Einzeldateien, größere werden abgeschnitten (damit der Textspeicher nicht platzt)

        public static void Run()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // UTF8Encoding(false) writes no byte order mark, so the first reply starts directly
            // with JSON; AutoFlush sends each reply as soon as it is written.
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Dictionary<string, object> req;
                // Lines that are not valid JSON are dropped without any reply.
                try { req = J.Deserialize<Dictionary<string, object>>(line); } catch { continue; }
                if (!req.ContainsKey("id")) continue; // Mitteilungen ohne Antwort
                object result = null; object error = null;
                // A missing method key throws inside this try and is answered as an internal error
                // (-32603); params that are not an object are passed as null.
                try { result = Handle((string)req["method"], req.ContainsKey("params") ? req["params"] as Dictionary<string, object> : null); }
                catch (Exception ex) { error = new Dictionary<string, object> { { "code", -32603 }, { "message", ex.Message } }; }
                // The request id is echoed unchanged, whatever its JSON type, so the client can
                // match the reply.
                var resp = new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", req["id"] } };
                if (error != null) resp["error"] = error; else resp["result"] = result;
                // JSON escapes line breaks inside strings, so each reply stays on one line as the
                // framing requires.
                output.WriteLine(J.Serialize(resp));
            }
        }

        static object Handle(string method, Dictionary<string, object> p)
        {
            switch (method)
            {
                case "initialize":
                    // Settings may be missing before the first start; then no folder is named and
                    // the target list reads '(none set up yet)'.
                    var e = Einstellungen.Laden();
                    // Die Ablagen werden Claude mitgegeben, ohne dass sie danach fragen muss.
                    string liste = (e != null && e.Ablagen.Count > 0) ? string.Join(", ", e.Ablagen.Select(a => "'" + a.Name + "'")) : "(none set up yet)";
                    // Echoes the protocol version the client asked for and falls back to the fixed
                    // one only when none was sent.
                    return new Dictionary<string, object> {
                        { "protocolVersion", p != null && p.ContainsKey("protocolVersion") ? p["protocolVersion"] : "2025-06-18" },
                        { "capabilities", new Dictionary<string, object> { { "tools", new Dictionary<string, object>() } } },
                        { "serverInfo", new Dictionary<string, object> { { "name", "tresor-backup" }, { "version", Cfg.Version } } },
                        { "instructions", "Read-only access to the encrypted restic backups of the user's knowledge folder" + (e != null ? " (" + e.Wissensordner + ")" : "") + ". Paths are relative to that folder, e.g. 'Start.md'. 'stand' = 'aktuell' (default), 'vortag' or a snapshot id. 'ablage' = one of " + liste + " (default: the first reachable)." }
                    };
                case "ping":
                    return new Dictionary<string, object>();
                case "tools/list":
                    return new Dictionary<string, object> { { "tools", Tools() } };
                case "tools/call":
                    // A missing params object or name throws here, outside the inner try, so it
                    // ends as a protocol error rather than a tool result.
                    string name = (string)p["name"];
                    var args = p.ContainsKey("arguments") ? p["arguments"] as Dictionary<string, object> : null;
                    if (args == null) args = new Dictionary<string, object>();
                    // Errors from Call come back as a normal result with isError set, so the
                    // client sees the message as tool output.
                    try { return Text(Call(name, args), false); }
                    catch (Exception ex) { return Text("Fehler: " + ex.Message, true); }
                default:
                    throw new Exception("Unknown method " + method);
            }
        }

        /// <summary>
        /// Builds the tool-result shape: one text content item plus the isError flag.
        /// </summary>
        static object Text(string t, bool isError)
        {
            return new Dictionary<string, object> {
                { "content", new object[] { new Dictionary<string, object> { { "type", "text" }, { "text", t } } } },
                { "isError", isError } };
        }

        static Dictionary<string, object> Prop(string type, string desc)
        {
            return new Dictionary<string, object> { { "type", type }, { "description", desc } };
        }

        static object Tool(string name, string desc, Dictionary<string, object> props, params string[] required)
        {
            return new Dictionary<string, object> {
                { "name", name }, { "description", desc },
                { "inputSchema", new Dictionary<string, object> {
                    { "type", "object" }, { "properties", props }, { "required", required } } } };
        }

        static object[] Tools()
        {
            // ablage = welche Festplatte/welcher Server; ohne Angabe die erste erreichbare.
            Func<Dictionary<string, object>> basis = () => new Dictionary<string, object> {
                { "stand", Prop("string", "'aktuell' (default), 'vortag' or a snapshot id") },
                { "ablage", Prop("string", "Name of the backup target (default: the first reachable one)") } };
            // basis builds a fresh dictionary on every call, so adding pfad or muster to one
            // schema leaves the others unchanged.
            var ordnerProps = basis(); ordnerProps["pfad"] = Prop("string", "Folder relative to the knowledge folder; empty = root");
            var dateiProps = basis(); dateiProps["pfad"] = Prop("string", "File path relative to the knowledge folder, e.g. 'Start.md'");
            var suchProps = basis(); suchProps["muster"] = Prop("string", "Filename pattern, e.g. '*recap*' (case-insensitive)");
            // sicherungen_liste takes no arguments because its listing covers every target, so
            // stand and ablage do not apply.
            return new object[] {
                Tool("sicherungen_liste", "List all backup snapshots of the knowledge folder on all targets with time and id.", new Dictionary<string, object> { }),
                Tool("ordner_liste", "List files and folders of one folder inside a backup snapshot (not recursive).", ordnerProps),
                Tool("datei_lesen", "Read one file from a backup snapshot (text, max. 400 KB).", dateiProps, "pfad"),
                Tool("datei_suchen", "Find files by name pattern inside a backup snapshot.", suchProps, "muster")
            };
        }

        static string Arg(Dictionary<string, object> a, string k)
        {
            // Missing keys and null values both give an empty string, so callers only test for "".
            return (a != null && a.ContainsKey(k) && a[k] != null) ? a[k].ToString().Trim() : "";
        }

        static string RelPath(Einstellungen e, string rel)
        {
            // Backslashes become slashes and outer slashes are trimmed, e.g. 'Notizen\Start.md'
            // becomes VaultPosix() + '/Notizen/Start.md'; an empty path yields the vault root.
            rel = rel.Replace('\\', '/').Trim('/');
            var parts = rel.Split('/');
            // Rejects any segment that is exactly '..', which would step above the vault folder.
            if (parts.Any(x => x == "..")) throw new Exception("'..' is not allowed");
            return rel.Length == 0 ? e.VaultPosix() : e.VaultPosix() + "/" + rel;
        }

        // ablage wählt den Ort (Name wie Einstellungen.Ablage.Name); ohne Angabe die erste erreichbare.
        static void Pick(Einstellungen e, Dictionary<string, object> a, string pw, out Ablage repo, out Snap snap)
        {
            string want = Arg(a, "ablage");
            // A name matching no target falls back to the first connected target, then to the
            // first target in the list; Call has already made sure the list is not empty.
            repo = e.Ablagen.FirstOrDefault(r => r.Name.Equals(want, StringComparison.OrdinalIgnoreCase))
                   ?? e.Ablagen.FirstOrDefault(r => r.Angeschlossen())
                   ?? e.Ablagen[0];
            var all = Restic.Snapshots(repo, pw);
            if (all.Count == 0) throw new Exception("No snapshots on " + repo.Name);
            string par = Arg(a, "stand").ToLowerInvariant();
            // Index 0 is taken as the newest snapshot and index 1 as the one before it; 'latest'
            // is accepted like 'aktuell'.
            if (par == "" || par == "aktuell" || par == "latest") { snap = all[0]; return; }
            if (par == "vortag") { if (all.Count < 2) throw new Exception("No previous-day snapshot yet"); snap = all[1]; return; }
            // Any other value is lowercased and used as an id prefix; if several ids share it, the
            // first in the list wins.
            snap = all.FirstOrDefault(s => s.Id.StartsWith(par));
            if (snap == null) throw new Exception("Snapshot " + par + " not found");
        }

        static string Call(string name, Dictionary<string, object> a)
        {
            // Checks run in order: settings, stored password, at least one target; only then is
            // the password loaded.
            var e = Einstellungen.Laden();
            if (e == null) throw new Exception("Tresor-Backup is not set up yet (start it once).");
            if (!Pw.Exists) throw new Exception("No backup password set yet (start Tresor-Backup once).");
            if (e.Ablagen.Count == 0) throw new Exception("No backup targets set up.");
            string pw = Pw.Load();
            string vp = e.VaultPosix();
            switch (name)
            {
                case "sicherungen_liste":
                {
                    var sb = new StringBuilder();
                    foreach (var ri in e.Ablagen)
                    {
                        // Each target gets its own lines; a disconnected or failing target adds a
                        // note instead of aborting the whole listing.
                        if (!ri.Angeschlossen()) { sb.AppendLine(ri.Name + "  not connected"); continue; }
                        try { foreach (var s in Restic.Snapshots(ri, pw)) sb.AppendLine(ri.Name + "  " + s.Time.ToString("yyyy-MM-dd HH:mm") + "  " + s.Id.Substring(0, 8)); }
                        catch (Exception ex) { sb.AppendLine(ri.Name + "  not reachable: " + ex.Message); }
                    }
                    return sb.ToString();
                }
                case "ordner_liste":
                {
                    Ablage repo; Snap snap; Pick(e, a, pw, out repo, out snap);
                    var path = RelPath(e, Arg(a, "pfad"));
                    var r = Restic.Run(repo, pw, "ls", "--json", snap.Id, path);
                    if (r.Code != 0) throw new Exception(Restic.Short(r));
                    var sb = new StringBuilder("Stand " + snap.Time.ToString("yyyy-MM-dd HH:mm") + " (" + repo.Name + ", " + snap.Id.Substring(0, 8) + ")\n");
                    foreach (var line in r.Out.Split('\n'))
                    {
                        // Only node lines describe entries; this text match relies on restic
                        // writing the key and value without spaces.
                        if (!line.Contains("\"struct_type\":\"node\"")) continue;
                        var node = J.Deserialize<Dictionary<string, object>>(line);
                        var nodePath = (string)node["path"];
                        if (nodePath == path) continue;
                        // Strips the vault prefix so entries come back relative, e.g. vault path +
                        // '/Notizen/A.md' becomes 'Notizen/A.md'; the listed folder itself was
                        // skipped just above.
                        var rel = nodePath.StartsWith(vp) ? nodePath.Substring(vp.Length).TrimStart('/') : nodePath;
                        var isDir = (string)node["type"] == "dir";
                        sb.AppendLine((isDir ? "[Ordner] " : "") + rel + ((string)node["type"] == "file" && node.ContainsKey("size") ? "  (" + node["size"] + " B)" : ""));
                    }
                    return sb.ToString();
                }
                case "datei_lesen":
                {
                    Ablage repo; Snap snap; Pick(e, a, pw, out repo, out snap);
                    var r = Restic.Run(repo, pw, "dump", snap.Id, RelPath(e, Arg(a, "pfad")));
                    if (r.Code != 0) throw new Exception(Restic.Short(r));
                    var txt = r.Out;
                    if (Encoding.UTF8.GetByteCount(txt) > MaxBytes) txt = txt.Substring(0, Math.Min(200000, txt.Length)) + "\n… [cut, file too large]";
                    return "Stand " + snap.Time.ToString("yyyy-MM-dd HH:mm") + " (" + repo.Name + ")\n---\n" + txt;
                }
                case "datei_suchen":
                {
                    Ablage repo; Snap snap; Pick(e, a, pw, out repo, out snap);
                    var r = Restic.Run(repo, pw, "find", "-i", "--snapshot", snap.Id, Arg(a, "muster"));
                    if (r.Code != 0) throw new Exception(Restic.Short(r));
                    // Only lines starting with the vault path count, which drops restic's other
                    // output and hits outside the knowledge folder; at most 200 are kept, and the
                    // reported count is of the kept ones.
                    var hits = r.Out.Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith(vp))
                        .Select(x => x.Substring(vp.Length).TrimStart('/')).Take(200).ToList();
                    return "Stand " + snap.Time.ToString("yyyy-MM-dd HH:mm") + " (" + repo.Name + "), " + hits.Count + " Treffer\n" + string.Join("\n", hits);
                }
                default:
                    // Unknown tool names throw and reach the client as isError text through
                    // Handle.
                    throw new Exception("Unknown tool " + name);
            }
        }
    }
}
