/*
 * Drives the built launcher end to end under xUnit. Each test makes a Launcher over a scratch
 * directory and starts it with arguments. It then checks what the launcher leaves behind: data
 * files, HTTP answers on its port, the registry files Mono writes under that directory, and the
 * browser process it spawns. Token-guarded calls read the token from the running launcher first.
 * Calls that block on a dialog run on a separate task while the test thread answers the dialog by
 * its title.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// One test a job of JOBS.md, through the built launcher as the start script runs it.
public class LauncherTests {
  // Mono keeps HKCU\Software\Classes\KEY in HOME, one values.xml a key.
  static string RegFile(Launcher l, string key) {
    // The key is lower-cased and its slashes act as directory separators, so
    // "Applications/AudioMaster.exe" ends up in
    // .../classes/applications/audiomaster.exe/values.xml.
    return Path.Combine(l.Dir, ".mono", "registry", "CurrentUser", "software", "classes", key.ToLowerInvariant(), "values.xml");
  }
  static string Reg(Launcher l, string key) {
    // Returns null when the key's file doesn't exist, which the unregister checks rely on;
    // otherwise the file is HTML-decoded so quoted command lines can be matched as plain text.
    return File.Exists(RegFile(l, key)) ? WebUtility.HtmlDecode(File.ReadAllText(RegFile(l, key))) : null;
  }
  const string Mp3Verb = "SystemFileAssociations/.mp3/shell/AudioMaster";
  /// <summary>
  /// The path the registry commands are expected to name: the Debug net48 build output under the
  /// repository root.
  /// </summary>
  static readonly string Exe = Path.Combine(Launcher.Root, "src", "bin", "Debug", "net48", "AudioMaster.exe");

  static string Wav(string dir, string name, int size = 2000) {
    string p = Path.Combine(dir, name);
    var b = new byte[size];
    // Seeding with the size means two files of the same size always get identical bytes.
    new Random(size).NextBytes(b);
    File.WriteAllBytes(p, b);
    return p;
  }

  [Fact] // jobs 1 and 4: start, ask once, open the page in the browser, end when its window closes
  public void StartOpensTheBrowserAndEndsWhenItsWindowCloses() {
    using var l = new Launcher().Start();
    Launcher.Answer("Audio Master");
    int pid = l.BrowserPid();
    var started = Stopwatch.StartNew();
    Assert.Contains("chrome.exe", l.ReadData("launcher.log"));
    // session.txt holds the port and the token joined by a single '\n', the same split the queue
    // test uses.
    Assert.Equal(l.Port + "\n" + l.Token(), l.ReadData("session.txt"));
    Assert.True(File.Exists(Path.Combine(l.Data, "shortcuts.done")));
    Assert.Contains("--window-size=", l.BrowserCommandLine(pid));
    Launcher.WaitFor(() => File.Exists(Path.Combine(l.Data, "window.txt"))); // the page's shim posted its place
    // Keeps the browser open until 16 s after timing began; if setup took 4000 ms this sleeps
    // 12000 ms, and Math.Max stops a negative sleep when setup ran longer.
    Thread.Sleep(Math.Max(0, 16000 - (int)started.ElapsedMilliseconds));
    // Kill(true) ends the browser's whole process tree; the launcher must then exit with code 0
    // and remove session.txt.
    Process.GetProcessById(pid).Kill(true);
    Assert.True(l.Proc.WaitForExit(5000));
    Assert.Equal(0, l.Proc.ExitCode);
    Assert.False(File.Exists(Path.Combine(l.Data, "session.txt")));
  }

  [Fact] // job 2
  public void EdgeIsPreferredWithItsOwnProfile() {
    using var l = new Launcher().StartWindow("--edge");
    Assert.Contains("msedge.exe", l.ReadData("launcher.log"));
    Launcher.WaitFor(() => Directory.Exists(Path.Combine(l.Data, "profile")));
    // With --edge the profile is "profile"; the absence of "profile-chrome" shows the other
    // browser's profile was never used.
    Assert.False(Directory.Exists(Path.Combine(l.Data, "profile-chrome")));
  }

  [Fact] // job 3
  public void TakenPortMovesToTheNextFreeOne() {
    using var l = new Launcher();
    // Holding the launcher's default port on loopback forces the move; the finally frees the port
    // even when the start or the assert fails.
    var taken = new TcpListener(IPAddress.Loopback, l.Port);
    taken.Start();
    try {
      l.Start("--no-browser");
      Assert.Contains("listening http://127.0.0.1:" + (l.Port + 1) + "/", l.Output);
    } finally { taken.Stop(); }
  }

  [Fact] // job 5, and the page joined: headless chromium shows the tier and plays a queued file
  public void PageShowsTierAndPlaysQueuedFile() {
    using var l = new Launcher();
    Wav(l.Dir, "song.wav");
    l.Start("--no-browser", "--tier=free", "song.wav");
    // A separate headless browser with its own user-data dir loads the page; the virtual time
    // budget lets scripts run before --dump-dom prints the DOM, which ReadToEnd collects until the
    // process ends.
    using var c = Launcher.Chrome("--headless", "--user-data-dir=" + Path.Combine(l.Dir, "headless"), "--virtual-time-budget=5000", "--dump-dom", "http://127.0.0.1:" + l.Port + "/");
    string dom = c.StandardOutput.ReadToEnd();
    Assert.Contains("<small id=\"ver\">4.9.1 · free</small>", dom);
    Assert.Contains("<div id=\"name\">song.wav</div>", dom);
    Assert.Matches("<audio id=\"player\" controls=\"\" src=\"blob:", dom);
  }

  [Fact] // job 6
  public void ServerOnlyRunsWithoutSessionFile() {
    using var l = new Launcher().Start("--no-browser");
    // The pause gives the launcher a second to exit or write files before checking that it still
    // runs and wrote neither file.
    Thread.Sleep(1000);
    Assert.False(l.Proc.HasExited);
    Assert.False(File.Exists(Path.Combine(l.Data, "session.txt")));
    Assert.False(File.Exists(Path.Combine(l.Data, "shortcuts.done")));
  }

  [Fact] // job 7
  public void HelpShowsUsageBox() {
    using var l = new Launcher().Start("--help");
    Launcher.Answer("Audio Master 4.9.1");
    Assert.True(l.Proc.WaitForExit(10000));
    Assert.Equal(0, l.Proc.ExitCode);
    Assert.False(File.Exists(Path.Combine(l.Data, "session.txt")));
  }

  [Fact] // job 9: register, repoint at start, unregister
  public void RegisterPointsExplorerVerbAtThisCopy() {
    using var l = new Launcher().Start("--register");
    Launcher.Answer("Audio Master");
    Assert.True(l.Proc.WaitForExit(10000));
    Assert.Contains("Open with Audio Master", Reg(l, Mp3Verb));
    // Both the .mp3 verb and the Applications entry must quote the exe path and the %1 argument.
    Assert.Contains("\"" + Exe + "\" \"%1\"", Reg(l, Mp3Verb + "/command"));
    Assert.Contains("\"" + Exe + "\" \"%1\"", Reg(l, "Applications/AudioMaster.exe/shell/open/command"));
    string command = RegFile(l, Mp3Verb + "/command");
    // Repointing the command elsewhere and then starting a window checks that a plain start
    // rewrites it back to Exe.
    File.WriteAllText(command, File.ReadAllText(command).Replace(Exe, "/elsewhere/AudioMaster.exe"));
    l.StartWindow();
    Assert.Contains("\"" + Exe + "\" \"%1\"", Reg(l, Mp3Verb + "/command"));
    l.Proc.Kill();
    l.Start("--unregister");
    Launcher.Answer("Audio Master");
    Assert.True(l.Proc.WaitForExit(10000));
    Assert.Null(Reg(l, Mp3Verb));
    Assert.Null(Reg(l, "Applications/AudioMaster.exe"));
  }

  [Fact] // job 10: a file on the command line is queued for the page once
  public void CommandLineFileIsQueuedOnce() {
    using var l = new Launcher();
    string song = Wav(l.Dir, "song.wav");
    // missing.wav doesn't exist, so only song.wav reaches the queue.
    l.Start("--no-browser", "song.wav", "missing.wav");
    string token = l.Token();
    var pending = l.Get("/__pending", token).Json.AsArray();
    Assert.Single(pending);
    Assert.Equal("song.wav", (string)pending[0]["name"]);
    Assert.Equal("audio/wav", (string)pending[0]["type"]);
    Assert.Equal(File.ReadAllBytes(song), l.Get("/__file?id=" + pending[0]["id"], token).Body);
    // The second read is empty because reading /__pending drains the queue.
    Assert.Empty(l.Get("/__pending", token).Json.AsArray());
    // recent.txt may begin with a byte order mark, which is trimmed before comparing with the full
    // path.
    Assert.Equal(song, l.ReadData("recent.txt").Trim().TrimStart('\uFEFF'));
  }

  [Fact] // job 11, as far as it runs here: the running launcher takes files with the session's token
  public void QueueTakesFilesFromASecondLaunch() {
    using var l = new Launcher().StartWindow();
    string[] session = l.ReadData("session.txt").Split('\n');
    string song = Wav(l.Dir, "song.wav");
    // Without a token the queue answers 403; session[1] is the token line of session.txt.
    Assert.Equal(403, l.Post("/__queue?path=" + Uri.EscapeDataString(song), null).Code);
    Assert.Equal("{\"ok\":true}", l.Post("/__queue?path=" + Uri.EscapeDataString(song), session[1]).Text);
    // The escaped path decodes to /no/such.wav, which doesn't exist.
    Assert.Equal("{\"error\":\"missing\"}", l.Post("/__queue?path=%2Fno%2Fsuch.wav", session[1]).Text);
    Assert.Equal("song.wav", (string)l.Get("/__pending", session[1]).Json[0]["name"]);
  }

  [Fact] // job 12
  public void PageIsServedWithShimAndGuards() {
    using var l = new Launcher().Start("--no-browser");
    var page = l.Get("/", null);
    Assert.Equal(200, page.Code);
    Assert.Contains("Content-Security-Policy: default-src 'self';", page.Head);
    // The shim script must follow the icon link right after <head>, with CRLF line breaks.
    Assert.Contains("<head>\r\n<link rel=\"icon\" href=\"/favicon.ico\">\r\n<script>", page.Text);
    Assert.Contains("<title>AudioMaster</title>", page.Text);
    Assert.Contains("tier: \"pro\"", page.Text);
    Assert.Contains("version: \"4.9.1\"", page.Text);
    Assert.Equal(32, l.Token().Length);
    Assert.Equal(200, l.Get("/favicon.ico", null).Code);
    // The shim is only inlined in the page, never served on its own.
    Assert.Equal(404, l.Get("/shim.js", null).Code);
    var head = l.Call("HEAD", "/", null);
    Assert.Empty(head.Body);
    // HEAD sends no body but the same Content-Length as the GET.
    Assert.Contains("Content-Length: " + page.Body.Length, head.Head);
    // A Host header naming another host, even with the right port, gets 403.
    Assert.Equal(403, l.Call("GET", "/", null, null, "evil.example:" + l.Port).Code);
    Assert.Equal(403, l.Get("/__recent", null).Code);
    Assert.Equal(403, l.Get("/__recent", "wrong").Code);
    Assert.Equal(200, l.Get("/__recent", l.Token()).Code);
  }

  [Fact] // job 13
  public void HeartbeatNeedsNoToken() {
    using var l = new Launcher().Start("--no-browser");
    Assert.Equal(204, l.Get("/__alive", null).Code);
    // The heartbeat takes only GET.
    Assert.Equal(405, l.Post("/__alive", null).Code);
  }

  [Fact] // job 14: the place the page posts is where the next start opens the window
  public void WindowOpensWhereThePagePutIt() {
    using var l = new Launcher().Start("--no-browser");
    string token = l.Token();
    l.Post("/__winpos?x=30&y=40&w=800&h=600&max=0", token);
    l.Post("/__winpos?x=1&y=1&w=300&h=300&max=0", token); // too small to keep
    // The 300x300 post is dropped, so the file keeps the first place as x,y,w,h,max.
    Assert.Equal("30,40,800,600,0", l.ReadData("window.txt"));
    l.Proc.Kill();
    // A new windowed start reads window.txt; max=0 means no --start-maximized.
    string cmd = l.BrowserCommandLine(l.StartWindow().BrowserPid());
    Assert.Contains("--window-position=30,40 --window-size=800,600 ", cmd);
    Assert.DoesNotContain("--start-maximized", cmd);
  }

  [Fact] // job 15: the open dialog's file streams to the page
  public void OpenPickStreamsTheChosenFile() {
    using var l = new Launcher().StartWindow();
    string token = l.Token();
    string song = Wav(l.Dir, "tone.wav", 300000);
    // /__openpick waits for the dialog, so it runs on a task while this thread answers "Open
    // audio" with the file's path.
    var pick = Task.Run(() => l.Post("/__openpick", token));
    Launcher.Answer("Open audio", song);
    var j = pick.Result.Json;
    Assert.Equal("tone.wav", (string)j["name"]);
    Assert.Equal(File.ReadAllBytes(song), l.Get("/__file?id=" + j["id"], token).Body);
    // f99 is not an id handed out here, so it gets 404.
    Assert.Equal(404, l.Get("/__file?id=f99", token).Code);
  }

  [Fact] // job 16: newest first, case-insensitive duplicates, at most 12, remove one, clear
  public void RecentListKeepsTwelveNewestFirst() {
    using var l = new Launcher();
    var args = new List<string> { "--no-browser" };
    // Thirteen files f0..f12 and then F5.WAV: F5.WAV replaces f5.wav case-insensitively and goes
    // first, and the cap of 12 drops f0, giving the order below.
    for (int i = 0; i < 13; i++) { Wav(l.Dir, "f" + i + ".wav"); args.Add("f" + i + ".wav"); }
    Wav(l.Dir, "F5.WAV");
    args.Add("F5.WAV");
    l.Start(args.ToArray());
    string token = l.Token();
    // f12.wav is deleted after the start, so its entry stays but reports exists false, and opening
    // it answers missing.
    File.Delete(Path.Combine(l.Dir, "f12.wav"));
    var recent = l.Get("/__recent", token).Json.AsArray();
    Assert.Equal(new[] { "F5.WAV", "f12.wav", "f11.wav", "f10.wav", "f9.wav", "f8.wav", "f7.wav", "f6.wav", "f4.wav", "f3.wav", "f2.wav", "f1.wav" },
      recent.Select(e => (string)e["name"]));
    Assert.Equal(l.Dir, (string)recent[0]["dir"]);
    Assert.False((bool)recent[1]["exists"]);
    Assert.Equal("{\"error\":\"missing\"}", l.Post("/__openrecent?i=1", token).Text);
    Assert.Equal("f11.wav", (string)l.Post("/__openrecent?i=2", token).Json["name"]);
    // Opening index 2 moved f11.wav to the front, so removing index 0 drops it and F5.WAV leads
    // again.
    l.Post("/__recentremove?i=0", token); // the opened one, now first
    Assert.Equal("F5.WAV", (string)l.Get("/__recent", token).Json[0]["name"]);
    l.Post("/__recentremove?all=1", token);
    Assert.Empty(l.Get("/__recent", token).Json.AsArray());
  }

  // The page's Save as: the dialog picks the target, then the bytes are written to it.
  static (string sid, string path) Save(Launcher l, string token, byte[] bytes) {
    string path = Path.Combine(l.Dir, "out.wav");
    var pick = Task.Run(() => l.Post("/__savepick?name=mix.wav", token));
    Launcher.Answer("Save as", path);
    string id = (string)pick.Result.Json["id"];
    // A write without the token gets 403; after one good write, the same id is refused as unknown,
    // so each save id writes only once.
    Assert.Equal(403, l.Post("/__savewrite?id=" + id, null, bytes).Code);
    var w = l.Post("/__savewrite?id=" + id + "&notify=Saved", token, bytes).Json;
    Assert.Equal("{\"error\":\"unknown save\"}", l.Post("/__savewrite?id=" + id, token, bytes).Text);
    return ((string)w["sid"], path);
  }

  [Fact] // job 17
  public void SaveWritesExactlyTheBodyOnce() {
    using var l = new Launcher().StartWindow();
    var bytes = File.ReadAllBytes(Wav(l.Dir, "in.wav", 100000));
    var (sid, path) = Save(l, l.Token(), bytes);
    Assert.NotNull(sid);
    Assert.Equal(bytes, File.ReadAllBytes(path));
    // No .part file is left beside the target after the write.
    Assert.False(File.Exists(path + ".part"));
  }

  [Fact] // job 18
  public void RevealShowsTheSavedFileInExplorer() {
    using var l = new Launcher().StartWindow();
    string token = l.Token();
    var (sid, path) = Save(l, token, new byte[] { 1, 2, 3 });
    // s=99 matches no save, so the answer is unknown.
    Assert.Equal("{\"error\":\"unknown\"}", l.Post("/__reveal?s=99", token).Text);
    Assert.Equal("{\"ok\":true}", l.Post("/__reveal?s=" + sid, token).Text);
    // The reveal is checked through the launcher's output, which must contain explorer /select,
    // followed by the saved path.
    Launcher.WaitFor(() => l.Output.Contains("explorer /select," + path));
  }

  [Fact] // job 19
  public void ShellMenuSwitchesOnAndOff() {
    using var l = new Launcher().Start("--no-browser");
    string token = l.Token();
    // The shell menu starts off in a fresh directory.
    Assert.Equal("{\"ok\":true,\"on\":false}", l.Get("/__shell", token).Text);
    Assert.Equal("{\"ok\":true,\"on\":true}", l.Post("/__shell?on=1&label=Play%20it", token).Text);
    Assert.Contains("Play it", Reg(l, Mp3Verb));
    Assert.Equal("{\"ok\":true,\"on\":true}", l.Get("/__shell", token).Text);
    Assert.Equal("{\"ok\":true,\"on\":false}", l.Post("/__shell?on=0", token).Text);
  }

  [Fact] // job 20: a browser that hands its window to one already running leaves the launcher serving
  public void HandOffKeepsServingWhileThePageBeats() {
    using var l = new Launcher().Answered();
    string profile = Path.Combine(l.Data, "profile-chrome");
    // A browser already running on the launcher's chrome profile makes the launched one hand its
    // window over and exit.
    using var running = Launcher.Chrome("--user-data-dir=" + profile, "about:blank");
    l.KeepBrowser(running);
    // SingletonLock in the profile marks the running instance, so the launcher starts only once it
    // exists.
    Launcher.WaitFor(() => Directory.Exists(profile) && Directory.GetFileSystemEntries(profile, "SingletonLock").Length > 0);
    var started = Stopwatch.StartNew();
    l.Start();
    int pid = l.BrowserPid();
    // GetProcessById throws ArgumentException once the pid is gone, which counts as exited.
    Launcher.WaitFor(() => { try { return Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return true; } });
    Assert.True(started.ElapsedMilliseconds < 15000);
    // The launcher must still be running 25 s after the start and must still answer the heartbeat.
    Thread.Sleep(25000 - (int)started.ElapsedMilliseconds);
    Assert.False(l.Proc.HasExited);
    Assert.Equal(204, l.Get("/__alive", null).Code);
  }
}
