/*
 * Starts the bundled node.exe script as a hidden child process on a loopback port, or points at a
 * validated remote address, and hosts its web UI in a WebView2 form that hides to the tray instead
 * of closing. Main allows one instance per HEX_INSTANCE value through a named mutex. It records
 * pid, port and URL in runtime.json so that a second launch can find and focus the first. The
 * form's Load runs Boot, which creates the WebView2 environment and then calls WaitForServer; that
 * polls the health endpoint on a worker thread and marshals NavigateNow back to the UI thread.
 * Shared static state (child, appUrl, exiting, tray) is torn down through CleanExit from every
 * exit path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// 六边形AI 桌面启动器：无控制台黑窗口，内建 WebView2 界面壳，托盘常驻。
internal class Launcher {
  const string RUN_KEY="Software\\Microsoft\\Windows\\CurrentVersion\\Run", RUN_NAME="HexagonAI", APP_TITLE="六边形AI";
  /// <summary>
  /// KillChild sets this to null before a replacement starts, so the Exited handler can tell a
  /// deliberately killed process from the current one.
  /// </summary>
  static Process child;                    // 后台 core 服务
  static NotifyIcon tray;
  static string appDir, nodePath, jsPath;
  /// <summary>
  /// remoteUrl stays empty in local mode, and that emptiness is how RestartServer and IsLocalUrl
  /// tell the two modes apart.
  /// </summary>
  static string appUrl="", remoteUrl="";
  static string runtimeFile;
  static Mutex single;
  static MenuItem miAuto;
  static MainForm form;                    // WebView2 应用壳
  /// <summary>
  /// Set before any deliberate shutdown, so FormClosing stops hiding to the tray and FormClosed
  /// does not repeat cleanup.
  /// </summary>
  static bool exiting;

  /// <summary>
  /// A non-empty HEX_INSTANCE suffixes the mutex name and data folder, so side-by-side instances
  /// keep separate locks, ports and runtime files.
  /// </summary>
  static string InstanceId(){string v=Environment.GetEnvironmentVariable("HEX_INSTANCE");return(string.IsNullOrEmpty(v)?"":v.Trim());}
  static string MutexName(){string i=InstanceId();return"HexagonAI_Launcher_SingleInstance"+(i.Length==0?"":"_"+i);}

  /// <summary>
  /// Returns 1 on a missing file, an invalid remote address or a failed child start. With
  /// --selftest it only checks files: 3 for a missing node.exe or script, 4 for no WebView2
  /// runtime, 5 for a missing WebView2 assembly or loader.
  /// </summary>
  [STAThread] static int Main(string[] args){
    appDir=AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    nodePath=Path.Combine(appDir,Path.Combine("runtime","node.exe"));
    jsPath=Path.Combine(appDir,Path.Combine("desktop","launcher.js"));
    if(!File.Exists(jsPath)) jsPath=Path.Combine(appDir,"launcher.js");
    if(args.Length>0&&args[0]=="--selftest"){
      if(!File.Exists(nodePath)||!File.Exists(jsPath)) return 3;
      if(!MainForm.WebViewRuntimeAvailable()) return 4;
      string[] must={"Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll"};
      if(!Array.TrueForAll(must,n=>File.Exists(Path.Combine(appDir,n)))) return 5;
      return 0;
    }
    // Must be set before the mutex check, because a second instance reads the first one's
    // runtime.json in ActivateExisting.
    runtimeFile=Path.Combine(AppDataDir(),"runtime.json");
    // The first process owns the mutex; created is false when another process already made one
    // with this name.
    bool created; single=new Mutex(true,MutexName(),out created);
    if(!created){ActivateExisting(); return 0;}
    if(!File.Exists(nodePath)){MessageBox.Show("安装不完整：缺少 runtime\\node.exe。\n请重新安装六边形AI。",APP_TITLE,MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
    if(!File.Exists(jsPath)){MessageBox.Show("安装不完整：缺少 desktop\\launcher.js。\n请重新安装六边形AI。",APP_TITLE,MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
    ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;   // 更新源需要现代 TLS。否则 .NET Framework 默认可能只协商 TLS1.0/1.1
    remoteUrl=RemoteUrl();
    if(remoteUrl.Length>0){
      if(!ValidRemote(remoteUrl)){MessageBox.Show("远程内核地址无效（必须 https://，或本机回环 http）：\n"+remoteUrl,APP_TITLE,MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
      // Remote mode never starts a child; runtime.json records port 0 and the remote address with
      // desktop=1 appended.
      appUrl=WithDesktop(remoteUrl);WriteRuntime(0);
    }else{
      // appUrl is assigned before WriteRuntime, which copies it into runtime.json; the child
      // starts only after that file exists.
      int port=StickyPort();appUrl="http://127.0.0.1:"+port+"/?desktop=1";WriteRuntime(port);
      if(!StartServer(port)) return 1;
    }
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.ApplicationExit+=(s,e)=>CleanExit();
    form=new MainForm(appUrl,appDir);        // WebView2 应用壳（不可用时回退浏览器）
    BuildTray();
    // FormClosing cancels ordinary user closes, so this runs only for other close reasons or after
    // exiting is set; the exiting check keeps Shutdown's cleanup from running twice.
    form.FormClosed+=(s,e)=>{if(!exiting){exiting=true;KillChild();CleanExit();Application.Exit();}};
    Application.Run(form);
    return 0;
  }

  static bool StartServer(int port){
    var psi=new ProcessStartInfo(nodePath,"\""+jsPath+"\"");
    psi.WorkingDirectory=appDir;psi.UseShellExecute=false;psi.CreateNoWindow=true;
    psi.RedirectStandardOutput=true;psi.RedirectStandardError=true;
    // The port, data folder and update base reach the child only through environment variables;
    // the data folder is the same one the tray menu opens.
    psi.EnvironmentVariables["HEXAGON_PORT"]=port.ToString();
    psi.EnvironmentVariables["HEX_NO_WINDOW"]="1";
    psi.EnvironmentVariables["HEXAGON_DATA_DIR"]=Path.Combine(AppDataDir(),"data");
    string upBase=UpdateBaseUrl();
    if(upBase.Length>0)psi.EnvironmentVariables["HEXAGON_UPDATE_URL"]=upBase;
    try{child=Process.Start(psi);}catch(Exception ex){MessageBox.Show("启动失败："+ex.Message,APP_TITLE,MessageBoxButtons.OK,MessageBoxIcon.Error);return false;}
    // Both streams are read asynchronously with empty handlers, which discards the output while
    // keeping the pipes drained so the child cannot stall on a full buffer.
    child.OutputDataReceived+=(s,e)=>{}; child.ErrorDataReceived+=(s,e)=>{};
    child.BeginOutputReadLine();child.BeginErrorReadLine();
    // Exited from a process that KillChild already cleared or replaced is ignored; only an exit of
    // the live child closes the whole app.
    child.EnableRaisingEvents=true;child.Exited+=(s,e)=>{if(s==child)OnChildExited();};
    return true;
  }
  static void RestartServer(){
    // A remote core cannot be restarted from here, so this branch only reloads the address and
    // shows the window.
    if(remoteUrl.Length>0){if(form!=null)form.NavigateAfterBoot(appUrl);ShowWindow();return;}
    KillChild();
    // A new port is chosen because the killed child may still hold the old one.
    int port=StickyPort();appUrl="http://127.0.0.1:"+port+"/?desktop=1";WriteRuntime(port);
    if(StartServer(port)){ShowWindow();WaitForServer(form);}
  }
  static void KillChild(){Process c=child;child=null;try{if(c!=null&&!c.HasExited)c.Kill();}catch(Exception){}}
  static void OnChildExited(){exiting=true;CleanExit();Application.Exit();}
  /// <summary>
  /// Each step is guarded so CleanExit can run from several exit paths; tray is nulled so a repeat
  /// call skips disposal.
  /// </summary>
  static void CleanExit(){DeleteRuntime();try{if(single!=null)single.ReleaseMutex();}catch(Exception){}if(tray!=null){tray.Visible=false;tray.Dispose();tray=null;}}

  /// <summary>
  /// Example: with HEX_INSTANCE=dev the folder name gets a -dev suffix under roaming application
  /// data.
  /// </summary>
  static string AppDataDir(){string i=InstanceId();string n=(i.Length==0?RUN_NAME:"HexagonAI-"+i);return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),n);}
  static void WriteRuntime(int port){
    try{Directory.CreateDirectory(AppDataDir());
      string tmp=runtimeFile+".tmp";
      // ActivateExisting reads pid and url back with regular expressions that expect exactly this
      // layout.
      string json="{\"pid\":"+Process.GetCurrentProcess().Id+",\"port\":"+port+",\"url\":\""+appUrl+"\",\"startedAt\":\""+DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")+"\"}";
      File.WriteAllText(tmp,json,new UTF8Encoding(false));
      // File.Move does not overwrite on .NET Framework, so the old file is removed before the temp
      // file is moved into place.
      if(File.Exists(runtimeFile))File.Delete(runtimeFile);
      File.Move(tmp,runtimeFile);
    }catch(Exception){}
  }
  static void DeleteRuntime(){try{if(File.Exists(runtimeFile))File.Delete(runtimeFile);}catch(Exception){}}

  // 远程内核地址：1) 同目录 remote-url.txt 首行非空非 # 行。2) HEXAGON_REMOTE_URL 环境变量。3) 空 = 内置内核（回退）
  static string RemoteUrl(){
    try{string f=Path.Combine(appDir,"remote-url.txt");if(!File.Exists(f))f=Path.Combine(appDir,Path.Combine("desktop","remote-url.txt"));if(File.Exists(f)){foreach(string l in File.ReadAllLines(f)){string t=l.Trim();if(t.Length>0&&t[0]!='#')return t.TrimEnd('/');}}}catch(Exception){}
    // A set but blank HEXAGON_REMOTE_URL yields an empty string, which selects the built-in core
    // just as an unset one does.
    string env=Environment.GetEnvironmentVariable("HEXAGON_REMOTE_URL");if(env!=null)return env.Trim().TrimEnd('/');
    return "";
  }
  /// <summary>
  /// Any https address passes; plain http passes only with a loopback host. Relative or unparseable
  /// input throws inside Uri and returns false.
  /// </summary>
  static bool ValidRemote(string u){try{Uri x=new Uri(u);if(x.Scheme==Uri.UriSchemeHttps)return true;bool lb=x.Host=="127.0.0.1"||x.Host=="localhost"||x.Host=="[::1]";return(x.Scheme==Uri.UriSchemeHttp&&lb);}catch(Exception){return false;}}
  /// <summary>
  /// Example: an address ending in /app becomes /app?desktop=1, while one with ?lang=en becomes
  /// ?lang=en&amp;desktop=1.
  /// </summary>
  static string WithDesktop(string u){return u+(u.IndexOf('?')>=0?"&":"?")+"desktop=1";}

  // 已在运行时二次启动：尽量把主窗口拉到前台；取不到时给提示。
  static void ActivateExisting(){
    try{
      if(File.Exists(runtimeFile)){
        string json=File.ReadAllText(runtimeFile);
        Match mPid=Regex.Match(json,"\"pid\"\\s*:\\s*(\\d+)");
        Match mUrl=Regex.Match(json,"\"url\"\\s*:\\s*\"([^\"]+)\"");
        // A form hidden to the tray has no visible window, so focusing fails and control falls
        // through to opening the recorded URL.
        if(mPid.Success && FocusProcessWindow(uint.Parse(mPid.Groups[1].Value))) return;
        if(mUrl.Success){
          OpenUrl(mUrl.Groups[1].Value);
          return;
        }
      }
    }catch(Exception){}
    // Reached when runtime.json is absent, unreadable, or holds neither field, or when the pid
    // does not parse as a uint.
    MessageBox.Show("六边形AI 已经在运行。\n请从屏幕右下角的托盘图标打开主界面。",APP_TITLE,MessageBoxButtons.OK,MessageBoxIcon.Information);
  }
  delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
  /// <summary>
  /// The enumeration callback stores its match here, because EnumWindows returns only a success
  /// flag.
  /// </summary>
  static IntPtr foundWindow=IntPtr.Zero;
  [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
  [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
  [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
  static bool FocusProcessWindow(uint pid){
    foundWindow=IntPtr.Zero;
    // Returning false stops enumeration at the first visible top-level window owned by pid.
    EnumWindows((h,l)=>{uint p;GetWindowThreadProcessId(h,out p);if(p==pid&&IsWindowVisible(h)){foundWindow=h;return false;}return true;},IntPtr.Zero);
    if(foundWindow==IntPtr.Zero)return false;
    // This is the Win32 overload, not the parameterless one that shows the form; command 9
    // restores a minimized window before it is brought forward.
    ShowWindow(foundWindow,9);return SetForegroundWindow(foundWindow);
  }

  // 后台等内嵌内核开口
  static void WaitForServer(MainForm f){
    if(f==null)return;
    // Captured now, so the worker polls the address that was current at the call even if a restart
    // changes appUrl.
    string url=appUrl;
    ThreadPool.QueueUserWorkItem(delegate{
      bool ok=WaitHealthy(url,30000);
      // BeginInvoke marshals the result to the UI thread; the catch covers a form whose handle is
      // already gone.
      try{f.BeginInvoke((MethodInvoker)delegate{
        if(ok)f.NavigateNow(url);else f.ShowBootError("服务启动超时。请从托盘菜单选择“重启服务”。");
      });}catch(Exception){}
    });
  }
  static bool WaitHealthy(string url,int timeoutMs){
    // The counter advances 250 per attempt, so 30000 gives 120 attempts. Each request can also
    // take up to 700 ms, so the real wait can exceed timeoutMs.
    for(int t=0;t<timeoutMs;t+=250){
      // Only a 200 counts. Redirects are not followed, and error statuses throw and are retried.
      try{HttpWebRequest r=(HttpWebRequest)WebRequest.Create(url.Split('?')[0].TrimEnd('/')+"/api/health");r.Timeout=700;r.ReadWriteTimeout=700;r.AllowAutoRedirect=false;using(WebResponse resp=r.GetResponse()){if(((HttpWebResponse)resp).StatusCode==HttpStatusCode.OK)return true;}}catch(Exception){}
      Thread.Sleep(250);
    }
    return false;
  }

  // ====== 托盘 ======
  static void BuildTray(){
    tray=new NotifyIcon();
    tray.Icon=LoadAppIcon();
    tray.Text=APP_TITLE;
    ContextMenu cm=new ContextMenu();
    cm.MenuItems.Add("打开主界面",(s,e)=>ShowWindow());
    cm.MenuItems.Add("打开数据文件夹",(s,e)=>OpenDataFolder());
    cm.MenuItems.Add("-");
    miAuto=new MenuItem("开机自启",(s,e)=>ToggleAutoStart());
    miAuto.Checked=AutoStartEnabled();
    cm.MenuItems.Add(miAuto);
    cm.MenuItems.Add("检查更新",(s,e)=>CheckUpdate(true));
    cm.MenuItems.Add("重启服务",(s,e)=>RestartServer());
    cm.MenuItems.Add("-");
    cm.MenuItems.Add("退出",(s,e)=>Shutdown());
    tray.ContextMenu=cm;
    tray.DoubleClick+=(s,e)=>ShowWindow();
    // Startup also runs a check with interactive false, which hides failures and up-to-date
    // results but still shows the download prompt when a newer version is listed.
    tray.Visible=true;
    // 启动约 6 秒后静默检查更新一次（失败完全静默，避免没网时打扰）
    ThreadPool.QueueUserWorkItem(delegate{Thread.Sleep(6000);CheckUpdate(false);});
  }

  // 显示应用壳窗体
  static void ShowWindow(){
    if(form!=null){
      try{
        // Show comes first because the form may be hidden to the tray; a minimized window is
        // restored before activation.
        form.Show();
        if(form.WindowState==FormWindowState.Minimized)form.WindowState=FormWindowState.Normal;
        form.Activate();form.BringToFront();
      }catch(Exception){}
    }
  }

  static int FreePort(){
    // Binding port 0 lets the OS pick a free loopback port; the listener stops at once so the
    // child can bind that port.
    TcpListener l=new TcpListener(IPAddress.Loopback,0);
    l.Start();int p=((IPEndPoint)l.LocalEndpoint).Port;l.Stop();return p;
  }
  static bool PortFree(int port){
    // Rejects 0, which is the value when last-port.txt is missing or unparseable, as well as
    // negatives and ports below 1024.
    if(port<1024||port>65535)return false;
    TcpListener l=null;
    try{l=new TcpListener(IPAddress.Loopback,port);l.Start();return true;}
    catch(Exception){return false;}finally{if(l!=null)try{l.Stop();}catch(Exception){}}
  }
  /// <summary>
  /// Example: a file holding 52341 gives 52341 unless something already listens there. Reusing the
  /// port keeps the page origin unchanged across launches, and WebView2 keeps site storage per
  /// origin.
  /// </summary>
  static int StickyPort(){
    string f=Path.Combine(AppDataDir(),"last-port.txt");
    int p=0;
    try{if(File.Exists(f))int.TryParse(File.ReadAllText(f).Trim(),out p);}catch(Exception){}
    int chosen=PortFree(p)?p:FreePort();
    try{Directory.CreateDirectory(AppDataDir());File.WriteAllText(f,chosen.ToString(),new UTF8Encoding(false));}catch(Exception){}
    return chosen;
  }
  static Icon LoadAppIcon(){
    try{string f=Path.Combine(appDir,"icon.ico");if(File.Exists(f))return new Icon(f);}catch(Exception){}
    return SystemIcons.Application;
  }
  // 在独立应用窗口内打开六边形AI；找不到系统 Edge/Chrome 时才回退默认浏览器
  static void OpenUi(){
    if(appUrl.Length==0)return;
    string browser=FindBrowser();
    if(browser!=null){
      try{
        // The separate profile in the temp folder keeps this window apart from the user's normal
        // browser profile.
        string profile=Path.Combine(Path.GetTempPath(),"hexagon-app-profile");
        var psi=new ProcessStartInfo(browser,"--app="+appUrl+" --user-data-dir=\""+profile+"\" --no-first-run --no-default-browser-check --window-size=1360,880");
        psi.UseShellExecute=false;Process.Start(psi);
      }catch(Exception){OpenUrl(appUrl);}
    }else OpenUrl(appUrl);
  }
  static string FindBrowser(){
    // A missing variable becomes an empty string, and its candidate paths become null and are
    // skipped.
    string pf=Environment.GetEnvironmentVariable("ProgramFiles")??"";
    string pf86=Environment.GetEnvironmentVariable("ProgramFiles(x86)")??"";
    string lap=Environment.GetEnvironmentVariable("LOCALAPPDATA")??"";
    // chrome.exe is tried in three install locations, then msedge.exe in two; the first file that
    // exists wins.
    string[] cand={
      pf==""?null:Path.Combine(pf,"Google","Chrome","Application","chrome.exe"),
      pf86==""?null:Path.Combine(pf86,"Google","Chrome","Application","chrome.exe"),
      lap==""?null:Path.Combine(lap,"Google","Chrome","Application","chrome.exe"),
      pf86==""?null:Path.Combine(pf86,"Microsoft","Edge","Application","msedge.exe"),
      pf==""?null:Path.Combine(pf,"Microsoft","Edge","Application","msedge.exe")
    };
    foreach(string p in cand){try{if(p!=null&&File.Exists(p))return p;}catch(Exception){}}
    return null;
  }
  static void OpenUrl(string url){
    if(url==null||url.Length==0)return;
    Uri u;
    // Only absolute http and https addresses reach the shell; other schemes and relative strings
    // are dropped without a message.
    if(!Uri.TryCreate(url,UriKind.Absolute,out u)||(u.Scheme!=Uri.UriSchemeHttp&&u.Scheme!=Uri.UriSchemeHttps))return;
    try{Process.Start(new ProcessStartInfo(u.AbsoluteUri){UseShellExecute=true});}catch(Exception){}
  }
  static void OpenDataFolder(){
    string d=Path.Combine(AppDataDir(),"data");
    try{Directory.CreateDirectory(d);Process.Start(new ProcessStartInfo(d){UseShellExecute=true});}catch(Exception){}
  }

  // 开机自启
  static bool AutoStartEnabled(){
    // Enabled means only that a value named RUN_NAME exists under the per-user Run key; its path
    // is not compared with this executable.
    try{using(RegistryKey k=Registry.CurrentUser.OpenSubKey(RUN_KEY,false))return k!=null&&k.GetValue(RUN_NAME)!=null;}
    catch(Exception){return false;}
  }
  static void ToggleAutoStart(){
    // The new state inverts what the registry says now, not the menu check mark.
    bool enable=!AutoStartEnabled();
    try{
      using(RegistryKey k=Registry.CurrentUser.CreateSubKey(RUN_KEY)){
        if(k==null)throw new IOException("注册表不可写");
        // The path is quoted in case it contains spaces. DeleteValue with false does not throw
        // when the value is already missing.
        if(enable)k.SetValue(RUN_NAME,"\""+Application.ExecutablePath+"\"");
        else k.DeleteValue(RUN_NAME,false);
      }
      // The check mark changes only after a successful registry write.
      miAuto.Checked=enable;
    }catch(Exception ex){MessageBox.Show("无法修改开机自启："+ex.Message,APP_TITLE,MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  }

  // ====== 自更新（版本清单）======
  static string CurrentVersion(){
    // version.txt wins over the assembly version, which has four parts, such as 1.0.0.0.
    try{string f=Path.Combine(appDir,"version.txt");if(File.Exists(f))return File.ReadAllText(f).Trim();}catch(Exception){}
    try{return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();}catch(Exception){return "0.0.0";}
  }
  // 读取配置文件：先当前目录，再 desktop\子目录（兼容开发布局）
  static string ReadConfigLine(string name){
    // Returns the first trimmed line that is not blank and does not start with #, or an empty
    // string on any read error.
    try{string f=Path.Combine(appDir,name);if(!File.Exists(f))f=Path.Combine(appDir,Path.Combine("desktop",name));if(File.Exists(f)){foreach(string l in File.ReadAllLines(f)){string t=l.Trim();if(t.Length>0&&t[0]!='#')return t;}}}catch(Exception){}
    return "";
  }
  static string UpdateManifestUrl(){string f=ReadConfigLine("update-url.txt");if(f.Length>0)return f;string e=Environment.GetEnvironmentVariable("HEX_UPDATE_URL");return e==null?"":e.Trim();}
  /// <summary>
  /// Without update-base.txt, the base keeps only the manifest's scheme, host and port: https, host
  /// h and port 8443 with any path give just those three parts.
  /// </summary>
  static string UpdateBaseUrl(){string f=ReadConfigLine("update-base.txt");if(f.Length>0)return f.TrimEnd('/');string m=UpdateManifestUrl();try{Uri u=new Uri(m);if(u.Scheme==Uri.UriSchemeHttps||u.Scheme==Uri.UriSchemeHttp)return u.Scheme+"://"+u.Authority;}catch(Exception){}return "";}
  // 比较版本号 "2.3.0" 与 "2.3.1"：返回 -1 / 0 / 1
  static int CmpVersion(string a,string b){
    // Missing or non-numeric parts count as 0, so 2.3-beta compares like 2.0.
    string[] x=(a??"").Split('.');string[] y=(b??"").Split('.');
    for(int i=0;i<Math.Max(x.Length,y.Length);i++){
      int xv=0,yv=0;if(i<x.Length)int.TryParse(x[i],out xv);if(i<y.Length)int.TryParse(y[i],out yv);
      // Example: 2.3 against 2.3.1 gives -1 at the third part, since 0 is less than 1; 2.10
      // against 2.9 gives 1 because parts compare as numbers.
      if(xv!=yv)return xv<yv?-1:1;
    }
    return 0;
  }
  // 检查更新。interactive=true 时显示结果（菜单项）；false 时静默（启动时后台调用）
  static void CheckUpdate(bool interactive){
    var manifestUrl=UpdateManifestUrl();
    if(manifestUrl.Length==0){if(interactive)MessageBox.Show("当前版本 "+CurrentVersion()+"。\n未配置更新源（update-url.txt 或 HEX_UPDATE_URL）。",APP_TITLE,MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
    string json=null;
    try{ WebClient wc=new WebClient();wc.Headers["User-Agent"]="HexagonAI-Updater/"+CurrentVersion();json=wc.DownloadString(manifestUrl); }
    catch(Exception ex){if(interactive)MessageBox.Show("检查更新失败："+ex.Message,APP_TITLE,MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
    // Only the first version and url string fields are used; both must be present and non-empty.
    Match mv=Regex.Match(json??"","\"version\"\\s*:\\s*\"([^\"]+)\"");
    Match mu=Regex.Match(json??"","\"url\"\\s*:\\s*\"([^\"]+)\"");
    string rv=mv.Success?mv.Groups[1].Value:"";
    string ru=mu.Success?mu.Groups[1].Value:"";
    if(rv.Length==0||ru.Length==0){if(interactive)MessageBox.Show("更新清单格式不正确。",APP_TITLE,MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
    // An equal or newer local version counts as current.
    if(CmpVersion(CurrentVersion(),rv)>=0){if(interactive)MessageBox.Show("已是最新版本（"+CurrentVersion()+"）。",APP_TITLE,MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
    DialogResult r=MessageBox.Show("发现新版本 "+rv+"（当前 "+CurrentVersion()+"）。\n\n是否现在下载？",APP_TITLE,MessageBoxButtons.YesNo,MessageBoxIcon.Information);
    // The link goes through OpenUrl, so it opens only if it is http or https.
    if(r==DialogResult.Yes)OpenUrl(ru);
  }
  static void Shutdown(){
    // exiting is set first, so the form close during Application.Exit is not turned into a hide.
    exiting=true;KillChild();CleanExit();Application.Exit();
  }

  // ====== WebView2 安装版应用壳 ======

  // 内置 WebView2 界面壳（无地址栏），复用系统 WebView2 Runtime。
  class MainForm:Form {
    string url;
    readonly string dir;
    Label splash;
    Microsoft.Web.WebView2.WinForms.WebView2 view;
    /// <summary>
    /// True only once the control has its core; NavigateNow uses it to choose between WebView2 and
    /// an external browser.
    /// </summary>
    bool webOk;

    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    // 让标题栏使用深色模式（Win10 1809 起支持）
    static void UseDarkTitleBar(IntPtr hwnd){
      if(hwnd==IntPtr.Zero)return;
      int v=1;
      try{
        // 优先用 20，失败回退 19（较早的 Windows 10）
        if(DwmSetWindowAttribute(hwnd,20,ref v,4)!=0)DwmSetWindowAttribute(hwnd,19,ref v,4);
      }catch(Exception){}
    }
    protected override void OnHandleCreated(EventArgs e){
      base.OnHandleCreated(e);
      // The attribute needs a native window handle, which exists from this point on.
      UseDarkTitleBar(Handle);
    }

    public MainForm(string appUrl,string appDir){
      url=appUrl;dir=appDir;
      Text=APP_TITLE;
      StartPosition=FormStartPosition.CenterScreen;
      ClientSize=new Size(1360,880);
      MinimumSize=new Size(960,640);
      BackColor=Color.FromArgb(10,12,18);
      try{string f=Path.Combine(appDir,"icon.ico");if(File.Exists(f))Icon=new Icon(f);}catch(Exception){}
      // 初始占位提示
      splash=new Label();
      splash.Text="正在启动六边形AI…";
      splash.TextAlign=ContentAlignment.MiddleCenter;
      splash.Dock=DockStyle.Fill;
      splash.Font=new Font("Microsoft YaHei UI",12f);
      splash.ForeColor=Color.FromArgb(196,203,222);
  
      // The label fills the form until the first successful navigation swaps in the web view.
      Controls.Add(splash);
      Load+=delegate{Boot();};
      FormClosing+=delegate(object s,FormClosingEventArgs e){
        // Only a user close while not exiting becomes a hide with a balloon tip; Windows shutdown
        // and Application.Exit close normally.
        if(e.CloseReason==CloseReason.UserClosing && !exiting){e.Cancel=true;Hide();if(tray!=null)tray.ShowBalloonTip(2500,APP_TITLE,"程序仍在托盘运行，双击图标可再次打开。",ToolTipIcon.Info);}
      };
    }
    void Boot(bool web=true){
      if(web&&WebViewRuntimeAvailable()){
        try{InitWebView();return;}catch(Exception){webOk=false;}
      }
      splash.Text="当前系统未安装 WebView2 运行时，将使用浏览器窗口打开。";
      HideToTraySoon();
    }
    void HideToTraySoon(){
      System.Windows.Forms.Timer t=new System.Windows.Forms.Timer();t.Interval=2500;
      // The Forms timer ticks on the UI thread, and stopping it in the first tick makes it fire
      // once. When the health check passes, NavigateNow takes its browser branch because webOk is
      // false.
      t.Tick+=delegate{t.Stop();t.Dispose();Hide();Launcher.WaitForServer(this);};
      t.Start();
    }

    // WebView2 Runtime 是否可用：用 SDK 检测已安装的运行时版本
    public static bool WebViewRuntimeAvailable(){
      try{
        // Null arguments ask for the default installed runtime; the call throws when there is
        // none, which counts as unavailable.
        string v=Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null,null);
        return !string.IsNullOrEmpty(v);
      }catch(Exception){return false;}
    }

    async void InitWebView(){
      view=new Microsoft.Web.WebView2.WinForms.WebView2();
      view.Dock=DockStyle.Fill;
      view.Visible=false;
      Controls.Add(view);
      // 开发者模式才启用浏览器调试端口（默认关闭）；正式版减少可被本机滥用的调试面
      string userData=Path.Combine(AppDataDir(),"webview2");
      Directory.CreateDirectory(userData);
      // 只在设置环境变量时把“默认关闭”的调试端口打开（安全）
      Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions envOpts=null;
      string cdp=Environment.GetEnvironmentVariable("HEX_CDP_PORT");
      int cdpPort;
      // Only an integer from 1 to 65535 enables the port; anything else leaves envOpts null.
      if(cdp!=null&&int.TryParse(cdp,out cdpPort)&&cdpPort>0&&cdpPort<65536)
        envOpts=new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions("--remote-debugging-port="+cdpPort);
      // Both awaits resume on the UI thread, so the settings and handlers below are attached
      // there.
      // Boot's catch cannot see exceptions from this async void method, so a failed environment or
      // core falls back to the browser window here.
      try{
        var environment=await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,userData,envOpts);
        await view.EnsureCoreWebView2Async(environment);
      }catch(Exception){Boot(false);return;}
      webOk=true;
      var core=view.CoreWebView2;
      core.Settings.AreDevToolsEnabled=Environment.GetEnvironmentVariable("HEX_DEVTOOLS")=="1";
      core.Settings.AreDefaultContextMenusEnabled=true;
      core.Settings.IsStatusBarEnabled=false;
      core.Settings.IsZoomControlEnabled=true;
      // 关闭触控板水平滑动的手势前进/后退。应用壳不是网页浏览器
      core.Settings.IsSwipeNavigationEnabled=false;
      core.NavigationStarting+=delegate(object s,Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e){
        // Navigation to a non-local address is cancelled in the shell and handed to the system
        // browser.
        if(!IsLocalUrl(e.Uri)){e.Cancel=true;Launcher.OpenUrl(e.Uri);}
      };
      core.NewWindowRequested+=delegate(object s,Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e){
         // 锁死应用壳：禁止 window.open / target=_blank 出现空白窗口
         e.Handled=true;
         Launcher.OpenUrl(e.Uri);   // 只在系统浏览器打开外链
       };
      core.PermissionRequested+=delegate(object s,Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs e){
         // Camera, microphone and clipboard read are granted without a prompt; every other
         // permission kind is denied.
         bool allow=(e.PermissionKind==Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Camera||e.PermissionKind==Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Microphone||e.PermissionKind==Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.ClipboardRead);
         e.State=allow?Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow:Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
       };
       core.NavigationCompleted+=delegate(object s,Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e){
         // A failed navigation leaves the splash text showing.
         if(e.IsSuccess){splash.Visible=false;view.Visible=true;}
       };
       // 导航由 WaitForServer -> NavigateNow（与 OpenUi 二选一，不会与 Navigate 并发）
      core.ContainsFullScreenElementChanged+=delegate(object s,object e){
        bool fs=core.ContainsFullScreenElement;
        // Page fullscreen removes the border and maximizes the window; leaving it restores a
        // sizable normal window.
        FormBorderStyle=fs?FormBorderStyle.None:FormBorderStyle.Sizable;
        WindowState=fs?FormWindowState.Maximized:FormWindowState.Normal;
      };
      // Polling starts only now, so NavigateNow finds CoreWebView2 ready.
      Launcher.WaitForServer(this);
    }

    static bool IsLocalUrl(string u){
      try{
        Uri x=new Uri(u);
        // In remote mode, any address on the remote host counts as local, whatever its scheme or
        // port.
        if(Launcher.remoteUrl.Length>0){try{if(new Uri(Launcher.remoteUrl).Host==x.Host)return true;}catch(Exception){}}
        // Loopback host names on any port, and the file, data, blob and about schemes, stay in the
        // shell; unparseable addresses count as external.
        return x.Host=="127.0.0.1"||x.Host=="localhost"||x.Scheme=="file"||x.Scheme=="data"||x.Scheme=="blob"||x.Scheme=="about";
      }catch(Exception){return false;}
    }
    public void NavigateNow(string u){
      url=u;
      if(webOk&&view!=null&&view.CoreWebView2!=null){ view.CoreWebView2.Navigate(u); return; }
      // WebView2 不可用：回退浏览器，绝不留空白窗口
      Launcher.OpenUi();
    }
    public void NavigateAfterBoot(string u){if(string.IsNullOrEmpty(u))return;NavigateNow(u);}
    /// <summary>
    /// Shown when the health check times out.
    /// </summary>
    public void ShowBootError(string msg){splash.Text=msg;splash.Visible=true;}
  }
}
