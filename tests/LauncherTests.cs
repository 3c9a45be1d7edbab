/*
 * Exercises a launcher executable in two ways. JobTests runs the built Launcher.exe under Mono as
 * a child process, then checks what it leaves behind: runtime.json, a data folder, a log written
 * by a stub Chrome, and which core processes are running, found by scanning /proc. RuleTests calls
 * the launcher's private static methods by reflection to pin down version comparison,
 * remote-address checks, the order in which config sources win, health checks and port reuse.
 * JobTests needs Linux /proc and a mono binary on the PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The rule tests change this process's environment, which the started launchers would inherit.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the built Launcher.exe under Mono from its own temporary folder, with HOME set
// to another so that the launcher's data folder is the test's own.
public class JobTests : IDisposable {
  /// <summary>
  /// xUnit creates a new instance for each Fact, so every test gets its own folder, and Dispose
  /// deletes it.
  /// </summary>
  readonly string root = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
  readonly string app, home;
  readonly List<Process> started = new List<Process>();

  public JobTests() {
    app = Path.Combine(root, "app"); home = Path.Combine(root, "home");
    Directory.CreateDirectory(app); Directory.CreateDirectory(home);
    // Only the exe and the two WebView2 assemblies are copied here. Until LayStubs runs, the
    // runtime and desktop files are absent, which is what the selftest's first exit code depends
    // on.
    foreach (string f in new[] { "Launcher.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll" })
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(app, f));
  }

  public void Dispose() {
    // Cleanup runs in this order: launchers, then core children (which can outlive the launcher),
    // then the folder. Each failure is swallowed so that one leftover does not block the rest.
    foreach (Process p in started) try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
    foreach (int pid in CorePids()) try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
    try { Directory.Delete(root, true); } catch (Exception) { }
  }

  // Copies stubs/runtime and stubs/desktop beside the exe.
  void LayStubs() {
    string d = AppDomain.CurrentDomain.BaseDirectory;
    while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
    string stubs = Path.Combine(d, "stubs");
    foreach (string f in Directory.GetFiles(stubs, "*", SearchOption.AllDirectories)) {
      // Keeps the relative path, so stubs/desktop/launcher.js lands at app/desktop/launcher.js,
      // the path that CorePids searches for.
      string to = app + f.Substring(stubs.Length);
      Directory.CreateDirectory(Path.GetDirectoryName(to));
      File.Copy(f, to);
    }
  }

  Process Start(string args, string remote = null) {
    // The exe path is quoted because the temp path may contain spaces.
    var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "Launcher.exe") + "\" " + args) { UseShellExecute = false };
    psi.EnvironmentVariables["HOME"] = home;
    // Removing the inherited values keeps the host's settings from steering the launcher.
    // ProgramFiles points at root/pf, where the local-start test places its chrome.exe.
    psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
    psi.EnvironmentVariables.Remove("HEXAGON_REMOTE_URL");
    psi.EnvironmentVariables["ProgramFiles"] = Path.Combine(root, "pf");
    if (remote != null) psi.EnvironmentVariables["HEXAGON_REMOTE_URL"] = remote;
    Process p = Process.Start(psi);
    started.Add(p);
    return p;
  }

  string WaitForRuntimeJson() {
    // Checks up to 120 times with 250 ms between attempts, roughly 30 seconds in total. The sleep
    // runs only after a failed check.
    for (int i = 0; i < 120; i++, Thread.Sleep(250)) {
      string[] found = Directory.GetFiles(home, "runtime.json", SearchOption.AllDirectories);
      if (found.Length > 0) return found[0];
    }
    throw new TimeoutException("no runtime.json under " + home);
  }

  static string Field(string json, string name) {
    // Reads a value from flat JSON: an optional quote, then everything up to the next quote, comma
    // or brace. For example, {"port":5123,...} gives "5123" for port.
    return Regex.Match(json, "\"" + name + "\":\"?([^\",}]*)").Groups[1].Value;
  }

  // Processes whose command line names this test's desktop/launcher.js: the core child.
  IEnumerable<int> CorePids() {
    string js = Path.Combine(app, "desktop", "launcher.js");
    var pids = new List<int>();
    foreach (string d in Directory.GetDirectories("/proc")) {
      int pid;
      // Non-numeric entries such as /proc/self are skipped. A process that exits mid-read throws,
      // and the catch ignores it.
      if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
      // cmdline separates arguments with NUL bytes, but a substring search still finds the script
      // path.
      try { if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(js)) pids.Add(pid); } catch (Exception) { }
    }
    return pids;
  }

  [Fact]
  public void SelfTestChecksRuntimeFilesThenWebView2() {
    Process p = Start("--selftest");
    p.WaitForExit();
    // Exit code 3 comes while the runtime files are missing. Once the stubs are laid, the check
    // moves on to WebView2, which is absent here, giving 4.
    Assert.Equal(3, p.ExitCode);
    LayStubs();
    p = Start("--selftest");
    p.WaitForExit();
    Assert.Equal(4, p.ExitCode);
  }

  [Fact]
  public void LocalStartRunsTheCoreAndExitsWithIt() {
    LayStubs();
    // With no WebView2 runtime the UI opens in a Chrome app window; this one logs its arguments.
    string chrome = Path.Combine(root, "pf", "Google", "Chrome", "Application", "chrome.exe");
    string opens = Path.Combine(root, "opens.log");
    Directory.CreateDirectory(Path.GetDirectoryName(chrome));
    // The stub script appends its first argument to opens.log, so each window the launcher opens
    // leaves one line.
    File.WriteAllText(chrome, "#!/bin/sh\necho \"$1\" >> '" + opens + "'\n");
    Process.Start("chmod", "+x \"" + chrome + "\"").WaitForExit();
    Process p = Start("");
    string file = WaitForRuntimeJson();
    string json = File.ReadAllText(file);
    int port = int.Parse(Field(json, "port"));
    // The recorded pid is the launcher's own, not the core child's.
    Assert.Equal(p.Id.ToString(), Field(json, "pid"));
    Assert.Equal("http://127.0.0.1:" + port + "/?desktop=1", Field(json, "url"));
    bool healthy = false;
    // Up to 80 tries 250 ms apart. WebClient throws WebException while nothing accepts the
    // connection yet.
    for (int i = 0; i < 80 && !healthy; i++) {
      try { new WebClient().DownloadString("http://127.0.0.1:" + port + "/api/health"); healthy = true; }
      catch (WebException) { Thread.Sleep(250); }
    }
    Assert.True(healthy);
    Assert.True(Directory.Exists(Path.Combine(Path.GetDirectoryName(file), "data")));
    for (int i = 0; i < 80 && !File.Exists(opens); i++) Thread.Sleep(250);
    // The extra wait gives a second, unwanted open time to appear. The assertion then requires
    // exactly one line.
    Thread.Sleep(4000);
    Assert.Equal(new[] { "--app=http://127.0.0.1:" + port + "/?desktop=1" }, File.ReadAllLines(opens));
    // Killing the core must make the launcher exit within 20 seconds and remove runtime.json.
    foreach (int pid in CorePids()) Process.GetProcessById(pid).Kill();
    Assert.True(p.WaitForExit(20000));
    Assert.False(File.Exists(file));
  }

  [Fact]
  public void RemoteCoreRecordsPortZeroAndStartsNoChild() {
    LayStubs();
    // The trailing slash of the remote address is dropped before ?desktop=1 is appended, as the
    // url assertion shows.
    Process p = Start("", "http://127.0.0.1:9/app/");
    string json = File.ReadAllText(WaitForRuntimeJson());
    Assert.Equal("0", Field(json, "port"));
    Assert.Equal("http://127.0.0.1:9/app?desktop=1", Field(json, "url"));
    Thread.Sleep(2000);
    // The launcher keeps running with a remote core, yet no process has launcher.js on its command
    // line.
    Assert.False(p.HasExited);
    Assert.Empty(CorePids());
  }
}

// The rules that the jobs rest on, through Launcher's private static members.
public class RuleTests {
  static readonly Type L = Assembly.Load("Launcher").GetType("Launcher");

  /// <summary>
  /// Reaches only non-public static methods. Results come back as object, and a thrown exception
  /// arrives wrapped in TargetInvocationException.
  /// </summary>
  static object Call(string name, params object[] args) {
    return L.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
  }

  static string TempDir() {
    string d = Path.Combine(Path.GetTempPath(), "launcher-rules-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(d);
    return d;
  }

  [Fact]
  public void VersionsCompareByNumericParts() {
    // A missing part counts as 0, so 2.3 is less than 2.3.1. Parts compare as numbers, so 10 beats
    // 9. A part like "3-beta" counts as 0, making 2.3-beta equal 2.0.
    Assert.Equal(-1, Call("CmpVersion", "2.3", "2.3.1"));
    Assert.Equal(1, Call("CmpVersion", "2.10", "2.9"));
    Assert.Equal(0, Call("CmpVersion", "2.3.0", "2.3"));
    Assert.Equal(0, Call("CmpVersion", "2.3-beta", "2.0"));
  }

  [Fact]
  public void RemoteAddressesAreHttpsOrLoopbackHttp() {
    Assert.True((bool)Call("ValidRemote", "https://core.example/app"));
    Assert.True((bool)Call("ValidRemote", "http://127.0.0.1:8080"));
    Assert.True((bool)Call("ValidRemote", "http://localhost:8080"));
    Assert.True((bool)Call("ValidRemote", "http://[::1]:8080"));
    // Plain http is accepted only for loopback hosts. An address without a scheme is rejected.
    Assert.False((bool)Call("ValidRemote", "http://core.example"));
    Assert.False((bool)Call("ValidRemote", "core.example"));
    // WithDesktop appends with ? or &, depending on whether a query already exists.
    Assert.Equal("https://h/app?desktop=1", Call("WithDesktop", "https://h/app"));
    Assert.Equal("https://h/?lang=en&desktop=1", Call("WithDesktop", "https://h/?lang=en"));
  }

  [Fact]
  public void ConfigFilesWinOverEnvironmentVariables() {
    string dir = TempDir();
    // Points Launcher's private static appDir at the temp folder so the config files are read from
    // there.
    L.GetField("appDir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, dir);
    Environment.SetEnvironmentVariable("HEXAGON_REMOTE_URL", " https://env.example/core/ ");
    Environment.SetEnvironmentVariable("HEX_UPDATE_URL", "https://up.example:8443/x/manifest.json");
    try {
      // Comment and blank lines are skipped, and surrounding whitespace and the trailing slash are
      // trimmed.
      File.WriteAllText(Path.Combine(dir, "remote-url.txt"), "# comment\n\n https://file.example/core/ \n");
      Assert.Equal("https://file.example/core", Call("RemoteUrl"));
      File.Delete(Path.Combine(dir, "remote-url.txt"));
      Assert.Equal("https://env.example/core", Call("RemoteUrl"));

      // Taken from the environment, only scheme, host and port are kept. The file value keeps its
      // path, minus the trailing slash.
      Assert.Equal("https://up.example:8443", Call("UpdateBaseUrl"));
      File.WriteAllText(Path.Combine(dir, "update-base.txt"), "# comment\nhttps://base.example/dl/\n");
      Assert.Equal("https://base.example/dl", Call("UpdateBaseUrl"));
    } finally {
      // The environment is process-wide, so both values are cleared even when an assertion fails.
      Environment.SetEnvironmentVariable("HEXAGON_REMOTE_URL", null);
      Environment.SetEnvironmentVariable("HEX_UPDATE_URL", null);
      Directory.Delete(dir, true);
    }
  }

  [Fact]
  public void HealthCheckAsksApiHealthOnTheAddressBase() {
    // Runs twice: once with a server that answers 200 at /api/health, once with a server that
    // answers only 404.
    foreach (bool answers in new[] { true, false }) {
      int port = (int)Call("FreePort");
      var server = new HttpListener();
      server.Prefixes.Add("http://127.0.0.1:" + port + "/");
      server.Start();
      ThreadPool.QueueUserWorkItem(delegate {
        try {
          while (true) {
            HttpListenerContext c = server.GetContext();
            // Only the exact path /api/health succeeds, so WaitHealthy must replace "/?desktop=1"
            // with that path on the address base.
            c.Response.StatusCode = answers && c.Request.Url.AbsolutePath == "/api/health" ? 200 : 404;
            c.Response.Close();
          }
        } catch (Exception) { }
      });
      try {
        Assert.Equal(answers, Call("WaitHealthy", "http://127.0.0.1:" + port + "/?desktop=1", 1500));
      } finally { server.Close(); }
    }
  }

  [Fact]
  public void StickyPortReusesTheLastPortWhileItIsFree() {
    string config = TempDir();
    // AppDataDir follows XDG_CONFIG_HOME, so last-port.txt lives under the temp folder.
    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
    try {
      string dataDir = (string)Call("AppDataDir");
      Directory.CreateDirectory(dataDir);
      string last = Path.Combine(dataDir, "last-port.txt");
      int port = (int)Call("FreePort");
      File.WriteAllText(last, port.ToString());
      // A port that is recorded and still free is returned unchanged.
      Assert.Equal(port, Call("StickyPort"));

      // Holding the port on loopback forces StickyPort to choose another one and record it in
      // last-port.txt.
      var busy = new TcpListener(IPAddress.Loopback, port);
      busy.Start();
      try {
        int other = (int)Call("StickyPort");
        Assert.NotEqual(port, other);
        Assert.Equal(other.ToString(), File.ReadAllText(last));
      } finally { busy.Stop(); }
    } finally {
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
      Directory.Delete(config, true);
    }
  }
}
