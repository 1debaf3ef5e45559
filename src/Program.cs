/*
 * Runs a desktop launcher that serves an embedded web app from a loopback HTTP server, shows it in
 * an app-mode browser window, and stays alive as long as that window does. Main parses the
 * arguments and takes a named mutex so only one instance runs; a later launch forwards its file
 * paths over HTTP and exits. It then loads the embedded resources, binds the listener, writes the
 * port and session token to session.txt, and starts the browser with its own profile. ServeLoop
 * hands each connection to Handle on the thread pool, which checks the Host header and the
 * X-AM-Token and then routes to static files, HandleApi or HandleSave. Opened files become ids in
 * maps shared under qLock, and saves pair a single-use pick id with an upload; native dialogs and
 * the tray balloon each run on their own STA thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// AudioMaster 4.9.1 - native Windows launcher.
// One file: starts a loopback HTTP server for the embedded app, opens an app-style Edge/Chrome window.
//   --no-browser    run just the server (for testing)
//   --tier=...      free | plus | pro  (default pro)
//   --port=N        preferred port (default 47831)
//   --edge          prefer Edge (Chrome is tried first otherwise)
static class Program {
  /// <summary>
  /// First port StartServer tries; it then moves up one at a time, so 47831 through 47840 are the
  /// candidates.
  /// </summary>
  const int PreferredPort = 47831;
  const string AppVersion = "4.9.1";
  const string WindowTitle = "AudioMaster";
  /// <summary>
  /// Cap on entries kept in recent.txt; AddRecent trims the oldest past this count.
  /// </summary>
  const int MaxRecent = 12;
  // editor-only CSP: blob:/data: images, reject remote loads
  const string Csp = "default-src 'self'; script-src 'self' 'unsafe-inline' 'unsafe-eval' blob: data:; worker-src 'self' blob: data:; connect-src 'self' blob: data:; img-src 'self' data: blob:; media-src 'self' blob: data:; style-src 'self' 'unsafe-inline'; font-src 'self' data:; object-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";
  /// <summary>
  /// Changed only by --tier to free, plus or pro, and substituted for __TIER__ in the injected
  /// shim, so it must be set before LoadResources runs.
  /// </summary>
  static string tier = "pro";
  static int port;
  static TcpListener listener;
  /// <summary>
  /// Set once by Main at shutdown; ServeLoop and the server-only wait loop poll it across threads.
  /// </summary>
  static volatile bool stop = false;
  /// <summary>
  /// Tick count of the last /__alive request, written on pool threads and read by Main's exit
  /// check.
  /// </summary>
  static long lastBeat = 0;
  /// <summary>
  /// Stays false until the page sends its first /__alive, so the 180 s heartbeat timeout cannot end
  /// the launcher before the page has loaded.
  /// </summary>
  static volatile bool beatSeen = false;
  /// <summary>
  /// Embedded resources keyed by manifest resource name, matched case-insensitively; filled once by
  /// LoadResources before the server starts and only read afterwards.
  /// </summary>
  static readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// index.html with the shim script injected after &lt;head&gt;, served for / and /index.html.
  /// </summary>
  static byte[] indexHtml;
  static string logPath;
  static string dataDir;
  static bool serverOnly;

  // session secret: only this launcher (and its browser window) may use /__ APIs
  static readonly string token = Guid.NewGuid().ToString("N");
  /// <summary>
  /// Filled by /__savepick and emptied one entry at a time by /__savewrite, always under its own
  /// lock.
  /// </summary>
  static readonly Dictionary<string, string> picks = new Dictionary<string, string>(); // save pick id -> exact target
  static int pickSeq = 0;

  // File > Open: files the page may stream through /__file, by id
  static readonly object qLock = new object();
  /// <summary>
  /// Ids waiting for the page to fetch through /__pending, which returns the whole list and clears
  /// it.
  /// </summary>
  static readonly List<string> pending = new List<string>();       // queued "f1","f2"... ids
  /// <summary>
  /// Every id ever issued stays here, so /__file can stream the same id any number of times.
  /// </summary>
  static readonly Dictionary<string, string> openIds = new Dictionary<string, string>(); // id -> validated path
  static readonly Dictionary<string, string> saved = new Dictionary<string, string>();  // last saved path per save id, for "show in folder"
  static int openSeq = 0;

  /// <summary>
  /// Returns the Korean text when the UI culture's two-letter language is "ko", and the English
  /// text for any other culture.
  /// </summary>
  static string L(string ko, string en) {
    return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? ko : en;
  }

  /// <summary>
  /// Win32 calls used to find the app window by class and title, raise it, and let a dialog thread
  /// take the foreground.
  /// </summary>
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
  [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
  [DllImport("user32.dll")] static extern bool AttachThreadInput(uint a, uint b, bool attach);
  [DllImport("shell32.dll")] static extern void SHChangeNotify(int eventId, uint flags, IntPtr a, IntPtr b);

  /// <summary>
  /// Wraps a raw window handle so FileDialog.ShowDialog can take a foreign window as its owner.
  /// </summary>
  sealed class Owner : IWin32Window {
    readonly IntPtr h;
    public Owner(IntPtr h) { this.h = h; }
    public IntPtr Handle { get { return h; } }
  }

  /// <summary>
  /// Appends a timestamped line to launcher.log and ignores any failure, so logging never breaks a
  /// request.
  /// </summary>
  static void Log(string s) {
    try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n", Encoding.UTF8); } catch {}
  }

  /// <summary>
  /// File dialogs and COM shortcut creation need a single-threaded apartment.
  /// </summary>
  [STAThread]
  static int Main(string[] args) {
    dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), WindowTitle);
    // Runs as a separate first pass so dataDir, and with it the log path, are known before any
    // other option is handled.
    foreach (string a in args) if (a.StartsWith("--data-dir=", StringComparison.OrdinalIgnoreCase))
      dataDir = Path.GetFullPath(a.Substring(11).Trim('"'));
    try { Directory.CreateDirectory(dataDir); } catch {}
    logPath = Path.Combine(dataDir, "launcher.log");

    bool shortcut = false;
    int register = 0; // 1 = register, -1 = unregister
    bool noBrowser = false, preferChrome = true;
    int preferred = PreferredPort;

    var openPaths = new List<string>();
    foreach (string a in args) {
      string x = a.ToLowerInvariant();
      // Skips --data-dir here because the first pass already handled it.
      if (x.StartsWith("-") || x.StartsWith("/")) {
        if (x.StartsWith("--data-dir=")) continue;
      }
      // Anything that does not start with - or / is taken as a file path; it is kept only if it
      // resolves to a file that exists.
      if (!x.StartsWith("-") && !x.StartsWith("/")) {
        try { string full = Path.GetFullPath(a.Trim('"')); if (File.Exists(full)) openPaths.Add(full); } catch {}
        continue;
      }
      else if (x == "--register") register = 1;
      else if (x == "--unregister") register = -1;
      else if (x == "--no-browser") noBrowser = true;
      else if (x == "--shortcut") shortcut = true;
      else if (x == "--edge") preferChrome = false;
      else if (x.StartsWith("--tier=")) { string t = x.Substring(7); if (t=="free"||t=="plus"||t=="pro") tier = t; }
      else if (x.StartsWith("--port=")) { int p; if (int.TryParse(x.Substring(7), out p) && p > 1023 && p < 65536) preferred = p; }
      else if (x == "--help" || x == "-h" || x == "/?") {
        MessageBox.Show("AudioMaster.exe [options]\r\n\r\n--shortcut      " + L("바탕화면·시작 메뉴 바로가기 만들기", "create Desktop / Start menu shortcuts") + "\r\n--tier=free|plus|pro   " + L("기능 범위 (기본 pro)", "feature level (default pro)") + "\r\n--edge          " + L("Chrome 대신 Edge 사용", "use Edge instead of Chrome") + "\r\n--register      " + L("탐색기 오른쪽 클릭 메뉴에 'Audio Master로 열기' 추가", "add 'Open with Audio Master' to Explorer") + "\r\n--unregister    " + L("탐색기 메뉴에서 빼기", "remove it from Explorer") + "\r\n" + L("파일 경로", "file path") + "       " + L("그 음원을 열어서 시작", "start with that audio file open") + "\r\n--no-browser    " + L("서버만 실행 (테스트용)", "server only (for testing)") + "\r\n--port=N        " + L("포트 지정", "choose the port"), "Audio Master " + AppVersion);
        return 0;
      }
    }

    if (shortcut) { MakeShortcuts(true); return 0; }
    if (register != 0) {
      string regErr = RegisterShell(register > 0, null);
      MessageBox.Show(regErr == null ? (register > 0 ? L("탐색기 오른쪽 클릭 메뉴에 'Audio Master로 열기'를 추가했어요.", "Added 'Open with Audio Master' to Explorer.") : L("탐색기 메뉴에서 뺐어요.", "Removed from Explorer.")) : regErr, "Audio Master");
      return 0;
    }

    serverOnly = noBrowser;
    bool created = true;
    // With --no-browser no mutex is taken and created stays true, so a server-only run never
    // counts as a second instance.
    Mutex singleton = noBrowser ? null : new Mutex(true, "Local\\AudioMasterWindowsLauncher", out created);
    if (!created) {
      // running: hand the files over, bring the window up, and exit
      if (openPaths.Count > 0) ForwardToRunning(openPaths);
      // retry briefly: the first instance may still be opening its window
      for (int w = 0; w < 6; w++) {
        // Six tries 500 ms apart give the first instance about 3 s to bring up its window before
        // this one gives up.
        IntPtr hw = FindWindow("Chrome_WidgetWin_1", WindowTitle);
        if (hw != IntPtr.Zero) {
          if (IsIconic(hw)) ShowWindow(hw, 9); // SW_RESTORE
          SetForegroundWindow(hw);
          return 0;
        }
        Thread.Sleep(500);
      }
      return 0;
    }

    // Overwrites the log, so launcher.log only covers the current primary run.
    try {
      File.WriteAllText(logPath, "Audio Master " + AppVersion + " " + DateTime.Now.ToString("s") + "\r\n", Encoding.UTF8);
    } catch {}
    try {
      LoadResources();
    } catch (Exception e) {
      Log("resources: " + e);
      MessageBox.Show(L("앱 파일을 읽지 못했어요.","Could not read the app files.") + "\r\n" + e.Message, "Audio Master", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }

    // Binding must succeed before session.txt is written or queued files are logged against a
    // port.
    if (!StartServer(preferred)) {
      MessageBox.Show(L("내부 서버를 시작하지 못했어요. 다른 프로그램이 포트를 쓰고 있을 수 있어요.", "Could not start the internal server; another program may be using the port."), "Audio Master", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
    Log("server on 127.0.0.1:" + port + " tier=" + tier);
    // Starts the heartbeat clock at launch, although the timeout only applies once beatSeen is
    // true.
    lastBeat = Environment.TickCount;
    // Command-line files are queued for the page, which collects them through /__pending.
    foreach (string p in openPaths) QueueOpen(p, true);

    string session = Path.Combine(dataDir, "session.txt");
    if (!serverOnly) {
      // A second launch reads this "port\ntoken" pair in ForwardToRunning to reach this server;
      // Main deletes the file on exit.
      try { File.WriteAllText(session, port + "\n" + token, Encoding.ASCII); } catch {}
    }

    if (!serverOnly) RefreshShellPath(); // keep the context menu pointing at this copy

    // Background thread, so it cannot keep the process alive after Main returns.
    Thread serve = new Thread(ServeLoop);
    serve.IsBackground = true;
    serve.Start();

    // Server-only mode never sets stop itself, so this loop waits until the process is ended.
    if (noBrowser) {
      Console.Error.WriteLine("listening http://127.0.0.1:" + port + "/");
      while (!stop) Thread.Sleep(500);
      return 0;
    }

    // first run: offer shortcuts
    FirstRunShortcutPrompt(dataDir);

    string browser = FindBrowser(preferChrome);
    if (browser == null) {
      MessageBox.Show(L("Microsoft Edge 또는 Google Chrome이 필요해요. Windows 10/11에는 보통 Edge가 들어 있어요.", "Microsoft Edge or Google Chrome is required (Edge ships with Windows 10/11)."), "Audio Master", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return 2;
    }

    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
    // Fits the default size to the primary work area; on a 1366×768 work area this gives min(1180,
    // 1326) = 1180 wide and min(820, 728) = 728 high.
    int w0 = Math.Min(1180, Math.Max(420, wa.Width - 40));
    int h0 = Math.Min(820, Math.Max(600, wa.Height - 40));
    // Separate user-data folders keep the two browsers from sharing one profile directory.
    string prof = Path.Combine(dataDir, browser.EndsWith("chrome.exe", StringComparison.OrdinalIgnoreCase) ? "profile-chrome" : "profile");
    string url = "http://127.0.0.1:" + port + "/";

    // restore last window position/size if saved and its title bar is still on a screen
    Rectangle place; bool placeMax;
    StringBuilder argb = new StringBuilder();
    // --app opens the URL in a frameless app window and --user-data-dir isolates the launcher's
    // profile from the user's normal one.
    argb.Append("--app=").Append(url);
    argb.Append(" --user-data-dir=\"").Append(prof).Append("\"");
    if (LoadWindowPlace(out place, out placeMax)) {
      argb.Append(" --window-position=").Append(place.X).Append(",").Append(place.Y);
      argb.Append(" --window-size=").Append(place.Width).Append(",").Append(place.Height);
      if (placeMax) argb.Append(" --start-maximized");
    } else {
      argb.Append(" --window-size=").Append(w0).Append(",").Append(h0);
    }
    // Skips first-run pages and sync, and keeps the browser from staying resident in the
    // background after the window closes.
    argb.Append(" --no-first-run --no-default-browser-check --disable-sync --disable-background-mode");
    argb.Append(" --autoplay-policy=no-user-gesture-required");
    // Stops the browser from slowing timers and rendering when the window is hidden or covered.
    argb.Append(" --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows");
    argb.Append(" --disable-features=Translate,TranslateUI,msEdgeStartupBoost,msEdgeSidebarV2");

    // UseShellExecute false starts the executable directly with the assembled argument string.
    ProcessStartInfo psi = new ProcessStartInfo(browser, argb.ToString());
    psi.UseShellExecute = false;
    Process chosen = null;
    int started = Environment.TickCount;
    try {
      chosen = Process.Start(psi);
    } catch (Exception e) {
      Log("start browser: " + e);
      MessageBox.Show(L("브라우저를 시작하지 못했어요.","Could not start the browser.") + "\r\n" + e.Message, "Audio Master", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 3;
    }
    Log("browser " + browser + " pid " + chosen.Id);

    // Set once, so later loop passes keep using the time at which the exit was first seen.
    int ran = -1; // how long the started process ran, taken when its exit is first seen
    while (!stop) {
      Thread.Sleep(1000);
      if (!chosen.HasExited) continue;
      if (ran < 0) ran = Environment.TickCount - started;
      // The started process is gone. If it ran 15 s or less it may have handed the window to an
      // already running browser; then rely on the heartbeat. After a longer run the window was closed.
      bool dead = (ran > 15000) ||
                  (beatSeen && Environment.TickCount - lastBeat > 180000);
      if (dead) break;
    }
    // stop must be set before listener.Stop so ServeLoop treats the resulting accept failure as
    // shutdown and breaks out.
    stop = true;
    try { listener.Stop(); } catch {}
    try { File.Delete(session); } catch {}
    StopNotifier();
    // Keeps the mutex object reachable until here, so the single-instance name stays owned for the
    // whole run.
    GC.KeepAlive(singleton);
    return 0;
  }

  // ---------- resources ----------

  static void LoadResources() {
    // Every manifest resource is copied into memory whole, keyed by its resource name.
    Assembly asm = Assembly.GetExecutingAssembly();
    foreach (string name in asm.GetManifestResourceNames()) {
      using (Stream s = asm.GetManifestResourceStream(name)) {
        using (MemoryStream ms = new MemoryStream()) {
          s.CopyTo(ms);
          files[name] = ms.ToArray();
        }
      }
    }
    // Both files are required; an exception here makes Main show an error and exit with code 1.
    if (!files.ContainsKey("index.html") || !files.ContainsKey("shim.js")) throw new Exception("embedded files missing");
    // Bakes tier, version and session token into the shim, so the page can send the token in
    // X-AM-Token.
    string shim = Encoding.UTF8.GetString(files["shim.js"]).Replace("__TIER__", tier).Replace("__VER__", AppVersion).Replace("__TOKEN__", token);
    string html = Encoding.UTF8.GetString(files["index.html"]);
    int h = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
    if (h < 0) throw new Exception("<head> not found");
    // Six is the length of "<head>", so the icon link and shim script are inserted right after the
    // opening tag and run before any other head content.
    h += 6;
    html = html.Substring(0, h) + "\r\n<link rel=\"icon\" href=\"/favicon.ico\">\r\n<script>" + shim + "</script>" + html.Substring(h);
    indexHtml = Encoding.UTF8.GetBytes(html);
  }

  /// <summary>
  /// Chrome locations come first (Program Files, Program Files (x86), local app data, App Paths)
  /// and then Edge, unless preferChrome is false; returns null when none exists.
  /// </summary>
  static string FindBrowser(bool preferChrome) {
    List<string> edge = new List<string>(), chrome = new List<string>();
    string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
    string pf = Environment.GetEnvironmentVariable("ProgramFiles");
    string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
    if (pf86 != null) edge.Add(Path.Combine(pf86, "Microsoft\\Edge\\Application\\msedge.exe"));
    if (pf != null) edge.Add(Path.Combine(pf, "Microsoft\\Edge\\Application\\msedge.exe"));
    edge.Add(AppPath("msedge.exe"));
    if (pf != null) chrome.Add(Path.Combine(pf, "Google\\Chrome\\Application\\chrome.exe"));
    if (pf86 != null) chrome.Add(Path.Combine(pf86, "Google\\Chrome\\Application\\chrome.exe"));
    if (local != null) chrome.Add(Path.Combine(local, "Google\\Chrome\\Application\\chrome.exe"));
    chrome.Add(AppPath("chrome.exe"));
    List<string> ordered = new List<string>();
    ordered.AddRange(preferChrome ? chrome : edge);
    ordered.AddRange(preferChrome ? edge : chrome);
    // AppPath may return null, so empty entries are skipped before File.Exists.
    foreach (string c in ordered) if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c;
    return null;
  }

  /// <summary>
  /// Reads the default value of the App Paths key, machine-wide first and then per-user, in the
  /// 64-bit registry view, and strips surrounding quotes; returns null when neither has it.
  /// </summary>
  static string AppPath(string exe) {
    foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
      try {
        using (RegistryKey k = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + exe)) {
          if (k == null) continue;
          object v = k.GetValue(null);
          if (v != null) return v.ToString().Trim('"');
        }
      } catch {}
    }
    return null;
  }

  // ---------- shortcuts ----------

  static void FirstRunShortcutPrompt(string dataDir) {
    // The marker is written before asking, so the question appears at most once even if the user
    // says No; it appears again only if the write fails.
    string mark = Path.Combine(dataDir, "shortcuts.done");
    if (File.Exists(mark)) return;
    try { File.WriteAllText(mark, "1"); } catch {}
    DialogResult r = MessageBox.Show(L("바탕화면과 시작 메뉴에 Audio Master 바로가기를 만들까요?","Create Audio Master shortcuts on the Desktop and Start menu?"), "Audio Master", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
    if (r == DialogResult.Yes) MakeShortcuts(false);
  }

  /// <summary>
  /// verbose is true only for --shortcut; the first-run path stays silent on success and on
  /// failure.
  /// </summary>
  static void MakeShortcuts(bool verbose) {
    try {
      string target = ExePath();
      string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Audio Master.lnk");
      // Late-bound COM through WScript.Shell: CreateShortcut returns a shortcut object whose
      // properties are set and then saved to each .lnk path.
      Type t = Type.GetTypeFromProgID("WScript.Shell");
      object shell = Activator.CreateInstance(t);
      foreach (string path in new string[] { Path.Combine(desktop, "Audio Master.lnk"), startMenu }) {
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        Type st = sc.GetType();
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
        // ",0" selects the first icon embedded in the executable.
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Audio Master" });
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
      }
      if (verbose) MessageBox.Show(L("바탕화면과 시작 메뉴에 바로가기를 만들었어요.", "Shortcuts created on the Desktop and Start menu."), "Audio Master");
    } catch (Exception e) {
      Log("shortcut: " + e);
      if (verbose) MessageBox.Show(L("바로가기를 만들지 못했어요.","Could not create the shortcuts.") + "\r\n" + e.Message, "Audio Master", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
  }

  // ---------- server ----------

  static bool StartServer(int first) {
    for (int i = 0; i < 10; i++) {
      try {
        listener = new TcpListener(IPAddress.Loopback, first + i);
        listener.Start(32);
        port = first + i;
        return true;
      } catch (SocketException) {}
    }
    return false;
  }

  /// <summary>
  /// Blocks in AcceptTcpClient; when Main stops the listener, the accept throws and the loop exits
  /// because stop is already set.
  /// </summary>
  static void ServeLoop() {
    while (!stop) {
      TcpClient c;
      try { c = listener.AcceptTcpClient(); } catch { if (stop) break; continue; }
      ThreadPool.QueueUserWorkItem(Handle, c);
    }
  }

  // reads request line + headers only (up to CRLFCRLF). Bytes already read past the
  // headers come back in extra; the rest of the body is streamed afterwards.
  static string ReadHead(NetworkStream ns, out byte[] extra) {
    // Reads into a fixed 16 KB buffer; returns null if the peer closes the connection or no blank
    // line appears within those 16 KB.
    extra = new byte[0];
    byte[] buf = new byte[16384];
    int len = 0;
    while (len < buf.Length) {
      int n = ns.Read(buf, len, buf.Length - len);
      if (n <= 0) return null;
      len += n;
      // Each read rescans from the start for CR LF CR LF. For example, with 100 bytes read and the
      // terminator ending at byte 59, the head is bytes 0–55 without the terminator and extra
      // holds bytes 60–99.
      for (int i = 3; i < len; i++)
        if (buf[i-3]==13 && buf[i-2]==10 && buf[i-1]==13 && buf[i]==10) {
          extra = new byte[len - i - 1];
          Array.Copy(buf, i + 1, extra, 0, extra.Length);
          return Encoding.UTF8.GetString(buf, 0, i - 3);
        }
    }
    return null;
  }

  static string Json(string s) {
    StringBuilder b = new StringBuilder("\""); string src = s ?? "";
    for (int i = 0; i < src.Length; i++) { char c = src[i];
      if (c == '"' || c == '\\') b.Append('\\').Append(c);
      else if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4"));
      else b.Append(c);
    }
    return b.Append('"').ToString();
  }

  // extract one &key=value from the query string
  static string QueryValue(string target, string key) {
    // Returns the first value whose key matches exactly, with '+' turned into a space before
    // percent-decoding; for example, "/__x?a=1&name=my+song%21" with "name" gives "my song!".
    // Returns null when there is no '?' or no such key.
    int qm = target.IndexOf('?');
    if (qm < 0) return null;
    string q = target.Substring(qm + 1);
    foreach (string kv in q.Split('&')) { int eq = kv.IndexOf('='); if (eq>0 && kv.Substring(0,eq)==key) return Uri.UnescapeDataString(kv.Substring(eq+1).Replace('+',' ')); }
    return null;
  }

  /// <summary>
  /// Falls back to the user's Music folder when the remembered folder file is missing or its
  /// directory no longer exists.
  /// </summary>
  static string LastDir(string file) {
    try { string d = File.ReadAllText(Path.Combine(dataDir, file), Encoding.UTF8).Trim(); if (Directory.Exists(d)) return d; } catch {}
    return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
  }

  // run a system dialog owned by the browser window, on its own STA thread
  static string RunDialog(FileDialog d) {
    string chosen = null;
    // The dialog runs on a new thread that the caller joins, so the HTTP request handling it waits
    // until the user closes the dialog.
    Thread t = new Thread(delegate() {
      // Owned by the app window when it is found. While the dialog opens, share
      // input with the foreground window's thread so the dialog can take focus.
      IntPtr uiWindow = FindWindow("Chrome_WidgetWin_1", WindowTitle);
      uint focusThread = 0;
      uint ourThread = GetCurrentThreadId();
      bool attachedFocus = false;
      if (!serverOnly) {
        IntPtr fg = GetForegroundWindow();
        focusThread = fg == IntPtr.Zero ? 0 : GetWindowThreadProcessId(fg, IntPtr.Zero);
        // Attaching to the foreground window's input queue lets the dialog come to the front; it
        // is detached again in finally.
        if (focusThread != 0 && focusThread != ourThread) attachedFocus = AttachThreadInput(ourThread, focusThread, true);
      }
      try {
        // Without a matching window the dialog opens unowned.
        DialogResult r = uiWindow != IntPtr.Zero ? d.ShowDialog(new Owner(uiWindow)) : d.ShowDialog();
        if (r == DialogResult.OK) chosen = d.FileName;
      } finally {
        if (attachedFocus) AttachThreadInput(ourThread, focusThread, false);
        d.Dispose();
      }
    });
    // Common file dialogs need an STA thread, and thread-pool threads are not STA.
    t.SetApartmentState(ApartmentState.STA);
    t.Start(); t.Join();
    return chosen;
  }

  static string PickSavePath(string suggested) {
    // Invalid file-name characters become '_', so a name like "a/b:c.wav" becomes "a_b_c.wav".
    string name = suggested ?? "audio";
    foreach (char inv in Path.GetInvalidFileNameChars()) name = name.Replace(inv, '_');
    // Keeps the last 150 characters so the extension survives the cut.
    if (name.Length > 150) name = name.Substring(name.Length - 150);
    string ext = Path.GetExtension(name).TrimStart('.');
    SaveFileDialog d = new SaveFileDialog();
    d.FileName = name; d.AddExtension = true; d.OverwritePrompt = true;
    d.Title = L("다른 이름으로 저장", "Save as");
    if (ext.Length > 0) d.DefaultExt = ext;
    // For "take.mp3" the filter is "MP3 (*.mp3)|*.mp3|All files (*.*)|*.*"; a name without an
    // extension offers only All files.
    d.Filter = (ext.Length > 0 ? ext.ToUpperInvariant() + " (*." + ext + ")|*." + ext + "|" : "") + L("모든 파일","All files") + " (*.*)|*.*";
    d.InitialDirectory = LastDir("lastdir.txt");
    string path = RunDialog(d);
    // Remembers the chosen folder only when the dialog was not cancelled.
    if (path != null) { try { File.WriteAllText(Path.Combine(dataDir, "lastdir.txt"), Path.GetDirectoryName(path), Encoding.UTF8); } catch {} }
    return path;
  }

  // ---------- open ----------

  static readonly string[] AudioExts = new string[] { ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".opus", ".wma", ".aif", ".aiff", ".mp4", ".webm" };

  // Returns the full path or null. Also the single place that remembers where
  // the user opened from last time.
  static string PickOpenPath(string title) {
    OpenFileDialog d = new OpenFileDialog();
    d.Title = string.IsNullOrEmpty(title) ? L("음원 열기", "Open audio") : title;
    d.CheckFileExists = true; d.Multiselect = false;
    // Builds one pattern such as "*.mp3;*.wav;…" from AudioExts for the first filter entry.
    d.Filter = L("오디오 파일","Audio files") + "|*" + string.Join(";*", AudioExts) + "|" + L("모든 파일","All files") + " (*.*)|*.*";
    d.InitialDirectory = LastDir("lastopen.txt");
    string path = RunDialog(d);
    if (path != null) { try { File.WriteAllText(Path.Combine(dataDir, "lastopen.txt"), Path.GetDirectoryName(path), Encoding.UTF8); } catch {} }
    return path;
  }

  // queue an already-validated path as an (id, path) pair
  static string QueueOpen(string path, bool forPage) {
    // Every queued path also moves to the top of the recent list.
    AddRecent(path);
    string id;
    lock (qLock) {
      // Ids run f1, f2, … for the life of the process, and the counter only changes under qLock.
      id = "f" + (++openSeq);
      openIds[id] = path;
      // forPage false is used when the page asked for the file itself and gets the id in the
      // reply, so it is not queued for /__pending.
      if (forPage) pending.Add(id);
    }
    Log("open " + path + (forPage ? " (queued)" : ""));
    return id;
  }

  static string RecentFile() { return Path.Combine(dataDir, "recent.txt"); }

  /// <summary>
  /// A missing or unreadable file yields an empty list; blank lines are dropped.
  /// </summary>
  static List<string> LoadRecent() {
    List<string> r = new List<string>();
    try { foreach (string p in File.ReadAllLines(RecentFile(), Encoding.UTF8)) { string t = p.Trim(); if (t.Length > 0) r.Add(t); } } catch {}
    return r;
  }
  static void SaveRecent(List<string> r) { try { File.WriteAllLines(RecentFile(), r.ToArray(), Encoding.UTF8); } catch {} }

  static void AddRecent(string path) {
    // The load-modify-save sequence holds qLock so concurrent requests cannot lose each other's
    // changes to recent.txt.
    lock (qLock) {
      List<string> r = LoadRecent();
      // Removes duplicates ignoring case, then puts the path first; at most MaxRecent entries are
      // kept.
      r.RemoveAll(delegate(string x) { return string.Equals(x, path, StringComparison.OrdinalIgnoreCase); });
      r.Insert(0, path);
      while (r.Count > MaxRecent) r.RemoveAt(r.Count - 1);
      SaveRecent(r);
    }
  }

  // "x,y,w,h,maximized" saved by the page; restored only if it still fits on a screen
  static bool LoadWindowPlace(out Rectangle rc, out bool max) {
    // Needs five comma-separated fields; a parse failure falls to the catch and returns false.
    rc = Rectangle.Empty; max = false;
    try {
      string[] p = File.ReadAllText(Path.Combine(dataDir, "window.txt"), Encoding.ASCII).Trim().Split(',');
      if (p.Length < 5) return false;
      rc = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
      max = p[4] == "1";
      // Same minimum size that /__winpos enforces before saving.
      if (rc.Width < 420 || rc.Height < 400) return false;
      foreach (Screen sc in Screen.AllScreens) {
        // The test uses only a 40-pixel strip at the top of the window, which must show at least
        // 120×20 pixels inside some screen's work area.
        Rectangle titleBar = new Rectangle(rc.X, rc.Y, rc.Width, 40);
        Rectangle vis = Rectangle.Intersect(sc.WorkingArea, titleBar);
        if (vis.Width >= 120 && vis.Height >= 20) return true;
      }
    } catch {}
    return false;
  }

  /// <summary>
  /// Per-extension verb key under HKCU, so registering needs no elevation.
  /// </summary>
  static string ShellKey(string ext) {
    return "Software\\Classes\\SystemFileAssociations\\" + ext + "\\shell\\AudioMaster";
  }

  static string ExePath() { return Assembly.GetExecutingAssembly().Location; }

  static bool ShellRegistered() {
    // Only the .mp3 key is checked, so it stands for the registration of every extension.
    try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ShellKey(".mp3"))) return k != null; }
    catch { return false; }
  }

  // HKCU-only: no elevation. Application registration keeps .../shell/open/command
  // so both Windows' "Open with" list and SystemFileAssociations land on the same handler.
  static string RegisterShell(bool on, string label) {
    try {
      // The command passes the clicked file as one quoted argument, which Main reads as a path.
      string exe = ExePath(), cmd = "\"" + exe + "\" \"%1\"";
      string app = "Software\\Classes\\Applications\\" + Path.GetFileName(exe);
      if (string.IsNullOrEmpty(label)) label = L("Audio Master로 열기", "Open with Audio Master");
      // Labels from the page are cut to 60 characters.
      if (label.Length > 60) label = label.Substring(0, 60);
      foreach (string ext in AudioExts) {
        string verb = ShellKey(ext);
        if (on) {
          // The verb's default value is the menu text, and Icon points at the first icon in the
          // executable.
          using (RegistryKey k = Registry.CurrentUser.CreateSubKey(verb)) { k.SetValue("", label); k.SetValue("Icon", "\"" + exe + "\",0"); }
          using (RegistryKey k = Registry.CurrentUser.CreateSubKey(verb + "\\command")) k.SetValue("", cmd);
        } else Registry.CurrentUser.DeleteSubKeyTree(verb, false);
      }
      if (on) {
        // The Applications entry lists the same extensions under SupportedTypes with empty values.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(app)) k.SetValue("FriendlyAppName", "Audio Master");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(app + "\\shell\\open\\command")) k.SetValue("", cmd);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(app + "\\SupportedTypes")) foreach (string ext in AudioExts) k.SetValue(ext, "");
      } else Registry.CurrentUser.DeleteSubKeyTree(app, false);
      // tell Explorer its cached verbs for these classes are stale
      SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero);
      Log("explorer menu " + (on ? "on" : "off"));
      return null;
    } catch (Exception e) { Log("explorer menu: " + e.Message); return e.Message; }
  }

  // keep the registered command pointing at this exe after a move; keep the saved label
  static void RefreshShellPath() {
    try {
      // Does nothing unless the menu is registered; re-registers only when the stored .mp3 command
      // does not contain the current executable path, passing along the saved label.
      if (!ShellRegistered()) return;
      string label = null, cmd = null;
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ShellKey(".mp3"))) if (k != null) label = k.GetValue("") as string;
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ShellKey(".mp3") + "\\command")) if (k != null) cmd = k.GetValue("") as string;
      if (cmd == null || cmd.IndexOf(ExePath(), StringComparison.OrdinalIgnoreCase) < 0) RegisterShell(true, label);
    } catch {}
  }

  // A second launch with files: forward them to the running instance.
  static void ForwardToRunning(List<string> paths) {
    try {
      // Uses the port and token that the running instance wrote; one try block covers the loop, so
      // the first failed request skips the remaining paths.
      string[] s = File.ReadAllText(Path.Combine(dataDir, "session.txt"), Encoding.ASCII).Split('\n');
      if (s.Length < 2) return;
      foreach (string p in paths) {
        // Each path is URL-escaped and posted with an empty body; the receiving /__queue handler
        // resolves and checks it again.
        HttpWebRequest h = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + s[0].Trim() + "/__queue?path=" + Uri.EscapeDataString(p));
        h.Method = "POST"; h.Proxy = null; h.Timeout = 3000; h.ContentLength = 0;
        h.Headers["X-AM-Token"] = s[1].Trim();
        using (WebResponse r = h.GetResponse()) { }
      }
    } catch (Exception e) { Log("forward: " + e.Message); }
  }

  // ----- tray notification: balloon after a save; clicking it shows the file in its folder -----
  static Control notifyCtl;
  /// <summary>
  /// The tray objects live on the notifier thread and are touched only through notifyCtl's Invoke
  /// or BeginInvoke.
  /// </summary>
  static NotifyIcon tray;
  static System.Windows.Forms.Timer trayTimer;
  static string notifyPath;
  static readonly object notifyLock = new object();

  /// <summary>
  /// The first call creates the notifier thread under notifyLock; later calls reuse it and only
  /// marshal the update onto it.
  /// </summary>
  static void Notify(string title, string text, string path) {
    lock (notifyLock) {
      if (notifyCtl == null) {
        ManualResetEvent ready = new ManualResetEvent(false);
        Thread t = new Thread(delegate() {
          // Reading Handle forces the window handle to be created on this thread, which
          // BeginInvoke needs.
          notifyCtl = new Control(); IntPtr pin = notifyCtl.Handle;
          tray = new NotifyIcon();
          try {
            MemoryStream ms = new MemoryStream(files["icon.ico"]);
            tray.Icon = new Icon(ms);
          } catch { tray.Icon = SystemIcons.Application; }
          tray.Text = "Audio Master";
          tray.BalloonTipClicked += delegate(object s, EventArgs e) { Reveal(notifyPath); };
          tray.Click += delegate(object s, EventArgs e) { Reveal(notifyPath); };
          trayTimer = new System.Windows.Forms.Timer();
          // Hides the tray icon 30 s after the most recent notification.
          trayTimer.Interval = 30000;
          trayTimer.Tick += delegate(object s, EventArgs e) { trayTimer.Stop(); tray.Visible = false; };
          ready.Set();
          Application.Run();
        });
        t.IsBackground = true;
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Waits up to 5 s for the thread to set up; if notifyCtl is still null afterwards, the
        // notification is dropped.
        ready.WaitOne(5000);
      }
    }
    if (notifyCtl == null) return;
    try {
      // Runs on the notifier thread, so notifyPath, which the click handlers read, only changes
      // there.
      notifyCtl.BeginInvoke((MethodInvoker)delegate() {
        notifyPath = path;
        tray.Visible = true;
        tray.ShowBalloonTip(8000, title, text, ToolTipIcon.Info);
        // Restarting the timer lets each new save extend the icon's 30 s lifetime.
        trayTimer.Stop(); trayTimer.Start();
      });
    } catch (Exception e) { Log("notify: " + e.Message); }
  }
  /// <summary>
  /// Runs synchronously on the notifier thread so the icon is removed before its message loop ends.
  /// </summary>
  static void StopNotifier() {
    if (notifyCtl == null) return;
    try {
      notifyCtl.Invoke((MethodInvoker)delegate() {
        tray.Visible = false; tray.Dispose();
        Application.ExitThread();
      });
    } catch {}
  }

  // open the folder with the file selected; falls back to opening the folder
  static void Reveal(string path) {
    // Selects the file in Explorer if it still exists; otherwise opens its folder if that exists;
    // otherwise does nothing.
    if (string.IsNullOrEmpty(path)) return;
    try {
      if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
      else if (Directory.Exists(Path.GetDirectoryName(path))) Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(path) + "\"");
    } catch (Exception e) { Log("reveal: " + e.Message); }
  }

  /// <summary>
  /// Unknown extensions get application/octet-stream; the mapping matches the AudioExts list.
  /// </summary>
  static string FileMime(string path) {
    string e = Path.GetExtension(path).ToLowerInvariant();
    if (e == ".mp3") return "audio/mpeg"; if (e == ".wav") return "audio/wav"; if (e == ".flac") return "audio/flac";
    if (e == ".m4a" || e == ".aac") return "audio/mp4"; if (e == ".ogg" || e == ".opus") return "audio/ogg";
    if (e == ".mp4") return "video/mp4"; if (e == ".webm") return "audio/webm";
    if (e == ".aif" || e == ".aiff") return "audio/aiff";
    return "application/octet-stream";
  }

  /// <summary>
  /// Shape shared by /__openpick, /__openrecent and /__pending: ok, id, file name and MIME type.
  /// </summary>
  static string OpenJson(string id, string path) {
    return "{\"ok\":true,\"id\":" + Json(id) + ",\"name\":" + Json(Path.GetFileName(path)) + ",\"type\":" + Json(FileMime(path)) + "}";
  }

  // control endpoints (token-gated); saves go through HandleSave
  static void HandleApi(NetworkStream ns, string method, string path, string target) {
    // The caller has already checked the token and limited the method to GET or POST; a POST-only
    // route reached with GET falls through to the final 404.
    bool post = method == "POST";
    // ---- open / file ----
    if (path == "/__openpick") {
      // Blocks this request until the open dialog closes; cancelling returns {"cancelled":true}.
      if (post) {
        string p = PickOpenPath(QueryValue(target, "title"));
        if (p == null) { SendJson(ns, "{\"cancelled\":true}"); return; }
        SendJson(ns, OpenJson(QueueOpen(p, false), p));
        return;
      }
    }
    if (path == "/__pending") {
      StringBuilder sb = new StringBuilder("[");
      // Returns and clears the queue in one locked step, so each queued id is handed out once.
      lock (qLock) { foreach (string id in pending) { if (sb.Length > 1) sb.Append(','); sb.Append(OpenJson(id, openIds[id])); } pending.Clear(); }
      SendJson(ns, sb.Append(']').ToString());
      return;
    }
    if (path == "/__file") {
      string id = QueryValue(target, "id"), p = null;
      // Only ids issued by QueueOpen resolve; the page never sends a path to stream.
      lock (qLock) { if (id != null) openIds.TryGetValue(id, out p); }
      if (p == null || !File.Exists(p)) { Send(ns, 404, "text/plain", Encoding.ASCII.GetBytes("not found")); return; }
      SendStream(ns, p, FileMime(p));
      return;
    }
    // ---- recent files ----
    if (path == "/__recent") {
      // Each entry carries its index i, which /__openrecent and /__recentremove read against the
      // file as it is at that later request.
      List<string> r; lock (qLock) { r = LoadRecent(); }
      StringBuilder sb = new StringBuilder("[");
      for (int i = 0; i < r.Count; i++) {
        bool ex = false; long sz = 0; string nm = r[i], dir = "";
        try { FileInfo fi = new FileInfo(r[i]); nm = fi.Name; dir = fi.DirectoryName; ex = fi.Exists; if (ex) sz = fi.Length; } catch {}
        if (sb.Length > 1) sb.Append(',');
        sb.Append("{\"i\":").Append(i).Append(",\"name\":").Append(Json(nm)).Append(",\"dir\":").Append(Json(dir)).Append(",\"exists\":").Append(ex ? "true" : "false").Append(",\"size\":").Append(sz).Append('}');
      }
      SendJson(ns, sb.Append(']').ToString());
      return;
    }
    if (path == "/__openrecent") {
      if (post) {
        string p = null; int idx;
        // Fails with "missing" when the index is out of range or the file has since been deleted.
        lock (qLock) { List<string> r = LoadRecent(); if (int.TryParse(QueryValue(target, "i"), out idx) && idx >= 0 && idx < r.Count) p = r[idx]; }
        if (p == null || !File.Exists(p)) { SendJson(ns, "{\"error\":\"missing\"}"); return; }
        SendJson(ns, OpenJson(QueueOpen(p, false), p));
        return;
      }
    }
    if (path == "/__recentremove") {
      if (post) {
        int idx;
        // all=1 clears the list; otherwise one entry is removed by index, and a bad index just
        // saves the list unchanged.
        lock (qLock) { List<string> r = LoadRecent(); if (QueryValue(target, "all") == "1") r.Clear(); else if (int.TryParse(QueryValue(target, "i"), out idx) && idx >= 0 && idx < r.Count) r.RemoveAt(idx); SaveRecent(r); }
        SendJson(ns, "{\"ok\":true}");
        return;
      }
    }
    // ---- show in folder ----
    if (path == "/__reveal") {
      if (post) {
        string id = QueryValue(target, "s"), p = null;
        // s is the save id returned by /__savewrite; only paths recorded there can be revealed.
        lock (saved) { if (id != null) saved.TryGetValue(id, out p); }
        if (p == null) { SendJson(ns, "{\"error\":\"unknown\"}"); return; }
        Reveal(p);
        SendJson(ns, "{\"ok\":true}");
        return;
      }
    }
    // ---- window geometry from the page ----
    if (path == "/__winpos") {
      if (post) {
        int x, y, w, h;
        if (int.TryParse(QueryValue(target,"x"), out x) && int.TryParse(QueryValue(target,"y"), out y) &&
            int.TryParse(QueryValue(target,"w"), out w) && int.TryParse(QueryValue(target,"h"), out h) &&
            w >= 420 && h >= 400) {
          // Written only when all four numbers parse and the size is at least 420×400, yet the
          // reply is ok either way.
          try { File.WriteAllText(Path.Combine(dataDir,"window.txt"), x+","+y+","+w+","+h+","+(QueryValue(target,"max")=="1"?"1":"0"), Encoding.ASCII); } catch {}
        }
        SendJson(ns, "{\"ok\":true}");
        return;
      }
    }
    if (path == "/__shell") {
      if (post) {
        // POST switches the menu on or off; every method then reports the current state.
        string err = RegisterShell(QueryValue(target, "on") == "1", QueryValue(target, "label"));
        if (err != null) { SendJson(ns, "{\"error\":" + Json(err) + "}"); return; }
      }
      SendJson(ns, "{\"ok\":true,\"on\":" + (ShellRegistered() ? "true" : "false") + "}");
      return;
    }
    if (path == "/__queue") { // launcher-internal: called by a second instance
      if (post) {
        string p = QueryValue(target, "path");
        // Resolves the path and requires that the file exists before queueing it for the page.
        try { if (p != null) p = Path.GetFullPath(p); } catch { p = null; }
        if (p == null || !File.Exists(p)) { SendJson(ns, "{\"error\":\"missing\"}"); return; }
        QueueOpen(p, true);
        SendJson(ns, "{\"ok\":true}");
        return;
      }
    }
    // Reached by unknown routes and by GET on routes that only act on POST.
    Send(ns, 404, "text/plain", Encoding.ASCII.GetBytes("not found"));
  }

  // serve a file with Content-Length taken from the handle opened here
  // (no wildcard CORS: other local origins are refused).
  static void SendStream(NetworkStream ns, string path, string mime) {
    // Sharing ReadWrite and Delete lets other programs keep using the file while it streams; the
    // body is copied in 1 MB chunks.
    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20)) {
      string head = "HTTP/1.1 200 OK\r\nContent-Type: " + mime + "\r\nContent-Length: " + fs.Length + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
      byte[] hb = Encoding.ASCII.GetBytes(head);
      ns.Write(hb, 0, hb.Length);
      fs.CopyTo(ns, 1 << 20);
      ns.Flush();
    }
  }

  // ---------- upload (exact-size, streamed) ----------

  static void HandleSave(NetworkStream ns, string path, string target, byte[] extra, long length) {
    // Asks for the target with the native dialog and returns only an id and the file name to the
    // page.
    if (path == "/__savepick") {
      string p = PickSavePath(QueryValue(target, "name"));
      if (p == null) { SendJson(ns, "{\"cancelled\":true}"); return; }
      string id;
      // Ids are increasing numbers as strings, separate from the f-prefixed open ids.
      lock (picks) { id = (++pickSeq).ToString(); picks[id] = p; } // single-use id for /__savewrite
      Log("save pick " + p);
      SendJson(ns, "{\"ok\":true,\"id\":" + Json(id) + ",\"name\":" + Json(Path.GetFileName(p)) + "}");
      return;
    }
    // /__savewrite: single-use pick id (target name never sent by the untrusted page)
    string sid = QueryValue(target, "id"), dest = null;
    // Taking and removing the id in one locked step means a second upload with the same id gets
    // "unknown save".
    lock (picks) { if (sid != null && picks.TryGetValue(sid, out dest)) picks.Remove(sid); }
    if (dest == null) { SendJson(ns, "{\"error\":\"unknown save\"}"); return; }
    // Data goes to a .part file first, so the destination is replaced only after the whole body
    // has arrived.
    string tmp = dest + ".part";
    try {
      long got = 0;
      using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) {
        // Bytes read along with the headers count toward the body; for example, with length 10 000
        // 000 and 3000 extra bytes, 3000 are written and the rest is read in chunks of at most 1
        // MB until exactly 10 000 000.
        int take0 = (int)Math.Min(extra.Length, length);
        fs.Write(extra, 0, take0);
        got = take0;
        byte[] buf = new byte[1 << 20];
        while (got < length) {
          int n = ns.Read(buf, 0, (int)Math.Min(buf.Length, length - got));
          // An early close before length bytes leaves the catch to delete the partial file and
          // report an error.
          if (n <= 0) throw new IOException("upload cut short");
          fs.Write(buf, 0, n);
          got += n;
        }
      }
      // FileDialog already asked about overwriting; replace then rename atomically-ish.
      if (File.Exists(dest)) File.Delete(dest);
      File.Move(tmp, dest);
      Log("saved " + dest + " (" + got + " bytes)");
      // Records the path under the same id so /__reveal can find it later.
      lock (saved) { saved[sid] = dest; }
      SendJson(ns, "{\"ok\":true,\"sid\":" + Json(sid) + "}");
      // uploads with a notify title show a tray notification
      string nm = QueryValue(target, "notify");
      // The reply is sent before the notification, so a slow tray setup does not delay the upload
      // response.
      if (!string.IsNullOrEmpty(nm)) Notify(nm.Length > 60 ? nm.Substring(0, 60) : nm, Path.GetFileName(dest) + "\r\n" + Path.GetDirectoryName(dest), dest);
    } catch (Exception e) {
      // The cleanup is wrapped in its own try, so a failed delete still lets the error reply go
      // out.
      try { if (File.Exists(tmp)) File.Delete(tmp); } catch {}
      Log("save failed: " + e.Message);
      SendJson(ns, "{\"error\":" + Json(e.Message) + "}");
    }
  }

  /// <summary>
  /// Every JSON reply, including errors, goes out with status 200.
  /// </summary>
  static void SendJson(NetworkStream ns, string json) { Send(ns, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json)); }

  // ---------- web ----------

  static void Handle(object o) {
    // The using block closes the connection after any outcome; every exception is swallowed here.
    using (TcpClient client = (TcpClient)o) {
      try {
        // Short receive timeout for headers; saves raise it to 60 s and /__file raises the send
        // timeout to 120 s.
        client.ReceiveTimeout = 5000;
        client.SendTimeout = 20000;
        NetworkStream ns = client.GetStream();
        byte[] extra;
        string head = ReadHead(ns, out extra);
        if (head == null) return;
        string[] lines = head.Split(new string[]{"\r\n"}, StringSplitOptions.None);
        string[] req = lines[0].Split(' ');
        if (req.Length < 2) return;
        string method = req[0], target = req[1];
        string host = null, ctoken = null; long clen = 0;
        for (int i = 1; i < lines.Length; i++) {
          if (lines[i].StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) host = lines[i].Substring(5).Trim();
          else if (lines[i].StartsWith("X-AM-Token:", StringComparison.OrdinalIgnoreCase)) ctoken = lines[i].Substring(11).Trim();
          else if (lines[i].StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) long.TryParse(lines[i].Substring(15).Trim(), out clen);
        }
        // Only exact Host values with the bound port pass, so requests addressed to any other host
        // name are refused with 403.
        if (host != "127.0.0.1:" + port && host != "localhost:" + port) {
          Send(ns, 403, "text/plain", Encoding.ASCII.GetBytes("forbidden"), null, method == "HEAD");
          return;
        }
        string p = target; int q = p.IndexOf('?'); if (q >= 0) p = p.Substring(0, q);
        // writes to disk need POST + the token; native dialogs too
        if (method == "POST" && (p == "/__savepick" || p == "/__savewrite")) {
          if (ctoken != token) { Send(ns, 403, "text/plain", Encoding.ASCII.GetBytes("forbidden")); return; }
          // Caps uploads at 4 GiB, that is 2^32 bytes.
          if (clen < 0 || clen > 4294967296L) { Send(ns, 405, "text/plain", Encoding.ASCII.GetBytes("too large")); return; }
          client.ReceiveTimeout = 60000;
          HandleSave(ns, p, target, extra, clen);
          return;
        }
        // /__alive is left out so the heartbeat works without the token.
        if (p.StartsWith("/__") && p != "/__alive") {
          if (ctoken != token) { Send(ns, 403, "text/plain", Encoding.ASCII.GetBytes("forbidden")); return; }
          if (method != "GET" && method != "POST") { Send(ns, 405, "text/plain", Encoding.ASCII.GetBytes("method not allowed")); return; }
          if (p == "/__file") client.SendTimeout = 120000; // large source files
          HandleApi(ns, method, p, target);
          return;
        }
        if (method != "GET" && method != "HEAD") { Send(ns, 405, "text/plain", Encoding.ASCII.GetBytes("method not allowed")); return; }
        bool headOnly = method == "HEAD";
        // Only the page itself carries the Content-Security-Policy header.
        if (p == "/" || p == "/index.html") { Send(ns, 200, "text/html; charset=utf-8", indexHtml, Csp, headOnly); return; }
        // Each beat refreshes the timestamp Main uses to decide whether the window is still open.
        if (p == "/__alive") { lastBeat = Environment.TickCount; beatSeen = true; Send(ns, 204, "text/plain", new byte[0], null, headOnly); return; }
        if (p == "/favicon.ico") { SendFile(ns, "icon.ico", "image/x-icon", headOnly); return; }
        string name = p.TrimStart('/');
        string mime = null;
        // Only these named resources can be fetched, each with a fixed MIME type; any other name
        // gets 404 even if it is embedded.
        if (name == "engine-worker.js" || name == "lame.all.js" || name == "mp3-export.js") mime = "application/javascript; charset=utf-8";
        else if (name == "LAME-NOTICE.txt" || name == "LGPL-3.0.txt" || name=="GPL-3.0.txt") mime = "text/plain; charset=utf-8";
        if (mime == null || !files.ContainsKey(name)) { Send(ns, 404, "text/plain", Encoding.ASCII.GetBytes("not found"), null, headOnly); return; }
        SendFile(ns, name, mime, headOnly);
      } catch {
      }
    }
  }

  /// <summary>
  /// Serves an embedded resource from memory, or 404 if the name is absent.
  /// </summary>
  static void SendFile(NetworkStream ns, string name, string mime, bool headOnly) {
    byte[] body;
    if (!files.TryGetValue(name, out body)) { Send(ns, 404, "text/plain", Encoding.ASCII.GetBytes("not found"), null, headOnly); return; }
    Send(ns, 200, mime, body, null, headOnly);
  }

  /// <summary>
  /// Overloads that default to no CSP and a full body.
  /// </summary>
  static void Send(NetworkStream ns, int code, string mime, byte[] body) { Send(ns, code, mime, body, null); }
  static void Send(NetworkStream ns, int code, string mime, byte[] body, string csp) { Send(ns, code, mime, body, csp, false); }

  static void Send(NetworkStream ns, int code, string mime, byte[] body, string csp, bool headOnly) {
    // Maps the status codes this file sends to their reason phrases.
    string st = code == 200 ? "OK" : code == 404 ? "Not Found" : code == 405 ? "Method Not Allowed" : code == 204 ? "No Content" : code == 403 ? "Forbidden" : "Method Not Allowed";
    StringBuilder h = new StringBuilder();
    h.Append("HTTP/1.1 ").Append(code).Append(' ').Append(st).Append("\r\n");
    h.Append("Content-Type: ").Append(mime).Append("\r\n");
    // Content-Length is always the full body size, including for HEAD, where the body itself is
    // left out.
    h.Append("Content-Length: ").Append(body.Length).Append("\r\n");
    // no Access-Control-Allow-Origin: only the page (same origin) reads these
    h.Append("Cache-Control: no-cache\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n");
    if (csp != null) h.Append("Content-Security-Policy: ").Append(csp).Append("\r\n");
    h.Append("\r\n");
    byte[] hb = Encoding.ASCII.GetBytes(h.ToString());
    ns.Write(hb, 0, hb.Length);
    // HEAD requests and empty bodies such as the 204 heartbeat send headers only.
    if (!headOnly && body.Length > 0) ns.Write(body, 0, body.Length);
    ns.Flush();
  }
}
