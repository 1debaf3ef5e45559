using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The built launcher started through stubs/start, as a user starts it here, with a folder of its
// own for the data folder and HOME (where Mono keeps the registry), and a free port.
sealed class Launcher : IDisposable {
  public static readonly string Root = FindRoot();
  // in lower case, since xdotool types into the file dialogs without the shift key
  public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"))).FullName;
  public string Data => Path.Combine(Dir, "data");
  public readonly int Port = FreePort();
  public Process Proc;
  readonly StringBuilder output = new StringBuilder();
  readonly HashSet<int> browsers = new HashSet<int>();

  static string FindRoot() {
    string d = AppContext.BaseDirectory;
    while (!File.Exists(Path.Combine(d, "stubs", "start"))) d = Path.GetDirectoryName(d);
    return d;
  }

  static int FreePort() {
    var l = new TcpListener(IPAddress.Loopback, 0);
    l.Start();
    int p = ((IPEndPoint)l.LocalEndpoint).Port;
    l.Stop();
    return p;
  }

  public string Output { get { lock (output) return output.ToString(); } }

  // Starts with --data-dir and --port of its own; a --no-browser run returns once it listens.
  public Launcher Start(params string[] args) {
    var psi = new ProcessStartInfo(Path.Combine(Root, "stubs", "start")) {
      RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
    psi.ArgumentList.Add("--data-dir=" + Data);
    psi.ArgumentList.Add("--port=" + Port);
    foreach (string a in args) psi.ArgumentList.Add(a);
    psi.Environment["HOME"] = Dir;
    Proc = Process.Start(psi);
    Proc.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
    Proc.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
    Proc.BeginOutputReadLine();
    Proc.BeginErrorReadLine();
    if (args.Contains("--no-browser")) WaitFor(() => Output.Contains("listening http://127.0.0.1:"));
    return this;
  }

  // The first-run question is asked once; a test that is not about it has it answered already.
  public Launcher Answered() {
    Directory.CreateDirectory(Data);
    File.WriteAllText(Path.Combine(Data, "shortcuts.done"), "1");
    return this;
  }

  // A start with the app window, as users start it, returning once the browser is started. It is
  // also how the dialog tests start: Mono's first file dialog in a server-only run, where no window
  // came before it, at times finds no X display.
  public Launcher StartWindow(params string[] args) {
    Answered().Start(args).BrowserPid();
    return this;
  }

  public string ReadData(string name) { return File.ReadAllText(Path.Combine(Data, name)); }

  // The pid that the launcher logged for the browser it started.
  public int BrowserPid() {
    Match m = null;
    WaitFor(() => (m = Regex.Match(File.Exists(Path.Combine(Data, "launcher.log")) ? ReadData("launcher.log") : "", @"browser (.*) pid (\d+)")).Success);
    int pid = int.Parse(m.Groups[2].Value);
    browsers.Add(pid);
    return pid;
  }

  // The Chrome stand-in of stubs/, started as another browser; what chromium logs is dropped.
  public static Process Chrome(params string[] args) {
    var psi = new ProcessStartInfo(Path.Combine(Root, "stubs", "Google", "Chrome", "Application", "chrome.exe")) {
      RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (string a in args) psi.ArgumentList.Add(a);
    var p = Process.Start(psi);
    p.BeginErrorReadLine();
    return p;
  }

  public string BrowserCommandLine(int pid) {
    return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ');
  }

  public void KeepBrowser(Process p) { browsers.Add(p.Id); }

  // The token as the page gets it: baked into the shim of the served page.
  public string Token() { return Regex.Match(Get("/", null).Text, "var token = \"(\\w+)\"").Groups[1].Value; }

  public Reply Get(string target, string token) { return Call("GET", target, token); }

  public Reply Post(string target, string token, byte[] body = null) { return Call("POST", target, token, body); }

  // One request over a fresh connection; a body goes in two parts, as a large upload does.
  public Reply Call(string method, string target, string token, byte[] body = null, string host = null) {
    using var c = new TcpClient("127.0.0.1", Port);
    c.ReceiveTimeout = 60000;
    var s = c.GetStream();
    string head = method + " " + target + " HTTP/1.1\r\nHost: " + (host ?? "127.0.0.1:" + Port) + "\r\n" +
      (token == null ? "" : "X-AM-Token: " + token + "\r\n") + "Content-Length: " + (body?.Length ?? 0) + "\r\n\r\n";
    s.Write(Encoding.ASCII.GetBytes(head));
    // A refusal is answered before the body is read, and the connection closed under it.
    if (body != null) try {
      s.Write(body, 0, body.Length / 2);
      s.Flush();
      Thread.Sleep(300);
      s.Write(body, body.Length / 2, body.Length - body.Length / 2);
    } catch (IOException) {}
    var ms = new MemoryStream();
    s.CopyTo(ms);
    return new Reply(ms.ToArray());
  }

  public static void WaitFor(Func<bool> done, int seconds = 30) {
    var sw = Stopwatch.StartNew();
    while (!done()) {
      if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("waited " + seconds + " s");
      Thread.Sleep(200);
    }
  }

  static string Xdotool(params string[] args) {
    var psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (string a in args) psi.ArgumentList.Add(a);
    using var p = Process.Start(psi);
    string o = p.StandardOutput.ReadToEnd();
    p.WaitForExit();
    return o.Trim();
  }

  // Finds the box or dialog by its exact title, types into it if asked, and presses Return.
  public static void Answer(string title, string typed = null) {
    string w = "";
    WaitFor(() => (w = Xdotool("search", "--name", "^" + title + "$").Split('\n')[0]).Length > 0);
    Thread.Sleep(500);
    if (typed != null) Xdotool("type", "--window", w, typed);
    Xdotool("key", "--window", w, "Return");
  }

  public void Dispose() {
    foreach (int pid in browsers) try { Process.GetProcessById(pid).Kill(true); } catch {}
    try { Proc?.Kill(); Proc?.WaitForExit(); } catch {}
    try { Directory.Delete(Dir, true); } catch {}
  }
}

sealed class Reply {
  public readonly int Code;
  public readonly string Head;
  public readonly byte[] Body;

  public Reply(byte[] raw) {
    int end = raw.AsSpan().IndexOf("\r\n\r\n"u8);
    Head = Encoding.ASCII.GetString(raw, 0, end);
    Code = int.Parse(Head.Split(' ')[1]);
    Body = raw[(end + 4)..];
  }

  public string Text => Encoding.UTF8.GetString(Body);
  public System.Text.Json.Nodes.JsonNode Json => System.Text.Json.Nodes.JsonNode.Parse(Text);
}
