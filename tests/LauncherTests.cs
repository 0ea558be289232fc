// Mi Launcher's jobs, run under Mono: each goes through Program.Handle as the window calls it, with
// the data folder in a temp folder, updates from a local site, and the stand-ins from stubs/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests share static state: Program.DataRoot, Program.Base, the Site table, the MIL_UPDATE_URL
/// variable, the default web proxy and the thread culture. Several tests change this state as they
/// go, so they depend on the assembly attribute that turns off parallel runs.
/// </summary>
public class LauncherTests
{
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    static readonly JavaScriptSerializer J = new JavaScriptSerializer();
    /// <summary>
    /// Maps a request path such as "/update.json" to the bytes served for it. The server thread
    /// reads it while tests write it, so every access takes the lock on the dictionary itself.
    /// </summary>
    static readonly Dictionary<string, byte[]> Site = new Dictionary<string, byte[]>();
    static readonly string SiteUrl;

    /// <summary>
    /// Runs once, before the first test. It gives all tests one shared data folder and a local HTTP
    /// site, then points the updater's feed at that site's update.json.
    /// </summary>
    static LauncherTests()
    {
        Program.DataRoot = Temp();
        // Binding to port 0 lets the system pick a free loopback port. The listener is stopped at
        // once so that HttpListener can claim the same port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        SiteUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        var site = new HttpListener();
        site.Prefixes.Add(SiteUrl);
        site.Start();
        // Serves one request at a time for as long as the test process lives. IsBackground keeps
        // this endless loop from holding the process open after the tests finish.
        new Thread(() =>
        {
            while (true)
            {
                var c = site.GetContext();
                byte[] b;
                lock (Site) Site.TryGetValue(c.Request.Url.AbsolutePath, out b);
                // A path with no bytes in Site gets a 404, which is what the updater sees before
                // any Offer call.
                if (b == null) c.Response.StatusCode = 404; else c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("MIL_UPDATE_URL", SiteUrl + "update.json");
    }

    /// <summary>
    /// Each call makes a new, uniquely named folder, so tests never share files. The folder goes
    /// under root when it is given, otherwise under the system temp folder.
    /// </summary>
    static string Temp(string root = null)
    {
        string d = Path.Combine(root ?? Path.GetTempPath(), "mil-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // Sends one message as the window does; the list also gathers the replies posted later.
    static List<Dictionary<string, object>> Ask(object message)
    {
        var replies = new List<Dictionary<string, object>>();
        // The callback may run on another thread after Handle returns, so adding to the list is
        // locked. WaitFor takes the same lock when it reads.
        Program.Handle(J.Serialize(message), json => { lock (replies) replies.Add(J.Deserialize<Dictionary<string, object>>(json)); });
        return replies;
    }

    /// <summary>
    /// Polls every 100 ms for up to 30 seconds. It returns the first reply of the given type that
    /// carries the key, and throws TimeoutException if none arrives.
    /// </summary>
    static Dictionary<string, object> WaitFor(List<Dictionary<string, object>> replies, string type, string key)
    {
        for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(100))
            lock (replies)
            {
                var r = replies.FirstOrDefault(x => (string)x["type"] == type && x.ContainsKey(key));
                if (r != null) return r;
            }
        throw new TimeoutException("no " + type + " reply with " + key);
    }

    static Dictionary<string, object> Entry(Dictionary<string, object> playtime, string list, string key, string value)
    {
        // Returns the first entry in the named list whose field equals value, or null when there
        // is none. The serializer gives lists back as ArrayList, hence the cast.
        return ((ArrayList)playtime[list]).Cast<Dictionary<string, object>>().FirstOrDefault(x => (string)x[key] == value);
    }

    /// <summary>
    /// Sets Program.Base to a new folder that holds an old exe and web/index.html. The update tests
    /// check that these old contents are replaced or kept.
    /// </summary>
    static string InstallFolder(string root = null)
    {
        string b = Program.Base = Temp(root);
        File.WriteAllText(Path.Combine(b, "Mi Launcher.exe"), "old exe");
        Directory.CreateDirectory(Path.Combine(b, "web"));
        File.WriteAllText(Path.Combine(b, "web", "index.html"), "old page");
        return b;
    }

    // Puts an update of the given version on the local site: a zip whose entries hold their names.
    static void Offer(string version, string sha, params string[] names)
    {
        var ms = new MemoryStream();
        // leaveOpen is true so that disposing the archive writes the zip's central directory while
        // ms stays readable for ToArray.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (string n in names)
                using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write("new " + n);
        byte[] zip = ms.ToArray();
        // A null sha means the real SHA-256 of the zip, as uppercase hex without dashes. Passing a
        // value instead lets a test offer a hash that does not match.
        using (var s = SHA256.Create()) sha = sha ?? BitConverter.ToString(s.ComputeHash(zip)).Replace("-", "");
        var json = new Dictionary<string, object> { { "version", version }, { "url", SiteUrl + "update.zip" }, { "sha256", sha }, { "notes", "Faster start" } };
        // Both files change under one lock, so the server never hands out a feed that points at an
        // older zip.
        lock (Site) { Site["/update.zip"] = zip; Site["/update.json"] = Encoding.UTF8.GetBytes(J.Serialize(json)); }
    }

    // Starts the uninstaller as a user does, with stubs/cmd.exe on the PATH.
    static Process Uninstaller(string exe, string data)
    {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --uninstall") { UseShellExecute = false };
        // Puts the test folder first on PATH, with the Unix ':' separator, so the uninstaller
        // finds stubs/cmd.exe before any other.
        psi.EnvironmentVariables["PATH"] = Here + ":" + psi.EnvironmentVariables["PATH"];
        // Setting XDG_DATA_HOME moves the launcher's data folder, and with it the saves, into the
        // given temp folder.
        psi.EnvironmentVariables["XDG_DATA_HOME"] = data;
        return Process.Start(psi);
    }

    // Answers each message box in turn with Enter, its default button, after running whileLastOpen
    // before the last one; then the uninstaller must end.
    static void Enter(Process uninstaller, int boxes, Action whileLastOpen = null)
    {
        for (int i = 0; i < boxes; i++)
        {
            // Blocks for up to 20 seconds until a window titled "Uninstall Mi Launcher" is
            // visible. The pause that follows gives the box time to take the keyboard focus before
            // Return is sent.
            Process.Start("sh", "-c 'timeout 20 xdotool search --sync --onlyvisible --name \"Uninstall Mi Launcher\" >/dev/null'").WaitForExit();
            Thread.Sleep(1500);
            if (i == boxes - 1) whileLastOpen?.Invoke();
            Process.Start("xdotool", "key Return").WaitForExit();
        }
        // Waits 20 seconds. An uninstaller still running is killed so it cannot answer boxes in a
        // later test, and only then does the assertion fail.
        bool ended = uninstaller.WaitForExit(20000);
        if (!ended) uninstaller.Kill();
        Assert.True(ended, "the uninstaller still waits");
    }

    [Fact]
    public void EveryMessageThePageSendsIsAnswered()
    {
        // Reads the page that ships next to the test binaries and checks that it sends each
        // command, quoted in single quotes.
        string page = File.ReadAllText(Path.Combine(Here, "web", "index.html"));
        foreach (string cmd in new[] { "check", "install", "runtimes", "play", "summary", "playtime", "add", "use", "rename", "reset", "delete", "adjust", "uninstall" })
        {
            Assert.Contains("'" + cmd + "'", page);
            // The others have their own tests below; uninstall ends the launcher.
            if (!new[] { "install", "runtimes", "play", "uninstall" }.Contains(cmd)) Assert.NotEmpty(Ask(new { cmd }));
        }
    }

    [Fact]
    public void UpdateIsOfferedInstalledAndCleanedUp()
    {
        // /dev/shm is a separate in-memory file system, so moving the old files aside cannot be a
        // simple rename on one drive.
        string b = InstallFolder("/dev/shm");   // another drive than the temp folder
        Offer("1.4.0", null, "Mi Launcher.exe", "web/index.html");
        var offer = Ask(new { cmd = "check" }).Single();
        Assert.Equal("available", offer["state"]);
        Assert.Equal("1.4.0", offer["version"]);
        Assert.Equal("Faster start", offer["notes"]);
        Assert.Equal("installed", Ask(new { cmd = "install" }).Single()["state"]);
        Assert.Equal("new Mi Launcher.exe", File.ReadAllText(Path.Combine(b, "Mi Launcher.exe")));
        Assert.Equal("new web/index.html", File.ReadAllText(Path.Combine(b, "web", "index.html")));
        // After installing, the previous exe is kept as "Mi Launcher.exe.old" until CleanUp runs.
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(b, "Mi Launcher.exe.old")));
        Updater.CleanUp();
        // CleanUp may finish its work later, so the test polls for up to 5 seconds, 50 times 100
        // ms, before asserting.
        for (int i = 0; i < 50 && File.Exists(Path.Combine(b, "Mi Launcher.exe.old")); i++) Thread.Sleep(100);
        Assert.False(File.Exists(Path.Combine(b, "Mi Launcher.exe.old")));
        Assert.False(Directory.Exists(Path.Combine(b, "web.old")));
    }

    [Fact]
    public void UpdaterRefusesWhatItMustNotInstallAndRollsBack()
    {
        string b = InstallFolder(), exe = Path.Combine(b, "Mi Launcher.exe");
        // Offering the version the test build reports as running must give "none", not an update.
        Offer("1.3.9", null, "Mi Launcher.exe", "web/index.html");   // the running version
        Assert.Equal("none", Ask(new { cmd = "check" }).Single()["state"]);
        // Sixty-four zeros never match the zip's hash, so Install must refuse the download.
        Offer("1.4.0", new string('0', 64), "Mi Launcher.exe", "web/index.html");
        Assert.NotNull(Updater.Check());
        Assert.Equal("The download did not match. Try again later.", Updater.Install());
        // Each package must be refused. The first has a file beyond the exe and the page, the
        // second has an entry whose path climbs out of web, and the third lacks web/index.html.
        foreach (var names in new[] { new[] { "Mi Launcher.exe", "web/index.html", "other.dll" }, new[] { "Mi Launcher.exe", "web/../x.dll" }, new[] { "Mi Launcher.exe" } })
        {
            Offer("1.4.0", null, names);
            Updater.Check();
            Assert.Equal("The update package is not valid.", Updater.Install());
        }
        Assert.Equal("old exe", File.ReadAllText(exe));
        // A plain file named web.old is in the way when the old web folder is moved aside. Install
        // must then report the failure and leave the old exe in place.
        File.WriteAllText(Path.Combine(b, "web.old"), "a file where the old web folder goes");
        Offer("1.4.0", null, "Mi Launcher.exe", "web/index.html");
        Updater.Check();
        Assert.StartsWith("Could not replace the files", Updater.Install());
        Assert.Equal("old exe", File.ReadAllText(exe));
    }

    [Fact]
    public void RuntimesWithoutNetworkReportTheErrorAndKeepFiles()
    {
        string dll = Path.Combine(Program.Base = Temp(), "D3D12", "D3D12Core.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(dll));
        File.WriteAllText(dll, "installed before");
        IWebProxy net = WebRequest.DefaultWebProxy;
        // Sends every default web request to port 9 on loopback, so the download fails quickly.
        // The finally block puts the real proxy back, even when an assertion fails.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");   // nothing answers there
        try
        {
            var replies = Ask(new { cmd = "runtimes" });
            Assert.NotEmpty((string)WaitFor(replies, "runtimes", "error")["error"]);
            // The first reply is the download log line. The error reply comes later, and the DLL
            // that was already installed must stay unchanged.
            Assert.Equal("Downloading Microsoft Direct3D 12 Agility SDK 1.620.2...", replies[0]["log"]);
        }
        finally { WebRequest.DefaultWebProxy = net; }
        Assert.Equal("installed before", File.ReadAllText(dll));
    }

    [Fact]
    public void PlayRecordsTheSessionAndSendsItsSummary()
    {
        // The game is copied into a fresh Base. A counter is added first so that the new, active
        // counter is the one expected to gain the session's time.
        File.Copy(Path.Combine(Here, "vodka.exe"), Path.Combine(Program.Base = Temp(), "vodka.exe"));
        Ask(new { cmd = "add", name = "Play test" });   // a new counter is the one counting
        var before = Ask(new { cmd = "playtime" }).Single();
        var replies = Ask(new { cmd = "play" });
        var summary = (Dictionary<string, object>)WaitFor(replies, "summary", "data")["data"];
        var after = replies.Last(r => (string)r["type"] == "playtime");
        // At least one playtime reply must be marked live, apart from the final one taken as
        // after.
        Assert.Contains(replies, r => (string)r["type"] == "playtime" && (bool)r["live"]);
        // The session time must fall between 5 and 30 seconds. The same range is checked for the
        // save slot SARC01 and for the "Play test" counter.
        Assert.InRange(Convert.ToDouble(after["total"]) - Convert.ToDouble(before["total"]), 5, 30);
        Assert.Equal((int)before["sessions"] + 1, after["sessions"]);
        Assert.InRange(Convert.ToDouble(Entry(after, "saves", "Slot", "SARC01")["Sec"]), 5, 30);
        Assert.InRange(Convert.ToDouble(Entry(after, "trackers", "Name", "Play test")["Sec"]), 5, 30);
        Assert.InRange((int)summary["FpsAvg"], 42, 46);
        Assert.Equal(3.4m, summary["VramUsedGB"]);
        Assert.Equal(1, summary["Errors"]);
    }

    [Fact]
    public void SummaryOfTheLastSession()
    {
        // The summary reads play.log in the data folder. The lines below are written to give known
        // results.
        string log = Path.Combine(Program.DataRoot, "play.log");
        File.WriteAllText(log, string.Join("\n",
            "\x1b[32m2026-03-01T10:00:00.100 INFO larp_gpu::host: 58.2 fps, 17.1 ms, 1500 draws/frame\x1b[0m",
            "2026-03-01T10:00:30.000 INFO larp_gpu::host: 61.7 fps, 16.2 ms, 1200 draws/frame",
            "2026-03-01T10:00:40.000 INFO larp_gpu::host: 10.0 fps, 99.0 ms, 1000 draws/frame",
            "2026-03-01T10:01:10.000 INFO larp_gpu::host: 30.0 fps, 33.3 ms, 2000 draws/frame",
            "2026-03-01T10:01:20.000 INFO card_mb=4096 budget_mb=8192",
            "2026-03-01T10:01:30.000 INFO card_mb=6144 budget_mb=7168",
            "2026-03-01T10:01:40.000 INFO card_mb=5120 budget_mb=9216",
            "2026-03-01T10:42:30.000 ERROR dx12: device removed") + "\r\n");
        var reply = Ask(new { cmd = "summary" }).Single();
        var data = (Dictionary<string, object>)reply["data"];
        // The log runs from 10:00:00.100 to 10:42:30.000, which is 42 minutes 29.9 seconds. That
        // is expected to round to 42.5.
        Assert.Equal(42.5m, data["Minutes"]);
        Assert.Equal(new object[] { 60, 30 }, ((ArrayList)data["FpsList"]).ToArray());
        Assert.Equal(45, data["FpsAvg"]);
        // The expected peak is 6144 MB of card memory, or 6.0 GB, paired with the 7168 MB budget
        // on that same line, or 7.0 GB. The larger 9216 budget on another line is not the one
        // expected.
        Assert.Equal(6.0, Convert.ToDouble(data["VramUsedGB"]));
        Assert.Equal(7.0, Convert.ToDouble(data["VramBudGB"]));
        Assert.Equal(1, data["Errors"]);
        // The single ERROR line about the removed device is expected to count as one error and to
        // set GpuCrash.
        Assert.Equal(true, data["GpuCrash"]);
        string text = (string)reply["text"];
        Assert.Contains("Real fps:           average 45, lowest 30, highest 60", text);
        Assert.Contains("Peak VRAM:          6.0 / 7.0 GB", text);
        Assert.Contains("WARNING: the GPU froze", text);
        File.Delete(log);
        // Once the log is gone, the reply carries null data and a plain message instead.
        reply = Ask(new { cmd = "summary" }).Single();
        Assert.Null(reply["data"]);
        Assert.Equal("No session log found yet.", reply["text"]);
    }

    [Fact]
    public void CountersAreEditedSavedAndErrorsMarked()
    {
        // Returns the text of the "counter" reply to a message. Texts that start with "!" mark
        // errors.
        Func<object, string> said = m => (string)Ask(m).Single(r => (string)r["type"] == "counter")["text"];
        Assert.Equal("!Give the counter a name.", said(new { cmd = "add", name = "" }));
        var added = Ask(new { cmd = "add", name = "Speedrun" }).Last();
        string id = (string)Entry(added, "trackers", "Name", "Speedrun")["Id"];
        Assert.Equal("Renamed.", said(new { cmd = "rename", id, name = "Any%" }));
        // The new counter is active, so a use message pauses it.
        Assert.Equal("Paused “Any%”.", said(new { cmd = "use", id }));
        // Setting 2.5 hours is expected to store 9000 seconds, which is 2.5 × 3600. The test
        // checks this by reloading playtime.json.
        Assert.Equal("“Any%” set to 2.5 h.", said(new { cmd = "adjust", id, hours = "2.5" }));
        var saved = Playtime.Load(Path.Combine(Program.DataRoot, "playtime.json")).Trackers.Single(t => (string)t["Id"] == id);
        Assert.Equal(false, saved["Active"]);
        Assert.Equal(9000.0, Convert.ToDouble(saved["Sec"]));
        Assert.Equal("“Any%” set to zero.", said(new { cmd = "reset", id }));
        Assert.Equal("Counter removed.", said(new { cmd = "delete", id }));
        Assert.Null(Entry(Ask(new { cmd = "playtime" }).Single(), "trackers", "Id", id));
    }

    [Fact]
    public void RecordCountsSessionsOnTheSaveWrittenLast()
    {
        string dir = Temp(), saves = Path.Combine(dir, "saves"), file = Path.Combine(dir, "playtime.json");
        var p = Playtime.Load(file);
        p.AddTracker("Paused");
        p.AddTracker("Counting");
        // The session starts 30 minutes ago. SARC01 is written one minute into it, and SARC02 one
        // minute before it.
        DateTime start = DateTime.Now.AddMinutes(-30);
        foreach (string slot in new[] { "SARC01~B", "SARC02", "SARC01" })
        {
            Directory.CreateDirectory(Path.Combine(saves, slot));
            File.WriteAllText(Path.Combine(saves, slot, "slot.sav"), slot);
        }
        File.SetLastWriteTime(Path.Combine(saves, "SARC01", "slot.sav"), start.AddMinutes(1));
        File.SetLastWriteTime(Path.Combine(saves, "SARC02", "slot.sav"), start.AddMinutes(-1));   // before the session
        // A session of 4.9 seconds is expected to be dropped: no session is counted.
        p.Record(start, start.AddSeconds(4.9), saves);
        Assert.Equal(0, p.Sessions);
        p.Record(start, start.AddMinutes(30), saves);
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // A German culture writes dates in another format. Recording under it must still give a
        // file that Load reads back.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");   // dates as 24.12.2026
        try { p.Record(start, start.AddMinutes(10), saves); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
        var q = Playtime.Load(file);
        Assert.Single((List<object>)q.ToMessage(null)["saves"]);
        // The two counted sessions, 30 and 10 minutes, add up to 2400 seconds. All of that goes to
        // SARC01, even though the file in SARC01~B is written later than SARC01's.
        Assert.Equal(2400, q.Total);
        Assert.Equal(2, q.Sessions);
        Assert.Equal(new[] { "SARC01" }, q.Saves.Keys);
        Assert.Equal(2400, q.Saves["SARC01"]);
        // Trackers keep their order: "Paused" stays at 0, and "Counting", added last and active,
        // gains the 2400 seconds.
        Assert.Equal(new[] { 0.0, 2400.0 }, q.Trackers.Select(t => Convert.ToDouble(t["Sec"])));
    }

    [Fact]
    public void CounterLimitsAndADamagedFile()
    {
        string file = Path.Combine(Temp(), "playtime.json");
        // A file of NUL bytes must load as a fresh record: zero total, and Since set to today's
        // date as dd/MM/yyyy.
        File.WriteAllText(file, "\0\0\0");   // as a crash may leave it
        var p = Playtime.Load(file);
        Assert.Equal(0, p.Total);
        Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy"), p.Since);
        for (int i = 0; i < 12; i++) p.AddTracker("C" + i);
        // Twelve counters are allowed, C0 to C11, so the thirteenth is refused.
        Assert.Equal("!You can keep up to 12 counters.", p.AddTracker("C12"));
        string id = (string)p.Trackers[0]["Id"];
        // UseTracker toggles. The first call makes C0 the only active counter, and the second
        // leaves none active.
        p.UseTracker(id);
        Assert.Equal(new[] { id }, p.Trackers.Where(t => (bool)t["Active"]).Select(t => (string)t["Id"]));
        p.UseTracker(id);
        Assert.DoesNotContain(p.Trackers, t => (bool)t["Active"]);
        // The allowed range is 0 to 100000 hours, both ends included, so -0.1 and 100000.1 fail
        // while 100000 is accepted.
        Assert.Equal("!Enter between 0 and 100000 hours.", p.AdjustTracker(id, -0.1));
        Assert.Equal("!Enter between 0 and 100000 hours.", p.AdjustTracker(id, 100000.1));
        Assert.Equal("“C0” set to 100000 h.", p.AdjustTracker(id, 100000));
        Assert.Equal("!Counter not found.", p.RenameTracker("missing", "X"));
    }

    [Fact]
    public void UninstallRemovesTheFolderAndKeepsTheSaves()
    {
        string dir = Temp(), data = Temp(), exe = Path.Combine(dir, "Mi Launcher.exe");
        File.Copy(Path.Combine(Here, "Mi Launcher.exe"), exe);
        Directory.CreateDirectory(Path.Combine(data, "MiLauncher", "saves"));
        bool kept = false;   // while "removed" is open the running uninstaller holds its folder
        // There are three boxes: Yes to remove the launcher, No to deleting the saves, then OK.
        // Three seconds into the last box, the exe must still exist.
        Enter(Uninstaller(exe, data), 3, () => { Thread.Sleep(3000); kept = File.Exists(exe); });   // remove it: Yes; delete the saves: No; removed: OK
        Assert.True(kept, "the folder went while the uninstaller still ran");
        // The folder is expected to go after the uninstaller ends, so the test waits up to 5
        // seconds.
        for (int i = 0; i < 50 && Directory.Exists(dir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(dir));
        Assert.True(Directory.Exists(Path.Combine(data, "MiLauncher", "saves")));
    }

    [Fact]
    public void UninstallRefusesOutsideAnInstallFolderAndWhileTheGameRuns()
    {
        string dir = Temp(), data = Temp(), other = Path.Combine(dir, "Setup.exe"), exe = Path.Combine(dir, "Mi Launcher.exe");
        File.Copy(Path.Combine(Here, "Mi Launcher.exe"), other);
        // Run as Setup.exe, the uninstaller shows a single box and must leave its file in place.
        Enter(Uninstaller(other, data), 1);
        Assert.True(File.Exists(other));
        File.Copy(Path.Combine(Here, "Mi Launcher.exe"), exe);
        // With the game running from the data folder, the uninstaller again shows one box and must
        // not remove the install folder.
        var game = Process.Start(new ProcessStartInfo(Path.Combine(Here, "vodka.exe")) { WorkingDirectory = data, UseShellExecute = false });
        Enter(Uninstaller(exe, data), 1);
        game.WaitForExit();
        Thread.Sleep(3000);   // the time that cmd.exe would wait before removing the folder
        Assert.True(File.Exists(exe));
    }
}
