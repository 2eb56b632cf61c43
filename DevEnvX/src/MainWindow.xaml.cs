/*
 * Runs the main tray-resident window that hosts one control pane per language platform and starts,
 * stops and wires up the local helper processes around them. Construction loads settings, the app
 * list and the embedded web view. SourceInitialized then picks either an out-of-process helper
 * reached over TCP (when not elevated) or in-process controllers for the web server and hosts
 * file, builds the panes and auto-starts projects and databases. The aria2 downloader is shared:
 * StartAria2 writes its config and launches it, and Aria2Download, CloseAria2 and StartSetupApps
 * use that process. Closing normally only hides the window; a real shutdown needs ForceClosed set
 * first, and then hosts entries are removed and child processes are stopped.
 */
using DevEnvX.AriaNgServer;
using DevEnvX.DatabaseViews;
using DevEnvX.Dialogs;
using DevEnvX.Panes;
using HandyControl.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = HandyControl.Controls.MessageBox;
using Window = System.Windows.Window;
using System.Windows.Media.Animation;
using System.Windows.Media;
using NLog;
using System.Xml;
using Aria2NET;
using ApaCtlLib;
using System.Net.Http;
using System.Threading;
using System.Collections.Concurrent;
using System.Net;
using DevEnvX.Utils;
using Microsoft.Web.WebView2.Wpf;
using System.Reflection;
using File = System.IO.File;
using System.Net.Sockets;

namespace DevEnvX;

/// <summary>
/// MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow : HandyControl.Controls.Window
{
    /// <summary>
    /// Set only by the tray "close" action; while false, Window_Closing cancels the close and hides
    /// the window to the tray instead.
    /// </summary>
    public static bool ForceClosed;
    /// <summary>
    /// One entry of ../apps/list.json; menu handlers look entries up by name to get the archive URL
    /// for StartSetupApps.
    /// </summary>
    class ExtendAppInfo
    {
        public string? name;
        public string? url;
    }

    /// <summary>
    /// Single instance of the desk window, created on demand in btnSoftMgr_Click and reset to null
    /// by its Closed handler.
    /// </summary>
    private GeekDeskWindow xdeskWindow;
    private MySettings settings;
    /// <summary>
    /// Set first thing in the constructor so other windows and panes can reach this instance, as
    /// StartTodoApp2 does through Current.StartSetupApps.
    /// </summary>
    public static MainWindow Current;
    public static string? VSCodePath { get; private set; }
    public static bool HasVisualStudioIDE { get; private set; }
    public IntPtr Handle { get; private set; }
    public MySettings Settings => settings;
    /// <summary>
    /// Reads the second child of the selected item's StackPanel (index 1, the TextBlock); throws if
    /// the item template changes shape. The result is what settings.selectedLang stores, while
    /// panes are keyed by the item Tag.
    /// </summary>
    public string SelectedLangText => (((cbbPlatform.SelectedItem as ComboBoxItem)!.Content as StackPanel)!.Children[1] as TextBlock)!.Text;
    /// <summary>
    /// Per-language work folder, for example workBaseDir "D:\work" with "PHP" selected gives
    /// "D:\work\PHP".
    /// </summary>
    public string ProjBaseWorkDir => settings.workBaseDir + "\\" + SelectedLangText;
    /// <summary>
    /// Maps a ComboBoxItem Tag to its pane; filled by AddPane and read by selection, auto-start,
    /// hosts and shutdown code.
    /// </summary>
    Dictionary<string, BaseControlPane> formDict = new();

    /// <summary>
    /// Helper process started when not elevated; stays null when elevated or when its start throws.
    /// </summary>
    Process? dezProcess;
    /// <summary>
    /// Loopback endpoint whose port is passed to the helper on its command line and used for the
    /// TCP proxies.
    /// </summary>
    System.Net.IPEndPoint? dezIPEndPoint;

    /// <summary>
    /// Both clients are initialised with the same httpd path; when no helper runs they point to one
    /// in-process controller.
    /// </summary>
    public IApacheHttpdController? ApaCtlClient;
    public IApacheHttpdController? ApaCtlBackgroundClient;
    public IHostsManager? HostsManager;
    public CoreWebView2Environment CWV2Env { get; private set; }
    /// <summary>
    /// Starts with the aria2 RPC port so other code can avoid handing that port out.
    /// </summary>
    public List<int> ReservedPorts { get; private set; } = new() { Aria2RpcSrvPort };
    public const int Aria2RpcSrvPort = 6901;
    /// <summary>
    /// Fresh GUID per StartAria2 call; every RPC call must send it or aria2 rejects the request.
    /// </summary>
    public string Aria2RpcSecret { get; private set; }
    public NebulaBox.JobManager Job = new NebulaBox.JobManager();
    Random random = new Random();
    List<ExtendAppInfo>? extendAppInfos;

    /// <summary>
    /// Names of apps being installed by StartSetupApps; blocks a second install of the same name
    /// until the first finishes.
    /// </summary>
    SortedSet<string> downloadTasks = new();
    AriaNgWindow aria2Downloader;
    AiLibraryWindow aiLibWindow;
    public Process? aria2Process;
    public MainWindow()
    {
        // Assigned before InitializeComponent so handlers raised during XAML loading already see
        // Current.
        Current = this;
        InitializeComponent();

        HandyControl.Themes.Theme.SetSkin(this, HandyControl.Data.SkinType.Dark);

        notifyIcon.ToolTip = nameof(DevEnvX);

        // When the external desktop app is present the desk button is relabelled and the upgrade
        // menu entry hidden, the same check StartSetupApps' callback repeats after an upgrade.
        if (File.Exists("../Streaming/CyvaVia.exe"))
        {
            btnSoftMgr.Content = "喵桌面";
            xdestToCatDesk.Visibility = Visibility.Collapsed;
        }

        funcLackWarningStack.Visibility = Visibility.Collapsed;

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        Title += "-v" + $"{version.Major}.{version.Minor}.{version.Build}";

        //检查更新
        AutoUpdaterDotNET.AutoUpdater.ShowSkipButton = false;
        // Owner is set before Start so the update dialog is parented to this window.
        AutoUpdaterDotNET.AutoUpdater.SetOwner(this);
        AutoUpdaterDotNET.AutoUpdater.UpdateFormSize = new System.Drawing.Size(600, 500);
        AutoUpdaterDotNET.AutoUpdater.Start("https://www.vendor-portal.example/DevEnvX/updates/update.xml");

        //Visual Studio Code 路径
        VSCodePath = GetVSCodeInstallPath();
        HasVisualStudioIDE = CheckVisualStudioExists();
        // The registry holds only the folder; both branches end in one separator, e.g. "C:\App\"
        // and "C:\App" each become "C:\App\Code.exe".
        if (VSCodePath != null)
        {
            if (VSCodePath.EndsWith("\\") || VSCodePath.EndsWith("/"))
            {
                VSCodePath += "Code.exe";
            }
            else
            {
                VSCodePath += "\\Code.exe";
            }
        }
        Console.WriteLine(VSCodePath);

        // Settings must be loaded before the menu items below mirror them and before
        // SourceInitialized reads them.
        settings = MySettings.Load();

        Topmost = settings.topmost;
        topmoustMemuItem.IsChecked = settings.topmost;
        disableProjectAutostartMenuItem.IsChecked = settings.disableProjectAutoStart;
        hostsMappingMenuItem.IsChecked = settings.hostsMapping;
        useInnerWebBrowserMenuItem.IsChecked = settings.useInnerWebBrowser;


        webView.Visibility = Visibility.Visible;
        var webUserDataFolder = "../Roaming";
        // Environment creation runs off the UI thread, so its continuation switches back through
        // the Dispatcher before touching the WebView control; ../Roaming holds the browser
        // profile.
        var env = CoreWebView2Environment.CreateAsync(null, webUserDataFolder).ContinueWith((t) =>
        {
            CWV2Env = t.Result;
            Dispatcher.BeginInvoke(() =>
            {
                // The handler is attached before EnsureCoreWebView2Async so the completion event
                // that sets up host objects is not missed.
                webView.CoreWebView2InitializationCompleted += webView2_CoreWebView2InitializationCompleted;
                webView.EnsureCoreWebView2Async(CWV2Env);
                webView.NavigationStarting += WebView_NavigationStarting;
                webView.Source = new Uri("https://www.vendor-portal.example/ad/index.html");
            });
        });

        // Fetches the app list in the background; a failed download is ignored and an older copy
        // on disk is used if present, otherwise a one-entry built-in list. extendAppInfos stays
        // null until this finishes, which the lookups handle with ?. and a "not found" message.
        Task.Run(() => {
            System.Net.WebClient wc = new System.Net.WebClient();
            try
            {
                wc.DownloadFile(new Uri("https://www.vendor-portal.example/devenvx/apps/list.json"), "../apps/list.json");
            }
            catch
            {
            }
            if (File.Exists("../apps/list.json"))
            {
                var json = File.ReadAllText("../apps/list.json");
                extendAppInfos = JsonConvert.DeserializeObject<List<ExtendAppInfo>>(json);
            }
            else
            {
                extendAppInfos = new()
                {
                    new()
                    {
                        name = "FastGithub",
                        url = "https://203.0.113.10:32987/downloads/apps/fastgithub.7z"
                    },
                };
            }
        });
    }

    /// <summary>
    /// Keeps the embedded view on the single HTTPS page set in the constructor; any other URI is
    /// cancelled, and only http or https ones are handed to the shell to open in the default
    /// browser.
    /// </summary>
    private void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // TryCreate leaves navUri null for an unparsable URI, which the ?. checks below treat as
        // neither http nor https, so nothing is launched.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var navUri)
            || navUri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(navUri.Host, "www.vendor-portal.example", StringComparison.OrdinalIgnoreCase)
            || navUri.AbsolutePath != "/ad/index.html")
        {
            e.Cancel = true;
            // Only web pages go to the default browser; other schemes would start local programs.
            if (navUri?.Scheme == Uri.UriSchemeHttp || navUri?.Scheme == Uri.UriSchemeHttps)
                Process.Start(new ProcessStartInfo()
                {
                    FileName = e.Uri,
                    UseShellExecute = true
                });
        }
    }

    /// <summary>
    /// Creates the pane for a platform tag, adds it hidden to the layout and registers it;
    /// Dictionary.Add throws on a repeated tag, so each combo item's Tag must be unique.
    /// </summary>
    public void AddPane(string key)
    {
        BaseControlPane pane = null;
        switch (key)
        {
            case "PHP":
                pane = new PHPControlPane();
                break;
            case "NodeJs":
                pane = new NodeJsControlPane();
                break;
            case "Python":
                pane = new PythonControlPane();
                break;
            case "Lua":
                pane = new LuaControlPane();
                break;
            case "Java":
                pane = new JavaControlPane();
                break;
            case "DotNet":
                pane = new DotNetControlPane();
                break;
            case "Go":
                pane = new GoControlPane();
                break;
            case "Rust":
                pane = new RustControlPane();
                break;
            case "C++":
                pane = new CppControlPane();
                break;
            case "Dart":
                pane = new DartControlPane();
                break;
            case "Ruby":
                pane = new RubyControlPane();
                break;
            case "Cangjie":
                pane = new CangjieControlPane();
                break;
        }
        pane.Visibility = Visibility.Collapsed;
        controlPanes.Children.Add(pane);
        formDict.Add(key, pane);
    }

    /// <summary>
    /// Runs once the web view core is ready: tags the user agent with the client name, turns off
    /// dev tools and exposes one AdShellApi object under two names.
    /// </summary>
    private async void webView2_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        string clientName = nameof(DevEnvX);
        webView.CoreWebView2.Settings.UserAgent = webView.CoreWebView2.Settings.UserAgent + " " + clientName;
        webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        AdShellApi shellApi = new AdShellApi(webView);
        webView.CoreWebView2.AddHostObjectToScript("shellapi", shellApi);
        webView.CoreWebView2.AddHostObjectToScript("external", shellApi);
        // Runs on every new document so page scripts can call window.external and window.shellapi
        // directly through the synchronous host-object proxies.
        await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.external = window.chrome.webview.hostObjects.sync.external; window.shellapi = window.chrome.webview.hostObjects.sync.shellapi;");
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        Handle = new WindowInteropHelper(this).Handle;
        File.WriteAllText("devenvx.handle",Handle.ToString());
        // The setup is queued so the window finishes initialising first; the message hook at the
        // end of this method is therefore attached before this body runs.
        Dispatcher.BeginInvoke(async () =>
        {
            // Without administrator rights the web server and hosts file are driven through a
            // separate helper process; with them both controllers run in-process.
            if (!new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
            {
                if (dezProcess == null)
                {
                    dezProcess = new Process();
                    await Task.Run(() =>
                    {
                        // Tries up to 100 random loopback ports in 30100..31998 (Next's upper
                        // bound is exclusive) and keeps the first that binds; the socket is closed
                        // right away so the helper can bind it.
                        for (int i = 0; i < 100; i++)
                        {
                            dezIPEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, random.Next(30100, 31999));
                            using (Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp))
                            {
                                try
                                {
                                    socket.Bind(dezIPEndPoint);
                                    socket.Close();
                                    break;
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                        }
                        try
                        {
                            // The helper gets this window's handle and the chosen port as its two
                            // arguments.
                            dezProcess.StartInfo = new ProcessStartInfo()
                            {
                                UseShellExecute = true,
                                FileName = Path.GetFullPath("DevEnvZ.exe"),
                                Arguments = $"{(long)Handle} {dezIPEndPoint.Port}",
                                WindowStyle = ProcessWindowStyle.Hidden,
                            };
                            try
                            {
                                dezProcess.Start();
                            }
                            catch
                            {
                                // A failed start nulls dezProcess so the branch below falls back
                                // to in-process controllers and shows the reduced-function
                                // warning.
                                dezProcess = null;
                            }
                            if (dezProcess != null)
                            {
#pragma warning disable CS0612 // 类型或成员已过时
                                // Three separate TCP clients to the same endpoint, one foreground
                                // and one background web server controller plus the hosts manager.
                                ApaCtlClient = new ServiceWire.TcpIp.TcpClient<IApacheHttpdController>(new ServiceWire.TcpIp.TcpEndPoint(dezIPEndPoint, 2500)).Proxy;
                                ApaCtlBackgroundClient = new ServiceWire.TcpIp.TcpClient<IApacheHttpdController>(new ServiceWire.TcpIp.TcpEndPoint(dezIPEndPoint, 2500)).Proxy;
                                HostsManager = new ServiceWire.TcpIp.TcpClient<IHostsManager>(new ServiceWire.TcpIp.TcpEndPoint(dezIPEndPoint, 2500)).Proxy;
#pragma warning restore CS0612 // 类型或成员已过时
                            }
                            else
                            {
                                ApaCtlClient = new ApacheHttpdController();
                                ApaCtlBackgroundClient = ApaCtlClient;
                                HostsManager = new HostsManager();
                                Dispatcher.Invoke(() =>
                                {
                                    funcLackWarningStack.Visibility = Visibility.Visible;
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.Error($"dez start error:{e}");
                        }
                    });
                }
            }
            else
            {
                ApaCtlClient = new ApacheHttpdController();
                ApaCtlBackgroundClient = ApaCtlClient;
                HostsManager = new HostsManager();
            }
            // Panes must exist before UpdatePanes calls Ready on them and before the saved
            // selection is restored below.
            foreach (var item in cbbPlatform.Items)
            {
                AddPane((item as ComboBoxItem).Tag as string);
            }
            if (ApaCtlClient != null)
            {
                ApaCtlClient.Init(Path.GetFullPath("../apache24/bin/httpd.exe"), "ApacheHTTPServer");
                ApaCtlBackgroundClient.Init(Path.GetFullPath("../apache24/bin/httpd.exe"), "ApacheHTTPServer");
                UpdatePanes();
            }
            else
            {
                // Reached only when the remote setup above threw before assigning ApaCtlClient; it
                // retries the proxies once and fills whatever is still null with in-process
                // controllers.
                await Task.Run(() =>
                {
                    try
                    {
#pragma warning disable CS0612 // 类型或成员已过时
                        ApaCtlClient = new ServiceWire.TcpIp.TcpClient<IApacheHttpdController>(new ServiceWire.TcpIp.TcpEndPoint(dezIPEndPoint, 2500)).Proxy;
                        ApaCtlBackgroundClient = new ServiceWire.TcpIp.TcpClient<IApacheHttpdController>(new ServiceWire.TcpIp.TcpEndPoint(dezIPEndPoint, 2500)).Proxy;
                        HostsManager = new ServiceWire.TcpIp.TcpClient<IHostsManager>(new ServiceWire.TcpIp.TcpEndPoint(dezIPEndPoint, 2500)).Proxy;
#pragma warning restore CS0612 // 类型或成员已过时
                    }
                    catch (Exception e)
                    {
                        App.Log.Error($"try2 Create ApaCtlClient error:{e}");
                        Dispatcher.Invoke(() =>
                        {
                            funcLackWarningStack.Visibility = Visibility.Visible;
                        });
                    }
                    if (ApaCtlClient == null)
                    {
                        ApaCtlClient = new ApacheHttpdController();
                        ApaCtlBackgroundClient = ApaCtlClient;
                    }
                    if (HostsManager == null)
                    {
                        HostsManager = new HostsManager();
                    }
                    ApaCtlClient.Init(Path.GetFullPath("../apache24/bin/httpd.exe"), "ApacheHTTPServer");
                    ApaCtlBackgroundClient.Init(Path.GetFullPath("../apache24/bin/httpd.exe"), "ApacheHTTPServer");
                    // The Init calls run on the worker thread, but the panes are UI elements, so
                    // UpdatePanes is marshalled back.
                    Dispatcher.Invoke(() =>
                    {
                        UpdatePanes();
                    });
                });
            }

            // First run defaults to PHP; the comparison below uses the visible item text, the same
            // value SelectedLangText returns.
            if (settings.selectedLang == null)
            {
                settings.selectedLang = "PHP";
            }
            foreach (ComboBoxItem item in cbbPlatform.Items)
            {
                string langId = (((item.Content as StackPanel)!.Children[1] as TextBlock)!).Text;
                if (settings.selectedLang == langId)
                {
                    // Setting SelectedItem raises cbbPlatform_SelectionChanged, which shows the
                    // matching pane.
                    cbbPlatform.SelectedItem = item;
                }
            }

            // Database servers are started only when their own auto-start flag is set, independent
            // of disableProjectAutoStart.
            var localEnvVar = LocalEnvVar.Load();
            if (settings.mySQLAutoStart)
            {
                MySQL.Start(localEnvVar.MySQLPath, settings.showMySQLConsole);
            }
            if (settings.dbServers["pgsql"].autoStart)
            {
                PostgreSQL.Start(localEnvVar.PgSQLPath);
            }
            if (settings.dbServers["mongodb"].autoStart)
            {
                MongoDB.Start(localEnvVar.MongodbPath);
            }
            if (settings.dbServers["redis"].autoStart)
            {
                 Redis.Start(localEnvVar.RedisPath);
            }
        });

        // Routes native messages for this handle to WndProc.
        HwndSource.FromHwnd(Handle).AddHook(new HwndSourceHook(WndProc));
    }

    /// <summary>
    /// Calls Ready on every pane, then, unless auto-start is off, starts saved projects. PHP
    /// projects share one server: each auto-start project is marked Running and StartServer runs
    /// once if at least one was marked. Other panes start each auto-start project on its own.
    /// </summary>
    private void UpdatePanes()
    {
        foreach (var item in formDict)
        {
            item.Value.Ready();
        }
        if (!settings.disableProjectAutoStart)
        {
            foreach (var item in formDict)
            {
                if (item.Value is PHPControlPane)
                {
                    int autoStartCnt = 0;
                    foreach (ProjectListBoxItem pitem in item.Value.GetProjectListBoxItems())
                    {
                        if (pitem.Info.AutoStart)
                        {
                            pitem.Info.Running = true;
                            autoStartCnt += 1;
                        }
                    }

                    if (autoStartCnt > 0)
                    {
                        item.Value.StartServer();
                    }
                }
                else
                {
                    foreach (ProjectListBoxItem pitem in item.Value.GetProjectListBoxItems())
                    {
                        if (pitem.Info.AutoStart)
                        {
                            item.Value.StartProjectServe(pitem);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts the AriaNg server and slides the window to 80 pixels left of the work area's right
    /// edge over 0.3 s.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        AriaNgServer.Server.Instance.Start();

        DoubleAnimation doubleAnimation = new DoubleAnimation();
        doubleAnimation.BeginTime = TimeSpan.FromMilliseconds(1);
        doubleAnimation.Duration = new Duration(TimeSpan.FromSeconds(0.3));
        doubleAnimation.From = this.Left;
        doubleAnimation.To = SystemParameters.WorkArea.Width - this.Width - 80;
        doubleAnimation.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
        // With FillBehavior.Stop the animated value is dropped at the end, so the Completed
        // handler writes the final Left itself; a 1920 wide work area and 400 wide window give
        // Left = 1440.
        doubleAnimation.FillBehavior = FillBehavior.Stop;
        EventHandler? onCompleted = null;
        onCompleted = (sender1, e1) =>
        {
            // The handler unhooks itself so it runs only once.
            doubleAnimation.Completed -= onCompleted;
            this.Left = SystemParameters.WorkArea.Width - this.Width - 80;
        };
        doubleAnimation.Completed += onCompleted;
        this.BeginAnimation(Window.LeftProperty, doubleAnimation);
    }

    /// <summary>
    /// Message 66666 brings the window back like the tray "show" action; every message is left
    /// unhandled so normal processing continues.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 66666)
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Looks up the same uninstall key in the 64-bit machine view, the 32-bit WOW6432Node machine
    /// view, then the current user's hive; the first InstallLocation found is returned, or null if
    /// none has it.
    /// </summary>
    private static string GetVSCodeInstallPath()
    {
        string registryKeyPath1 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{771FD6B0-FA20-440A-A002-3B3BAC16DC50}_is1";
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKeyPath1))
        {
            if (key != null)
            {
                object installPath = key.GetValue("InstallLocation");
                if (installPath != null)
                {
                    return installPath.ToString();
                }
            }
        }

        string registryKeyPath2 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{771FD6B0-FA20-440A-A002-3B3BAC16DC50}_is1";
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKeyPath2))
        {
            if (key != null)
            {
                object installPath = key.GetValue("InstallLocation");
                if (installPath != null)
                {
                    return installPath.ToString();
                }
            }
        }

        string registryKeyPath3 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{771FD6B0-FA20-440A-A002-3B3BAC16DC50}_is1";
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryKeyPath3))
        {
            if (key != null)
            {
                object installPath = key.GetValue("InstallLocation");
                if (installPath != null)
                {
                    return installPath.ToString();
                }
            }
        }

        return null; // Visual Studio Code的安装路径未找到
    }

    /// <summary>
    /// True if any of four year-named install folders exists under %ProgramFiles%; only folder
    /// presence is checked.
    /// </summary>
    private static bool CheckVisualStudioExists()
    {
        string vs2022InstallPath = Environment.ExpandEnvironmentVariables("%ProgramFiles%\\Microsoft Visual Studio\\2022");
        string vs2019InstallPath = Environment.ExpandEnvironmentVariables("%ProgramFiles%\\Microsoft Visual Studio\\2019");
        string vs2017InstallPath = Environment.ExpandEnvironmentVariables("%ProgramFiles%\\Microsoft Visual Studio\\2017");
        string vs2015InstallPath = Environment.ExpandEnvironmentVariables("%ProgramFiles%\\Microsoft Visual Studio\\2015");

        bool vs2022Exists = Directory.Exists(vs2022InstallPath);
        bool vs2019Exists = Directory.Exists(vs2019InstallPath);
        bool vs2017Exists = Directory.Exists(vs2017InstallPath);
        bool vs2015Exists = Directory.Exists(vs2015InstallPath);

        return vs2022Exists || vs2019Exists || vs2017Exists || vs2015Exists;
    }

    /// <summary>
    /// Hides every pane and shows the one keyed by the selected item's Tag; the selection is saved
    /// by its display text and only when it changed, so restoring the saved item at startup does
    /// not write settings again.
    /// </summary>
    private void cbbPlatform_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        string curLangVal = (cbbPlatform.SelectedItem as ComboBoxItem).Tag as string;

        foreach (var item in formDict)
        {
            item.Value.Visibility = Visibility.Collapsed;
        }
        if (formDict.ContainsKey(curLangVal))
        {
            formDict[curLangVal].Visibility = Visibility.Visible;
        }
        if (settings.selectedLang != SelectedLangText)
        {
            settings.selectedLang = SelectedLangText;
            settings.Save();
        }
    }

    public void ShowEnvVarDialog(Window owner)
    {
        Window dialog = new EnvVarDialog();
        dialog.Owner = owner;
        dialog.ShowDialog();
    }

    private void btnEnvVar_Click(object sender, RoutedEventArgs e)
    {
        ShowEnvVarDialog(this);
    }

    /// <summary>
    /// Creates the per-language work folder if missing and opens a console there with the local
    /// environment variables; the returned task is discarded.
    /// </summary>
    private void btnConsole_Click(object sender, RoutedEventArgs e)
    {
        string workDir = settings.workBaseDir + "/" + SelectedLangText;
        Directory.CreateDirectory(workDir);
        _ = LocalEnvVar.ExecCmd(false, LocalEnvVar.Load(), workDir);
    }

    private void notifyIcon_Click(object sender, RoutedEventArgs e)
    {
    }

    private void notifyIcon_MouseDoubleClick(object sender, RoutedEventArgs e)
    {
        NotifyIcon_ShowWindow(null, null);
    }

    /// <summary>
    /// Minimises first and hides 200 ms later, so the window leaves the taskbar after the minimise.
    /// </summary>
    private async void NotifyIcon_HideWindow(object? sender, RoutedEventArgs? e)
    {
        WindowState = System.Windows.WindowState.Minimized;
        await Task.Delay(200);
        Hide();
    }

    /// <summary>
    /// Sets ForceClosed before Close so Window_Closing runs the full shutdown instead of hiding.
    /// </summary>
    private void NotifyIcon_CloseWindow(object sender, RoutedEventArgs e)
    {
        ForceClosed = true;
        xdeskWindow?.Close();
        Close();
    }
    private void MenuItem_LiveDraw(object sender, RoutedEventArgs e)
    {
        Process.Start(Path.GetFullPath("../apps/livedraw/livedraw.exe"));
    }
    private void NotifyIcon_ShowWindow(object? sender, RoutedEventArgs? e)
    {
        Show();
        if (WindowState == System.Windows.WindowState.Minimized)
        {
            WindowState = System.Windows.WindowState.Normal;
        }
        Activate();
    }

    /// <summary>
    /// A plain close is turned into hide-to-tray. A forced close stops the AriaNg server, closes
    /// child windows and the tray icon, removes every project domain from hosts, ends the helper
    /// process and shuts aria2 down over RPC.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!ForceClosed)
        {
            e.Cancel = true;
            NotifyIcon_HideWindow(null, null);
            return;
        }

        AriaNgServer.Server.Instance?.Stop();

        xdeskWindow?.Close();
        aiLibWindow?.Close();
        aria2Downloader?.Close();
        notifyIcon.Dispose();
        List<string> rmvHosts = new List<string>();
        foreach (var item in formDict)
        {
            foreach (var proj in item.Value.GetProjects())
            {
                string domain = proj.EffectiveDomainName;
                rmvHosts.Add(domain);
            }
        }
        // Removal happens for all projects, running or not, since any of them may have been added
        // while hosts mapping was on.
        HostsManager?.RemoveEntry(rmvHosts.ToArray());
        try
        {
            // Kill can throw if the process has already exited; the error is ignored so shutdown
            // continues.
            dezProcess?.Kill();
        }
        catch
        {
        }
        if (aria2Process != null)
        {
            // Asks aria2 to shut down over RPC and waits at most 6000 ms for the process to exit,
            // with a wait dialog shown meanwhile.
            PleaseWaitDialog.ShowPleaseWait(Task.WhenAll( CloseAria2(), Task.Run(()=> aria2Process?.WaitForExit(6000))));
        }
    }

    /// <summary>
    /// Refreshes the startup check mark first, then opens the context menu at the button's screen
    /// position, shifted 200 pixels left and just below the button.
    /// </summary>
    private void btnSettings_Click(object sender, RoutedEventArgs e)
    {
        btnSettings_ContextMenuOpening(sender, null);
        var element = (Button)sender;
        element.ContextMenu.PlacementTarget = element;
        var p = element.PointToScreen(new System.Windows.Point());
        element.ContextMenu.Width = 280;
        element.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Absolute;
        element.ContextMenu.PlacementRectangle = new Rect(p.X, p.Y, 0, 0);
        element.ContextMenu.HorizontalOffset = -200;
        element.ContextMenu.VerticalOffset = element.Height - 6;
        element.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// With the external desktop app installed, one of two executables under the parent folder is
    /// started with --hideSidebar, chosen by whether 3rdLib.path exists; otherwise the single
    /// built-in desk window is shown, restored and focused.
    /// </summary>
    private void btnSoftMgr_Click(object sender, RoutedEventArgs e)
    {
        if (File.Exists("../Streaming/CyvaVia.exe"))
        {
            if (File.Exists("../Streaming/3rdLib.path"))
            {
                Process proc = new Process();
                proc.StartInfo.FileName = Path.GetFullPath("../Streaming/CyvaVia.exe");
                proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(proc.StartInfo.FileName);
                proc.StartInfo.Arguments = "--hideSidebar";
                proc.Start();
            }
            else
            {
                Process proc = new Process();
                proc.StartInfo.FileName = Path.GetFullPath("../StarCat.exe");
                proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(proc.StartInfo.FileName);
                proc.StartInfo.Arguments = "--hideSidebar";
                proc.Start();
            }
            return;
        }
        if (xdeskWindow == null)
        {
            xdeskWindow = new GeekDeskWindow();
            xdeskWindow.Closed += XdeskWindow_Closed;
        }
        xdeskWindow.Show();
        if (xdeskWindow.WindowState == WindowState.Minimized)
        {
            xdeskWindow.WindowState = WindowState.Normal;
        }
        xdeskWindow.Activate();
    }
    /// <summary>
    /// Clearing the reference makes the next click create a fresh window instead of showing a
    /// closed one.
    /// </summary>
    private void XdeskWindow_Closed(object sender, EventArgs e)
    {
        xdeskWindow.Closed -= XdeskWindow_Closed;
        xdeskWindow = null;
    }

    private void NotifyIcon_ShowDeskWindow(object sender, RoutedEventArgs e)
    {
        btnSoftMgr_Click(null, null);
    }

    private void TopMost_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        Topmost = !Topmost;
        (sender as MenuItem).IsChecked = Topmost;

        settings.topmost = Topmost;
        settings.Save();
    }
    /// <summary>
    /// Writes or deletes a value named after the app under the current user's Run key; deleting a
    /// missing value is allowed by the false argument.
    /// </summary>
    public static void StartupAtOSLogin(bool enable)
    {
        RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
        if (enable)
        {
            string startPath = Assembly.GetExecutingAssembly().Location;
            rk.SetValue(nameof(DevEnvX), startPath);
        }
        else
        {
            rk.DeleteValue(nameof(DevEnvX), false);
        }
        rk.Close();
    }

    /// <summary>
    /// Registers or unregisters exeName to run at login and reports success; any exception gives
    /// false. On enable the value is rewritten only when it differs from the current executable
    /// path.
    /// </summary>
    public static bool SetSelfStarting(bool started, string exeName)
    {
        RegistryKey rk = null;
        try
        {
            string ExecutablePath = System.Windows.Forms.Application.ExecutablePath;
            rk = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (rk == null)
            {
                rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
            }

            if (started == true)
            {
                try
                {
                    // A missing value comes back as the default -1, whose text "-1" tells "absent"
                    // from "stale path" below.
                    var val = rk.GetValue(exeName, -1);
                    if (!val.ToString().Equals(ExecutablePath))
                    {
                        if (!val.ToString().Equals("-1"))
                            rk.DeleteValue(exeName);

                        rk.SetValue(exeName, ExecutablePath);
                    }
                    else
                    {
                        //重复值不需要去写
                    }
                    rk.Close();
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                try
                {
                    rk.DeleteValue(exeName);
                    rk.Close();
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            if (rk != null) rk.Close();
            return false;
        }
    }

    /// <summary>
    /// The menu check mark shows registered as soon as the value exists, whatever path it holds.
    /// </summary>
    public static bool IsStartupAtOSLogin()
    {
        using RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
        return rk.GetValue(nameof(DevEnvX)) != null;
    }

    /// <summary>
    /// Flips the check mark from its current state; the mark changes even if SetSelfStarting
    /// returned false.
    /// </summary>
    private void StartupAtOSLogin_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        var check = !(sender as MenuItem).IsChecked;
        SetSelfStarting(check, nameof(DevEnvX));
        (sender as MenuItem).IsChecked = check;
    }

    private void btnSettings_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        StartupAtOSLoginMenuItem.IsChecked = IsStartupAtOSLogin();
    }

    private void envVarSettings_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        Window dialog = new EnvVarDialog();
        dialog.Owner = this;
        dialog.ShowDialog();
    }

    private void btnAiFavorites_Click(object sender, RoutedEventArgs e)
    {
        NotifyIcon_ShowAiLibrary(null, null);
    }

    /// <summary>
    /// Starts aria2 if it is not running yet, then reuses the one downloader window or opens a new
    /// one.
    /// </summary>
    private void moreTools_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (aria2Process==null)
        {
            StartAria2();
        }
        if(aria2Downloader != null)
        {
            aria2Downloader.Activate();
            return;
        }
        aria2Downloader = new AriaNgWindow();
        aria2Downloader.Closed += Aria2Downloader_Closed;
        aria2Downloader.Show();
    }

    private void Aria2Downloader_Closed(object sender, EventArgs e)
    {
        aria2Downloader.Closed -= Aria2Downloader_Closed;
        aria2Downloader = null;
    }
    private void workDirSettings_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        WorkDirSettingsDialog dialog = new WorkDirSettingsDialog(settings);
        dialog.Owner = this;
        dialog.ShowDialog();
    }

    private void openWorkDir_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(Path.GetFullPath(settings.workBaseDir));
    }

    private void databaseMgr_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        Window dialog = new DatabaseMgrDialog();
        dialog.Owner = this;
        dialog.ShowDialog();
    }

    /// <summary>
    /// Stored only; the flag is read by UpdatePanes at the next startup.
    /// </summary>
    private void disableProjectAutostart_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        (sender as MenuItem).IsChecked = !(sender as MenuItem).IsChecked;
        settings.disableProjectAutoStart = (sender as MenuItem).IsChecked;
        settings.Save();
    }

    private void HostsMapping_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        (sender as MenuItem).IsChecked = !(sender as MenuItem).IsChecked;

        settings.hostsMapping = (sender as MenuItem).IsChecked;
        settings.Save();

        if (settings.hostsMapping)
        {
            List<string> hostsList = new List<string>();
            foreach (var pair in formDict)
            {
                foreach (var proItem in pair.Value.GetProjects())
                {
                    if (!proItem.Running)
                        continue;

                    string domain = proItem.EffectiveDomainName;
                    hostsList.Add(domain);
                }
            }
            HostsManager.AddEntry("127.0.0.1", hostsList.ToArray());
        }
        else
        {
            List<string> hostsList = new List<string>();
            foreach (var pair in formDict)
            {
                foreach (var proItem in pair.Value.GetProjects())
                {
                    string domain = proItem.EffectiveDomainName;
                    hostsList.Add(domain);
                }
            }
            HostsManager.RemoveEntry(hostsList.ToArray());
        }
    }

    /// <summary>
    /// Keeps one library window, created on first use and restored and activated on later calls.
    /// </summary>
    private void NotifyIcon_ShowAiLibrary(object sender, RoutedEventArgs e)
    {
        if (aiLibWindow == null)
        {
            aiLibWindow = new AiLibraryWindow();
            aiLibWindow.Closed += aiLibWindow_Closed;
        }
        aiLibWindow.Show();
        if (aiLibWindow.WindowState == WindowState.Minimized)
        {
            aiLibWindow.WindowState = WindowState.Normal;
        }
        aiLibWindow.Activate();
    }

    private void aiLibWindow_Closed(object sender, EventArgs e)
    {
        aiLibWindow.Closed -= aiLibWindow_Closed;
        aiLibWindow = null;
    }

    private void Window_Closed(object sender, EventArgs e)
    {
    }

    private void openSelfDir_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "../"));
    }

    private void shareSoft_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText("http://www.vendor-portal.example/home/download");
            MessageBox.Show("下载地址已复制到剪切板，快去粘贴给你的朋友吧！");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    private void funcLackWarningClose_Click(object sender, RoutedEventArgs e)
    {
        funcLackWarningStack.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rewrites the aria2 config with the fixed RPC port, download folder, shared session file for
    /// input and save, and a new random RPC secret, then saves it.
    /// </summary>
    private Aria2ConfFile AdjustAria2Conf()
    {
        Aria2ConfFile conf = new Aria2ConfFile("../apps/aria2/aria2.conf");
        conf.SetValue("rpc-listen-port", Aria2RpcSrvPort.ToString());
        conf.SetValue("dir", Path.GetFullPath("../downloads"));
        string session = Path.GetFullPath("../apps/aria2/aria2.session");
        conf.SetValue("input-file", session);
        conf.SetValue("save-session", session);

        Aria2RpcSecret = Guid.NewGuid().ToString();
        conf.SetValue("rpc-secret", Aria2RpcSecret);

        conf.Save();
        return conf;
    }
    /// <summary>
    /// Launches aria2 from its folder with the config written above and adds the process to Job;
    /// any failure is only logged.
    /// </summary>
    internal async void StartAria2()
    {
        try
        {
            var conf = AdjustAria2Conf();

            string startUpPath = AppDomain.CurrentDomain.BaseDirectory + "../apps/aria2/";
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = startUpPath + "aria2c.exe";
            startInfo.Arguments = $"--conf-path=aria2.conf";
            startInfo.WorkingDirectory = startUpPath;
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            aria2Process = Process.Start(startInfo);
            Job.AddProcess(aria2Process);

            // After 3 s the secret is blanked in the file; the running process keeps what it
            // loaded, and RPC calls still send Aria2RpcSecret from memory.
            await Task.Delay(3000);

            conf.SetValue("rpc-secret", "");
            conf.Save();
        }
        catch (Exception e)
        {
            App.Log.Error($"aria2 start error:{e}");
        }
    }

    /// <summary>
    /// Queues one URI on the running aria2 through JSON-RPC; a download folder is sent only when
    /// given, otherwise aria2 uses the dir from its config. Errors are shown in a message box.
    /// </summary>
    public async void Aria2Download(string uri, string? downloadPath = null)
    {
        try
        {
            var client = $"http://127.0.0.1:{Aria2RpcSrvPort}/jsonrpc";
            using var httpClient = new HttpClient();
            var rpc = new Aria2NetClient(client, Aria2RpcSecret, httpClient);

            Dictionary<string, object> options = new();
            if(downloadPath != null)
            {
                options.Add("dir", downloadPath);
            }
            
            await rpc.AddUriAsync(new string[] { uri },options);
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message);
        }
    }
    /// <summary>
    /// Sends the RPC shutdown; true if the call succeeded, false on any exception such as aria2 not
    /// listening.
    /// </summary>
    public async Task<bool> CloseAria2()
    {
        try
        {
            var client = $"http://127.0.0.1:{Aria2RpcSrvPort}/jsonrpc";
            var httpClient = new HttpClient();
            var rpc = new Aria2NetClient(client, Aria2RpcSecret, httpClient);
            await rpc.ShutdownAsync();
            httpClient.Dispose();
            return true;
        }
        catch (Exception)
        {
        }
        return false;
    }

    private void NotifyIcon_Aria2NgWindow(object sender, RoutedEventArgs e)
    {
        moreTools_MenuItem_Click(null, null);
    }
    /// <summary>
    /// Runs the helper app if its executable exists; otherwise installs it from the app list URL
    /// and runs it after extraction.
    /// </summary>
    private void fastGithub_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(Path.GetFullPath("../apps/fastgithub/fastgithub.ui.exe")))
        {
            var url = extendAppInfos?.Where(item => item.name == "FastGithub")?.FirstOrDefault()?.url;
            if (url != null)
            {
                StartSetupApps(fastGithubMenuItem, "FastGithub", url, () =>
                {
                    startFastGithubGUIApp();
                }, true, "apps");
            }
            else
            {
                MessageBox.Show("抱歉，未找到 FastGithub 下载地址");
            }
        }
        else
        {
            startFastGithubGUIApp();
        }
    }
    
    internal static void startFastGithubGUIApp()
    {
        try
        {
            Process proc = new Process();
            proc.StartInfo.FileName = Path.GetFullPath("../apps/fastgithub/fastgithub.ui.exe");
            proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(proc.StartInfo.FileName);
            proc.Start();
        }
        catch (Exception e)
        {
            MessageBox.Show($"启动失败：{e.Message}");
        }
    }

    /// <summary>
    /// Downloads an archive with aria2c, extracts it with 7z and runs callback on the UI thread.
    /// The appName guard, the optional prompt and the disabled button stay in place until the
    /// background work ends.
    /// </summary>
    public async void StartSetupApps(UIElement button, string appName, string downloadUrl, Action callback, bool queryDownload = true, string dest = "apps")
    {
        if (downloadTasks.Contains(appName))
        {
            MessageBox.Show(appName + " 正在安装中。");
            return;
        }
        if (queryDownload && MessageBox.Show("尚未安装 " + appName + "! 是否下载安装？", "是否下载安装", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
        {
            return;
        }
        if (button != null)
        {
            button.IsEnabled = false;
        }
        downloadTasks.Add(appName);
        await Task.Run(() =>
        {
            // The file name is the URL's last segment, decoded, so ".../my%20tool.7z" is saved and
            // later deleted as "my tool.7z" in ../apps.
            var file = downloadUrl.Substring(downloadUrl.LastIndexOf("/") + 1);
            file = WebUtility.UrlDecode(file);
            ProcessStartInfo downloadInfo = new ProcessStartInfo()
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + "../apps/",
                FileName = AppDomain.CurrentDomain.BaseDirectory + "../apps/aria2/aria2c.exe",
                Arguments = $"\"{downloadUrl.Replace("\"", "%22")}\" --allow-overwrite=true --auto-file-renaming=false"
            };
            // This aria2c run is a separate one-shot process, not the RPC instance, working in
            // ../apps so the archive lands there.
            Process.Start(downloadInfo).WaitForExit();

            ProcessStartInfo extractInfo = new ProcessStartInfo()
            {
                WorkingDirectory = dest != null ? Path.GetFullPath("../" + dest + "/") : Path.GetFullPath("../"),
                FileName = AppDomain.CurrentDomain.BaseDirectory + "../apps/7z/7z.exe",
            };
            string archivePath = Path.GetFullPath("../apps/" + file);
            extractInfo.Arguments = $"x \"{archivePath.Replace("\"", "")}\" -o.\\ -aoa";
            Process.Start(extractInfo).WaitForExit();
            // Waits a second after extraction before deleting the archive.
            Thread.Sleep(1000);
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "../apps/" + file);

            Dispatcher.Invoke(() => {
                callback?.Invoke();
            });
        });
        // Runs after the awaited task, back on the UI thread, so the guard and button are restored
        // there.
        downloadTasks.Remove(appName);
        if (button != null)
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// After confirmation, installs the desktop upgrade when its executable is missing; the
    /// callback relabels the desk button, hides this menu entry and opens the new app, and is
    /// skipped if the executable still is not there.
    /// </summary>
    private void XDestToCatDesk_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("星际喵桌面是在小桌面的基础上集成了远程桌面等功能的软件，是否升级？", "升级至喵桌面", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
        {
            return;
        }
        if (!File.Exists(Path.GetFullPath("../streaming/cyvavia.exe")))
        {
            var url = extendAppInfos?.Where(item => item.name == "StarCat")?.FirstOrDefault()?.url;
            if (url != null)
            {
                StartSetupApps(xdestToCatDesk, "StarCat", url, () =>
                {
                    if (File.Exists("../Streaming/CyvaVia.exe"))
                    {
                        btnSoftMgr.Content = "喵桌面";
                        xdestToCatDesk.Visibility = Visibility.Collapsed;
                        btnSoftMgr_Click(null, null);
                    }

                }, false, null);
            }
            else
            {
                MessageBox.Show("抱歉，未找到 StarCat 下载地址");
            }
        }
    }

    private void useInnerWebBrowserMenuItem_MenuItem_Click(object sender, RoutedEventArgs e)
    {
        useInnerWebBrowserMenuItem.IsChecked = !useInnerWebBrowserMenuItem.IsChecked;
        settings.useInnerWebBrowser = useInnerWebBrowserMenuItem.IsChecked;
        settings.Save();
    }

    private string? todoAppUid;
    private Process? todoAppProcess;

    public void StartTodoApp2(ProjectInfo projInfo)
    {
        Task.Run(StartTodoAppImpl);

        void StartTodoAppImpl()
        {
            if (!File.Exists("../apps/todoapp2/todoapp2.exe"))
            {
                var url = extendAppInfos?.Where(item => item.name == "TodoApp2")?.FirstOrDefault();
                Dispatcher.Invoke(() =>
                {
                    if (url == null)
                    {
                        MessageBox.Show("抱歉，未找到 TodoApp2 下载地址");
                        return;
                    }
                    Current.StartSetupApps(null, url.name, url.url, () =>
                    {
                        StartTodoAppImpl();
                    }, true, "apps");
                });
            }
            else
            {
                // Same project and process still alive: the executable is started again with this
                // window's handle and the config is left as it is.
                if (todoAppUid == projInfo.Uid && todoAppProcess != null && !todoAppProcess.HasExited)
                {
                    Process.Start(Path.GetFullPath("../apps/todoapp2/todoapp2.exe"), ((long)Handle).ToString());
                }
                else
                {
                    try
                    {
                        // A different project needs a new config, so any running instance is
                        // stopped first, waiting up to 3 s; errors are ignored.
                        if (todoAppProcess != null && !todoAppProcess.HasExited)
                        {
                            todoAppProcess.Kill();
                            todoAppProcess.WaitForExit(3000);
                        }
                    }
                    catch
                    {
                    }
                    var filePath = "../apps/todoapp2/todoapp2.dll.config";
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(filePath);
                    XmlNode pathNode = xmlDocument.SelectSingleNode("//configuration/appSettings/add[@key='DatabaseDirectoryPath']");
                    XmlNode fileNode = xmlDocument.SelectSingleNode("//configuration/appSettings/add[@key='DatabaseFileName']");

                    if (pathNode != null && fileNode != null)
                    {
                        pathNode.Attributes["value"].Value = Path.GetFullPath("../TODO");
                        fileNode.Attributes["value"].Value = projInfo.Uid;
                        xmlDocument.Save(filePath);
                        Console.WriteLine("XML 配置文件已更新！");
                    }
                    else
                    {
                        Console.WriteLine("未找到配置节点！");
                    }
                    todoAppUid = projInfo.Uid;
                    todoAppProcess = Process.Start(Path.GetFullPath("../apps/todoapp2/todoapp2.exe"), ((long)Handle).ToString());
                    Job.AddProcess(todoAppProcess);
                }
            }
        }
    }

    public void CloseTodoApp2(string uid)
    {
        if (uid != todoAppUid)
            return;
        try
        {
            if (todoAppProcess != null && !todoAppProcess.HasExited)
            {
                todoAppProcess.Kill();
                todoAppProcess.WaitForExit(3000);
            }
        }
        catch
        {
        }
    }
}
