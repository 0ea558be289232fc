/*
 * Keeps the launcher current, reads the game's session log, and tallies play time. Updater.Check
 * reads update.json from the first site that answers and keeps it in a static field; Install then
 * downloads, hashes and unpacks the package and swaps it in by renaming the running files to .old,
 * and CleanUp removes those .old files on a later start. Summary parses the log into a private
 * Info record on every call, and Data turns that into a dictionary and Text into a report.
 * Playtime loads its JSON file, adds each ended session through Record, and edits named counters;
 * counter edits stay in memory until Save or Record writes the file.
 * Program starts the uninstaller or the launcher window, whose page's messages Program.Handle
 * passes to these classes.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Security.Cryptography;
using System.Collections;
using System.Web.Script.Serialization;
using System.IO.Compression;
using Microsoft.Web.WebView2.Wpf;

/// <summary>
/// Checks for a newer launcher and installs it; Check must run first because Install works only
/// from the update description that Check stores.
/// </summary>
static class Updater
{
    /// <summary>
    /// The parsed update.json of a newer version, set only by Check and read by Install; null means
    /// no update is pending.
    /// </summary>
    static Dictionary<string, object> info;
    // The update sites, tried in order.
    static readonly string[] Sites = new string[] { "https://www.updates.example/", "https://mirror.example/" };

    /// <summary>
    /// Every request goes through this client; setting SecurityProtocol changes the whole process,
    /// not just this client, and the no-cache header together with Check's ticks query keeps
    /// proxies from serving an old update.json.
    /// </summary>
    static WebClient Client()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var c = new WebClient();
        c.Headers["User-Agent"] = "MiLauncher";
        c.Headers["Cache-Control"] = "no-cache";
        return c;
    }

    public static Dictionary<string, object> Check()
    {
        try
        {
            if (Environment.GetEnvironmentVariable("MIL_NO_UPDATE") == "1") return null;
            string over = Environment.GetEnvironmentVariable("MIL_UPDATE_URL");
            string json = null;
            // An override URL replaces the whole site list and is used exactly as given, with no
            // "update.json" added; otherwise each site is tried in order and the first one that
            // answers wins.
            foreach (string u in (over != null) ? new string[] { over } : Array.ConvertAll(Sites, x => x + "update.json"))
                try { using (var c = Client()) { json = c.DownloadString(u + "?t=" + DateTime.Now.Ticks); } break; }
                catch { }
            if (json == null) return null;   // no site reachable: play normally
            var o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            // The remote version is compared with this assembly's own version; for example, remote
            // 1.4.0 against a running 1.3.9 offers an update, while an equal version returns null.
            var remote = new Version(Convert.ToString(o["version"]));
            if (remote <= Assembly.GetExecutingAssembly().GetName().Version) return null;   // up to date
            string zip = Convert.ToString(o["url"]);
            // Outside an override, the zip must start with one of the listed sites or the extra
            // prefix, so a tampered update.json cannot point downloads elsewhere.
            if (Array.Find(Sites, x => zip.StartsWith(x)) == null &&
                !zip.StartsWith("https://updates.example/") &&   // our own custom domain
                over == null) return null;                // update.json points at some other place
            info = o;
            return new Dictionary<string, object> { { "type", "update" }, { "state", "available" },
                { "version", remote.ToString(3) },
                { "notes", o.ContainsKey("notes") ? Convert.ToString(o["notes"]) : "" } };
        }
        catch { return null; }   // not connected to the internet: play normally
    }

    /// <summary>
    /// Works in three stages: fetch and validate into a temp folder, rename the live files to .old,
    /// then move the new files in; each stage has its own rollback and error message.
    /// </summary>
    public static string Install()   // returns null on success, the error in English on failure
    {
        if (info == null) return "No update found.";
        string tmp = Path.Combine(Path.GetTempPath(), "MiLauncherUpdate"), zip = tmp + ".zip";
        try
        {
            // Leftover files from an earlier attempt are deleted first, because extracting into a
            // folder that already holds the same files throws.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            using (var c = Client()) c.DownloadFile(Convert.ToString(info["url"]), zip);
            string sha; using (var s = SHA256.Create())
                using (var f = File.OpenRead(zip)) sha = BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
            if (sha != Convert.ToString(info["sha256"]).ToLowerInvariant())
                return "The download did not match. Try again later.";
            using (var z = ZipFile.OpenRead(zip))
            {
                // Every entry is checked before anything is extracted, so a package with one bad
                // name writes nothing to disk.
                foreach (var e in z.Entries)   // fixed contents only: the launcher and its web, nothing else
                {
                    string n = e.FullName.Replace('\\', '/');
                    if (n.Contains("..") || !(n == "Mi Launcher.exe" || n.StartsWith("web/")))
                        return "The update package is not valid.";
                }
                z.ExtractToDirectory(tmp);
            }
            // Checking the names alone does not prove the package is complete, so both the
            // executable and the web folder must exist after extraction.
            if (!File.Exists(Path.Combine(tmp, "Mi Launcher.exe")) || !Directory.Exists(Path.Combine(tmp, "web")))
                return "The update package is not valid.";
        }
        catch (Exception e) { return "Could not download the update: " + e.Message; }
        finally { try { File.Delete(zip); } catch { } }
        try   // when .old files remained (open app, forced shutdown) they are removed first
        {
            string b = Program.Base;
            string exe = Path.Combine(b, "Mi Launcher.exe"), web = Path.Combine(b, "web");
            TryClean();
            File.Move(exe, exe + ".old");                 // a running .exe may be renamed, not overwritten
            if (Directory.Exists(web)) Directory.Move(web, web + ".old");
        }
        catch (Exception e)
        {
            // If the rename failed partway, the executable may exist only as .old; moving it back
            // keeps the launcher startable.
            try { if (!File.Exists(Path.Combine(Program.Base, "Mi Launcher.exe")) && File.Exists(Path.Combine(Program.Base, "Mi Launcher.exe.old")))
                    File.Move(Path.Combine(Program.Base, "Mi Launcher.exe.old"), Path.Combine(Program.Base, "Mi Launcher.exe")); }
            catch { }
            return "Could not replace the files: " + e.Message;
        }
        try
        {
            string b = Program.Base;
            // A plain copy without overwrite works here only because the old executable was
            // already renamed away in the step above.
            File.Copy(Path.Combine(tmp, "Mi Launcher.exe"), Path.Combine(b, "Mi Launcher.exe"));
            // Copied, not moved: the temp folder may be on another drive.
            foreach (string d in Directory.GetDirectories(tmp, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(b, d.Substring(tmp.Length + 1)));
            foreach (string f in Directory.GetFiles(Path.Combine(tmp, "web"), "*", SearchOption.AllDirectories))
                File.Copy(f, Path.Combine(b, f.Substring(tmp.Length + 1)));
            return null;
        }
        catch (Exception e)   // put the old files back
        {
            string b = Program.Base;
            string exe = Path.Combine(b, "Mi Launcher.exe"), web = Path.Combine(b, "web");
            // The half-installed new file is deleted before the .old copy is moved back, because
            // File.Move fails when the target exists.
            try { if (File.Exists(exe)) File.Delete(exe); File.Move(exe + ".old", exe); }
            catch { }
            try { if (Directory.Exists(web)) Directory.Delete(web, true); Directory.Move(web + ".old", web); }
            catch { }
            return "Could not install the update: " + e.Message;
        }
    }

    /// <summary>
    /// Each delete is tried separately and errors are ignored, because a still-running old process
    /// keeps its files locked.
    /// </summary>
    static void TryClean()
    {
        string b = Program.Base;
        try { File.Delete(Path.Combine(b, "Mi Launcher.exe.old")); } catch { }
        try { if (Directory.Exists(Path.Combine(b, "web.old"))) Directory.Delete(Path.Combine(b, "web.old"), true); } catch { }
    }

    // Called at startup: removes the previous version's .old files once they are no longer locked.
    public static void CleanUp()
    {
        // Runs in the background and retries at most 20 times, 500 ms apart, so it gives up after
        // about 10 seconds if the files stay locked.
        Task.Run(() => { for (int i = 0; i < 20 && (File.Exists(Path.Combine(Program.Base, "Mi Launcher.exe.old")) || Directory.Exists(Path.Combine(Program.Base, "web.old"))); i++) { TryClean(); Thread.Sleep(500); } });
    }
}

/// <summary>
/// Both public methods read the log again on every call, so their results reflect the file as it is
/// at that moment.
/// </summary>
static class Summary
{
    sealed class Info
    {
        public DateTime Written;
        public double Minutes;
        public int? VramUsed, VramBudget;
        public int Errors;
        public bool Crash;
        /// <summary>
        /// The list is filled in the sorted order of the hh:mm keys; each element is one minute's
        /// average, rounded.
        /// </summary>
        public List<int> Fps = new List<int>();   // real fps of each playing minute
    }

    static Info Read(string logPath)
    {
        if (!File.Exists(logPath)) return null;
        string[] lines;   // shareable read: this is the file the game is still writing
        // Sharing ReadWrite and Delete lets the game keep appending to, or even replace, the log
        // while it is being read.
        using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new StreamReader(fs, Encoding.UTF8)) lines = sr.ReadToEnd().Split('\n');
        var info = new Info { Written = File.GetLastWriteTime(logPath) };
        var times = new List<DateTime>();
        var perMinute = new SortedDictionary<string, List<double>>(StringComparer.Ordinal);
        // Colour escape codes are removed before matching, so the regexes and the " ERROR " search
        // see plain text.
        var ansi = new Regex(@"\x1b\[[0-9;]*m");
        var fpsLine = new Regex(@"larp_gpu::host: ([\d.]+) fps, .* (\d+) draws/frame");
        var vramLine = new Regex(@"card_mb=(\d+) budget_mb=(\d+)");
        var starts = new Regex(@"^\d{4}-\d\d-\d\dT");
        foreach (string raw in lines)
        {
            string line = ansi.Replace(raw.TrimEnd('\r'), "");
            // Only lines starting with an ISO-style timestamp count; the first 19 characters, up
            // to the seconds, are parsed with the invariant culture.
            if (starts.IsMatch(line) && line.Length >= 19 &&
                DateTime.TryParse(line.Substring(0, 19), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t))
                times.Add(t);
            var fm = fpsLine.Match(line);
            // Frames with more than 1000 draws count as gameplay, so lighter loading or intro
            // frames do not pull the average down.
            if (fm.Success && int.Parse(fm.Groups[2].Value) > 1000 && line.Length >= 16)   // playing, not intro
            {
                // The first 16 characters of the timestamp are the date and the hh:mm after the 'T';
                // the keys are sorted by ordinal comparison, which puts zero-padded times in order.
                string key = line.Substring(0, 16);   // date and hh:mm group the fps per minute
                if (!perMinute.TryGetValue(key, out List<double> bucket)) perMinute[key] = bucket = new List<double>();
                bucket.Add(double.Parse(fm.Groups[1].Value, CultureInfo.InvariantCulture));
            }
            var cm = vramLine.Match(line);
            if (cm.Success)
            {
                int used = int.Parse(cm.Groups[1].Value);
                // Only a new peak replaces the stored values, and the budget is stored together
                // with it; this keeps VramBudget set whenever VramUsed is, which Text relies on.
                if (info.VramUsed == null || used > info.VramUsed) { info.VramUsed = used; info.VramBudget = int.Parse(cm.Groups[2].Value); }
            }
            if (line.Contains(" ERROR ")) info.Errors++;
            if (line.Contains("device removed") || line.Contains("host GPU failure")) info.Crash = true;
        }
        // Length is the span between the first and last timestamps; for example, 10:00:00 to
        // 10:42:30 gives 42.5 minutes.
        if (times.Count > 0) info.Minutes = Math.Round((times[times.Count - 1] - times[0]).TotalMinutes, 1);
        // Each minute's samples are averaged and rounded; for example, 58.2 and 61.7 give 59.95,
        // which becomes 60.
        foreach (var kv in perMinute) info.Fps.Add((int)Math.Round(kv.Value.Average()));
        return info;
    }

    /// <summary>
    /// Returns null when there is no log; the fps and VRAM entries are null when the log has no
    /// such lines, so the caller can tell "no data" apart from zero.
    /// </summary>
    public static Dictionary<string, object> Data(string logPath)
    {
        var i = Read(logPath);
        if (i == null) return null;
        bool any = i.Fps.Count > 0;
        return new Dictionary<string, object> {
            { "Log", "play.log" }, { "Ended", i.Written.ToString("dd/MM HH:mm") },
            { "Minutes", i.Minutes }, { "PlayMinutes", i.Fps.Count },
            { "FpsAvg", any ? (object)(int)Math.Round(i.Fps.Average()) : null },
            { "FpsMin", any ? (object)i.Fps.Min() : null }, { "FpsMax", any ? (object)i.Fps.Max() : null },
            { "FpsList", i.Fps },
            { "VramUsedGB", i.VramUsed != null ? (object)Math.Round(i.VramUsed.Value / 1024.0, 1) : null },
            { "VramBudGB", i.VramBudget != null ? (object)Math.Round(i.VramBudget.Value / 1024.0, 1) : null },
            { "Errors", i.Errors }, { "Failed", i.Errors }, { "NoRoom", 0 }, { "Resets", 0 },
            { "GpuCrash", i.Crash } };
    }

    /// <summary>
    /// Builds the same figures as Data as fixed-width text lines, leaving out the fps and VRAM
    /// lines when there is no data for them.
    /// </summary>
    public static string Text(string logPath)
    {
        var i = Read(logPath);
        if (i == null) return "No session log found yet.";
        var sb = new StringBuilder();
        sb.AppendLine("=============== MI LAUNCHER - LAST SESSION ===============");
        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Length:             {0} minutes ({1} of them playing)", i.Minutes, i.Fps.Count));
        if (i.Fps.Count > 0) sb.AppendLine(string.Format("Real fps:           average {0}, lowest {1}, highest {2}  (about double on screen)",
            (int)Math.Round(i.Fps.Average()), i.Fps.Min(), i.Fps.Max()));
        if (i.Fps.Count > 0) sb.AppendLine("fps minute by minute: " + string.Join(" ", i.Fps));
        else sb.AppendLine("No playing minutes yet (only the shader-compiling screen).");
        if (i.VramUsed != null) sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Peak VRAM:          {0:N1} / {1:N1} GB", i.VramUsed.Value / 1024.0, i.VramBudget.Value / 1024.0));
        sb.AppendLine("Errors:             " + i.Errors);
        if (i.Crash) sb.AppendLine("WARNING: the GPU froze during this session (device removed).");
        sb.Append("========================================================");
        return sb.ToString();
    }
}

// Play time. One total counter, plus each save file (SARCnn folders) and the counters the player names.
sealed class Playtime
{
    /// <summary>
    /// One shared serializer; it turns the trackers' numbers and bools into JSON and, on Load, back
    /// into the plain objects that the Convert calls below expect.
    /// </summary>
    static readonly JavaScriptSerializer J = new JavaScriptSerializer();
    string file;
    public string Since = "";
    public double Total;
    public int Sessions;
    /// <summary>
    /// Seconds per save name such as SARC01; SaveSeen holds the matching "dd/MM HH:mm" of the last
    /// session counted on each one.
    /// </summary>
    public Dictionary<string, double> Saves = new Dictionary<string, double>();
    public Dictionary<string, string> SaveSeen = new Dictionary<string, string>();
    /// <summary>
    /// Each counter is a loose dictionary with Id, Name, Sec, Active and Created, so it serializes
    /// as-is; code reading Active checks its type because older files may lack a valid value.
    /// </summary>
    public List<Dictionary<string, object>> Trackers = new List<Dictionary<string, object>>();

    public static Playtime Load(string path)
    {
        var p = new Playtime { file = path };
        try
        {
            // Any read or parse failure is swallowed, so a missing or damaged file yields a fresh
            // record that keeps whatever fields were read before the failure.
            var o = J.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            p.Total = Convert.ToDouble(o["Total"], CultureInfo.InvariantCulture);
            p.Sessions = Convert.ToInt32(o["Sessions"]);
            p.Since = Convert.ToString(o["Since"]);
            foreach (var kv in (Dictionary<string, object>)o["Saves"]) p.Saves[kv.Key] = Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture);
            if (o.ContainsKey("SaveSeen")) foreach (var kv in (Dictionary<string, object>)o["SaveSeen"]) p.SaveSeen[kv.Key] = Convert.ToString(kv.Value);
            foreach (var t in (ArrayList)o["Trackers"]) p.Trackers.Add((Dictionary<string, object>)t);
        }
        catch { }
        // A new or unreadable file starts its "since" date today.
        if (p.Since == "") p.Since = DateTime.Now.ToString("dd/MM/yyyy");
        return p;
    }

    public void Save()   // never throws: a busy or failed disk keeps the whole session running
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var o = new Dictionary<string, object> { { "Total", Total }, { "Sessions", Sessions }, { "Since", Since }, { "Saves", Saves }, { "SaveSeen", SaveSeen }, { "Trackers", Trackers } };
            string tmp = file + ".tmp";
            // The JSON is written to a side file without a byte-order mark first, so a crash in
            // the middle of a write leaves the previous file intact.
            File.WriteAllText(tmp, J.Serialize(o), new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);   // atomic replace; the first write is a plain move
        }
        catch { }
    }

    // Ending a session: its whole length counts once on the total, and once on the save file
    // written last during it (with 5 s of slack before the start).
    public void Record(DateTime start, DateTime end, string savesDir)
    {
        // Negative lengths become zero, and sessions under 5 seconds are neither counted nor
        // saved.
        double sec = Math.Max(0, (end - start).TotalSeconds);
        if (sec < 5) return;
        Total += sec; Sessions++;
        // The save folder holding the newest file written after start minus 5 s wins; a session
        // that wrote no save adds only to the total and the counters.
        string best = null; DateTime bestTouch = start.AddSeconds(-5);
        try
        {
            if (Directory.Exists(savesDir))
                foreach (string dir in Directory.EnumerateDirectories(savesDir, "SARC*", SearchOption.AllDirectories))
                {
                    // Folders with the same number before '~' share one entry, so their times add
                    // up under a single name.
                    string name = Path.GetFileName(dir).Split('~')[0];   // SARC01~X -> SARC01
                    if (!Regex.IsMatch(name, "^SARC\\d+$")) continue;
                    foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        DateTime t = File.GetLastWriteTime(f);
                        if (t > bestTouch) { bestTouch = t; best = name; }
                    }
                }
        }
        catch { }
        // For example, a 30-minute session adds 1800 s to Total, to the chosen save and to each
        // active counter.
        if (best != null) { Saves.TryGetValue(best, out double s); Saves[best] = s + sec; SaveSeen[best] = end.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture); }
        foreach (var x in Trackers)   // the counter(s) the player chose for this session
            if (x["Active"] is bool && (bool)x["Active"]) x["Sec"] = Convert.ToDouble(x["Sec"], CultureInfo.InvariantCulture) + sec;
        Save();
    }

    /// <summary>
    /// Compares ids as strings, so it works whether the loaded Id came back as a string or another
    /// type.
    /// </summary>
    Dictionary<string, object> Find(string id)
    {
        return Trackers.FirstOrDefault(t => Convert.ToString(t["Id"]) == id);
    }

    // Each returns a message for the player; an error starts with "!".
    public string AddTracker(string name)
    {
        if (name.Length == 0) return "!Give the counter a name.";
        // The limit is checked before anything changes, so a refused add leaves every counter as
        // it was.
        if (Trackers.Count >= 12) return "!You can keep up to 12 counters.";
        foreach (var t in Trackers) t["Active"] = false;    // a new counter is the one counting
        // The id is the first 8 hex characters of a new GUID.
        Trackers.Add(new Dictionary<string, object> { { "Id", Guid.NewGuid().ToString("N").Substring(0, 8) }, { "Name", name }, { "Sec", 0.0 }, { "Active", true }, { "Created", DateTime.Now.ToString("dd/MM/yyyy") } });
        return "Counter “" + name + "” created and counting.";
    }
    public string UseTracker(string id)
    {
        var t = Find(id); if (t == null) return "!Counter not found.";
        bool was = t["Active"] is bool && (bool)t["Active"];
        foreach (var x in Trackers) x["Active"] = false;
        // Toggles the chosen counter and stops every other one, so at most one counts afterwards;
        // choosing the active one pauses it.
        t["Active"] = !was;
        return was ? ("Paused “" + t["Name"] + "”.") : ("“" + t["Name"] + "” now counts your sessions.");
    }
    public string RenameTracker(string id, string name)
    {
        var t = Find(id); if (t == null) return "!Counter not found.";
        if (name.Length == 0) return "!Give the counter a name.";
        t["Name"] = name; return "Renamed.";
    }
    public string ResetTracker(string id)
    {
        var t = Find(id); if (t == null) return "!Counter not found.";
        t["Sec"] = 0.0; return "“" + t["Name"] + "” set to zero.";
    }
    public string DeleteTracker(string id)
    {
        var t = Find(id); if (t == null) return "!Counter not found.";
        Trackers.Remove(t); return "Counter removed.";
    }
    public string AdjustTracker(string id, double hours)
    {
        var t = Find(id); if (t == null) return "!Counter not found.";
        if (hours < 0 || hours > 100000) return "!Enter between 0 and 100000 hours.";
        // Hours are stored as seconds; for example, 2.5 h becomes 9000 s, and the message shows
        // "2.5 h".
        t["Sec"] = hours * 3600; return "“" + t["Name"] + "” set to " + hours.ToString("0.##", CultureInfo.InvariantCulture) + " h.";
    }

    /// <summary>
    /// Pass the running session's seconds to show live totals; null means no session is running,
    /// which the "live" flag reports.
    /// </summary>
    public Dictionary<string, object> ToMessage(double? liveSec)
    {
        double live = liveSec ?? 0;
        // Saves are ordered newest first by their "dd/MM HH:mm" stamp, which ParseExact fills in
        // with the current year; slots with no stamp sort last.
        var saves = new List<object>(Saves.OrderByDescending(kv => SaveSeen.ContainsKey(kv.Key) ? DateTime.ParseExact(SaveSeen[kv.Key], "dd/MM HH:mm", CultureInfo.InvariantCulture) : DateTime.MinValue)
            .Select(kv => new Dictionary<string, object> { { "Slot", kv.Key }, { "Sec", kv.Value }, { "Last", SaveSeen.ContainsKey(kv.Key) ? SaveSeen[kv.Key] : "" } }));
        var tr = new List<object>(Trackers.Select(t => new Dictionary<string, object> {
            { "Id", t["Id"] }, { "Name", t["Name"] }, { "Active", t["Active"] is bool && (bool)t["Active"] },
            { "Sec", Convert.ToDouble(t["Sec"], CultureInfo.InvariantCulture) + ((t["Active"] is bool && (bool)t["Active"]) ? live : 0) },
            { "Created", t.ContainsKey("Created") ? t["Created"] : "" } }));
        return new Dictionary<string, object> { { "total", Total + live }, { "sessions", Sessions }, { "since", Since }, { "live", liveSec.HasValue }, { "saves", saves }, { "trackers", tr } };
    }
}

/// <summary>
/// Starts the uninstaller with --uninstall and the launcher window otherwise, and answers the
/// page's messages; no WPF type is named here, so this part also runs where WPF does not.
/// </summary>
static class Program
{
    // The folder of the running "Mi Launcher.exe": the files that Updater replaces and the game.
    public static string Base = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    // The player's own data: the game's saves and play.log, and playtime.json.
    public static string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiLauncher");
    static readonly JavaScriptSerializer J = new JavaScriptSerializer();
    static Playtime times;   // loaded once, on the first message that needs it

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Contains("--uninstall")) Uninstall.Run();
        else Launcher.Open();
    }

    static Playtime Times()
    {
        return times ?? (times = Playtime.Load(Path.Combine(DataRoot, "playtime.json")));
    }

    // Every reply is one JSON object whose "type" tells the page what it is.
    static void Send(Action<string> post, string type, Dictionary<string, object> o)
    {
        o = o ?? new Dictionary<string, object> { { "state", "none" } };
        o["type"] = type;
        post(J.Serialize(o));
    }

    static void SendSummary(Action<string> post)
    {
        string log = Path.Combine(DataRoot, "play.log");
        Send(post, "summary", new Dictionary<string, object> { { "data", Summary.Data(log) }, { "text", Summary.Text(log) } });
    }

    /// <summary>
    /// Called with each message from the page, a JSON object such as {"cmd":"add","name":"Run 2"};
    /// post sends one JSON reply back. Play and the runtimes work on in the background and post as
    /// they go; any other failure is posted as an "error".
    /// </summary>
    public static void Handle(string message, Action<string> post)
    {
        try
        {
            var m = J.Deserialize<Dictionary<string, object>>(message);
            Func<string, string> arg = k => m.ContainsKey(k) ? Convert.ToString(m[k], CultureInfo.InvariantCulture) : "";
            Playtime p = Times();
            string said = null;   // a counter's answer; "!" marks an error
            switch (arg("cmd"))
            {
                case "check": Send(post, "update", Updater.Check()); break;
                case "install":
                    string err = Updater.Install();
                    Send(post, "update", new Dictionary<string, object> { { "state", err == null ? "installed" : "error" }, { "error", err } });
                    break;
                case "runtimes":
                    Task.Run(() =>
                    {
                        try
                        {
                            Runtimes.Install(Base, l => Send(post, "runtimes", new Dictionary<string, object> { { "log", l } }),
                                (d, n) => Send(post, "runtimes", new Dictionary<string, object> { { "done", d }, { "total", n } }));
                        }
                        catch (Exception e) { Send(post, "runtimes", new Dictionary<string, object> { { "error", e.Message } }); }
                    });
                    break;
                case "play":
                    Directory.CreateDirectory(DataRoot);
                    var game = Process.Start(new ProcessStartInfo(Path.Combine(Base, "vodka.exe"))
                        { WorkingDirectory = DataRoot, UseShellExecute = false });
                    DateTime start = DateTime.Now;
                    Task.Run(() =>
                    {
                        while (!game.WaitForExit(1000)) Send(post, "playtime", p.ToMessage((DateTime.Now - start).TotalSeconds));
                        p.Record(start, DateTime.Now, Path.Combine(DataRoot, "saves"));
                        Send(post, "playtime", p.ToMessage(null));
                        SendSummary(post);
                    });
                    break;
                case "summary": SendSummary(post); break;
                case "playtime": Send(post, "playtime", p.ToMessage(null)); break;
                case "add": said = p.AddTracker(arg("name")); break;
                case "use": said = p.UseTracker(arg("id")); break;
                case "rename": said = p.RenameTracker(arg("id"), arg("name")); break;
                case "reset": said = p.ResetTracker(arg("id")); break;
                case "delete": said = p.DeleteTracker(arg("id")); break;
                case "adjust": said = p.AdjustTracker(arg("id"), double.Parse(arg("hours"), CultureInfo.InvariantCulture)); break;
                case "uninstall":
                    // The uninstaller removes this folder, so the launcher must not stay open.
                    Process.Start(Path.Combine(Base, "Mi Launcher.exe"), "--uninstall");
                    Environment.Exit(0);
                    break;
            }
            if (said == null) return;
            if (!said.StartsWith("!")) p.Save();
            Send(post, "counter", new Dictionary<string, object> { { "text", said } });
            Send(post, "playtime", p.ToMessage(null));
        }
        catch (Exception e) { Send(post, "error", new Dictionary<string, object> { { "text", e.Message } }); }
    }
}

/// <summary>
/// The launcher window: a WebView2 showing web/index.html, whose messages go to Program.Handle.
/// Kept apart from Program because WPF exists only on Windows.
/// </summary>
static class Launcher
{
    public static void Open()
    {
        Updater.CleanUp();
        var web = new WebView2();
        var window = new Window { Title = "Mi Launcher", Width = 960, Height = 640, Content = web };
        // Messages are handled off the UI thread, so a slow update site does not freeze the window.
        web.CoreWebView2InitializationCompleted += (s, e) => web.CoreWebView2.WebMessageReceived += (s2, m) =>
        {
            string message = m.WebMessageAsJson;
            Task.Run(() => Program.Handle(message, json => window.Dispatcher.BeginInvoke(new Action(() => web.CoreWebView2.PostWebMessageAsJson(json)))));
        };
        web.Source = new Uri(Path.Combine(Program.Base, "web", "index.html"));
        new Application().Run(window);
    }
}
