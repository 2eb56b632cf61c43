using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DevEnvX.Dialogs;
using DevEnvX.Panes;
using HandyControl.Controls;
using HandyControl.Data;
using Newtonsoft.Json;
using Clipboard = System.Windows.Clipboard;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = HandyControl.Controls.MessageBox;

namespace DevEnvX.Views
{
    public partial class PhpServerView
    {
        /// <summary>
        /// Both properties read straight from starterConfig, so they are only meaningful after Init
        /// has loaded it; before that starterConfig is null.
        /// </summary>
        public int ListenPort { get => starterConfig.apacheListenPort; }
        public bool DefaultPortEnabled { get => starterConfig.apacheListenEnabled; }

        /// <summary>
        /// Settings for the Apache starter, kept as JSON. Newtonsoft.Json serializes the public
        /// instance fields, and the JsonIgnore keeps FileName out of the file. The path is relative
        /// to the process working directory.
        /// </summary>
        private class PhpStarterConfig
        {
            [JsonIgnore]
            public static string FileName { get; } = $"config/phpstarter.config";

            /// <summary>
            /// These initial values are used when no config file exists, and also for any key
            /// missing from an existing file, because deserialization starts from a freshly
            /// constructed object.
            /// </summary>
            public bool apacheListenEnabled = false;
            public int apacheListenPort = 8080;
            public bool useApacheDebugMode = true;

            /// <summary>
            /// Load returns a default instance when the file is absent; otherwise the stored JSON
            /// overrides the defaults field by field.
            /// </summary>
            public static PhpStarterConfig Load()
            {
                if (!File.Exists(FileName))
                    return new PhpStarterConfig();
                return JsonConvert.DeserializeObject<PhpStarterConfig>(File.ReadAllText(FileName));
            }

            public void Save()
            {
                var data = JsonConvert.SerializeObject(this);
                // The config folder may not exist yet, and WriteAllText does not create it.
                // CreateDirectory does nothing when the folder is already there.
                Directory.CreateDirectory("config");
                File.WriteAllText(FileName, data);
            }
        }
        /// <summary>
        /// Loaded in Init. The toggle and port handlers write back into this same instance.
        /// </summary>
        private PhpStarterConfig starterConfig;
        /// <summary>
        /// Starts as true so that handlers fired while the controls are built or filled in Init
        /// return early. Otherwise they would overwrite the saved file with control defaults, or
        /// touch a starterConfig that is still null.
        /// </summary>
        private bool starterConfigLoading = true;
        /// <summary>
        /// True only while LoadPhpConfig pushes php.ini values into the PHP toggles, so their
        /// handlers don't write the values straight back.
        /// </summary>
        private bool phpConfigLoading = false;
        /// <summary>
        /// Maps each project that uses a custom starter to the process launched for it. Entries are
        /// added in StartServer2 and removed by CustomServerProcess_Exited or StartProjectServe. A
        /// key that is present with a live process stops StartServer2 from launching a second copy.
        /// </summary>
        private Dictionary<ProjectInfo, Process> customServerProcesses = new Dictionary<ProjectInfo, Process>();

        /// <summary>
        /// Assigned only by Init. Every method here that updates the pane's label or walks
        /// listMyProjects depends on Init having run.
        /// </summary>
        private DevEnvX.Panes.PHPControlPane controlPane { get; set; }
        /// <summary>
        /// On the UI thread this returns ApaCtlClient. Anywhere else, VerifyAccess throws
        /// InvalidOperationException and ApaCtlBackgroundClient is returned instead. The Task.Run
        /// lambdas in StartServer2, StopServer and apacheAsService_Checked read this property
        /// inside the task, so they get ApaCtlBackgroundClient.
        /// </summary>
        private ApaCtlLib.IApacheHttpdController ApaCtlClient
        {
            get
            {
                try
                {
                    Dispatcher.VerifyAccess();
                    return MainWindow.Current.ApaCtlClient;
                }
                catch (InvalidOperationException)
                {
                    return MainWindow.Current.ApaCtlBackgroundClient;
                }
            }
        }

        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so IsRunning resolves ApaCtlClient to
        /// the UI-thread client there.
        /// </summary>
        System.Windows.Threading.DispatcherTimer watchTimer = new System.Windows.Threading.DispatcherTimer();

        public PhpServerView()
        {
            InitializeComponent();

            // The extension editor stays hidden until btnPhpConfigExt_Click fills it and shows it.
            phpExtConfigBox.Visibility = Visibility.Hidden;

            watchTimer.Tick += WatchTimer_Tick;
            // The state label is refreshed once a second. The optimistic labels set in
            // StartServer2 and StopServer are corrected on the next tick.
            watchTimer.Interval = TimeSpan.FromSeconds(1);
            watchTimer.Start();

        }

        private void WatchTimer_Tick(object? sender, EventArgs e)
        {
            // Each tick queries the controller through IsRunning, so the label shows the real
            // state, whether Apache runs as a service or as a plain httpd process.
            controlPane.tblApacheState.Text = IsRunning ? "(已运行)" : "(未运行)";
        }

        internal void Init(PHPControlPane controlPane)
        {
            this.controlPane = controlPane;
            // A service that is starting or running is shown as running at once, without waiting
            // for the first timer tick.
            var svc = GetService("ApacheHTTPServer");
            if (svc != null)
            {
                if (svc.Status == ServiceControllerStatus.StartPending || svc.Status == ServiceControllerStatus.Running)
                    controlPane.tblApacheState.Text = "(已运行)";
            }
            // The flag is raised around the control assignments below. Setting IsChecked or Value
            // fires the Checked and TextChanged handlers, and the flag makes them return without
            // saving.
            starterConfigLoading = true;
            starterConfig = PhpStarterConfig.Load();
            apacheListenToggle.IsChecked = starterConfig.apacheListenEnabled;
            useApacheDebugModeToggle.IsChecked = starterConfig.useApacheDebugMode;
            txtApachePort.Value = starterConfig.apacheListenPort;

            // Setting IsChecked here fires apacheAsService_Checked. Because the service exists,
            // that handler returns before it tries to install anything.
            if (GetService("ApacheHTTPServer") != null) apacheAsService.IsChecked = true;
            starterConfigLoading = false;
        }

        public bool IsRunning
        {
            get
            {
                try
                {
                    // Apache counts as running when either the Windows service or a standalone
                    // httpd is up. Any exception from the controller is reported as not running,
                    // so the timer tick cannot throw.
                    return ApaCtlClient.IsServiceRunning() || ApaCtlClient.IsHttpdRunning();
                }
                catch
                {
                    return false;
                }
            }
        }
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            StartServer();
        }

        /// <summary>
        /// The entry in customServerProcesses is not removed here. StartProjectServe removes it
        /// itself, and in the other cases the Exited handler does it when the process ends.
        /// </summary>
        private void StopCustomServer(ProjectInfo info)
        {
            try
            {
                if (customServerProcesses.TryGetValue(info, out var p))
                {
                    if (p != null && !p.HasExited)
                    {
                        // taskkill /T ends the whole process tree, including whatever the start
                        // script spawned, and /F forces it. Killing only the top process could
                        // leave the real server alive and holding its port.
                        ProcessStartInfo startInfo = new ProcessStartInfo()
                        {
                            FileName = "taskkill",
                            Arguments = $"/F /T /PID {p.Id}",
                            CreateNoWindow = false,
                            UseShellExecute = false
                        };
                        // This blocks the calling thread until taskkill finishes. Any failure,
                        // such as a process that ended between the HasExited check and the kill,
                        // is only written to the console.
                        Process.Start(startInfo)?.WaitForExit();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private void btnStopServer_Click(object sender, RoutedEventArgs e)
        {
            // The wait dialog stays up while the Stop call runs on a pool thread.
            PleaseWaitDialog.ShowPleaseWait(StopServer());
        }

        private void CustomServerProcess_Exited(object? sender, EventArgs e)
        {
            // Exited is raised on a pool thread, and the project list and the dictionary are
            // UI-owned, so all of the work is marshalled to the dispatcher.
            Dispatcher.Invoke(() =>
            {
                // 标记自定义服务器对应的ProjectItem的运行状态为不运行
                var info = customServerProcesses.Where((item) => item.Value == sender).Select((item) => item.Key).FirstOrDefault();
                info.Running = false;
                foreach (ProjectListBoxItem item in controlPane.listMyProjects.Items)
                {
                    if (item.Info == info)
                    {
                        item.SetState(ProjectState.Stopped);
                        // Removing the entry lets the next StartServer2 launch a new process for
                        // this project.
                        customServerProcesses.Remove(item.Info);
                        break;
                    }
                }
                // The stopped state is persisted through the pane, so it survives a restart of the
                // app.
                controlPane.UpdateProjectsDbItem(info);
            });
        }

        public void WriteVirtualHost(ProjectInfo projInfo)
        {
            // Apache config paths use forward slashes, so backslashes are replaced, e.g.
            // C:\www\blog becomes C:/www/blog.
            string projLocation = projInfo.FullPath.Replace("\\", "/");
            string phpPath = Path.GetFullPath("../php/" + projInfo.LangVersion).Replace("\\", "/");
            if (phpPath.EndsWith("/"))
                phpPath = phpPath.Substring(0, phpPath.Length - 1);
            string servername = projInfo.EffectiveDomainName;
            // There is one file per project and port, e.g. project blog on port 8081 gives
            // vhosts/blog_8081.conf. StartServer2 prunes the vhosts folder by the same name
            // pattern.
            string filename = $"../apache24/conf/vhosts/{projInfo.Name}_{projInfo.Port}.conf";
            // An existing file is patched line by line, so any other hand edits survive; only a
            // missing file is written from the template.
            if (File.Exists(filename))
            {
                #region Compatibility
                var confLines = File.ReadAllLines(filename);

                // This key ends with ":", so the port is joined without a space, e.g.
                // "<VirtualHost _default_:8081>". Only a line starting with that exact prefix, or
                // its commented form, is rewritten.
                AlterConfLine(confLines, "<VirtualHost _default_:", () => projInfo.Port + ">");
                AlterConfLine(confLines, "<Directory", () => $"\"{projLocation}\">");
                AlterConfLine(confLines, "DocumentRoot", () => $"\"{projLocation}\"");
                // The patch writes DomainName, or an empty value when it is null, while the
                // template below uses EffectiveDomainName.
                AlterConfLine(confLines, "ServerName", () => projInfo.DomainName ?? "");
                AlterConfLine(confLines, "FcgidInitialEnv PHPRC", () => $"\"{phpPath}\"");
                AlterConfLine(confLines, "FcgidWrapper", () => $"\"{phpPath}/php-cgi.exe\" .php");
                File.WriteAllLines(filename, confLines);
                #endregion
            }
            else
            {
                // 项目的配置配置文件
                string vhostConfLines =
                    $"<VirtualHost *:{projInfo.Port}>\r\n" +
                    "    DocumentRoot \"" + projLocation + "\"\r\n" +
                    "    ServerName " + servername + "\r\n" +
                    "    ServerAlias \r\n" +
                    $"    FcgidInitialEnv PHPRC \"{phpPath}\"\r\n" +
                    "    AddHandler fcgid-script .php\r\n" +
                    $"    FcgidWrapper \"{phpPath}/php-cgi.exe\" .php\r\n" +
                    $"  <Directory \"{projLocation}\">\r\n" +
                    "      Options FollowSymLinks ExecCGI\r\n" +
                    "      AllowOverride All\r\n" +
                    "      #Order allow,deny\r\n" +
                    "      #Allow from all\r\n" +
                    "      Require all granted\r\n" +
                    "      DirectoryIndex index.php index.html\r\n" +
                    "  </Directory>\r\n" +
                    "  ErrorDocument 400 /error/400.html\r\n" +
                    "  ErrorDocument 403 /error/403.html\r\n" +
                    "  ErrorDocument 404 /error/404.html\r\n" +
                    "  ErrorDocument 500 /error/500.html\r\n" +
                    "  ErrorDocument 501 /error/501.html\r\n" +
                    "  ErrorDocument 502 /error/502.html\r\n" +
                    "  ErrorDocument 503 /error/503.html\r\n" +
                    "  ErrorDocument 504 /error/504.html\r\n" +
                    "  ErrorDocument 505 /error/505.html\r\n" +
                    "  ErrorDocument 506 /error/506.html\r\n" +
                    "  ErrorDocument 507 /error/507.html\r\n" +
                    "  ErrorDocument 510 /error/510.html\r\n" +
                    "</VirtualHost>\r\n";
                File.WriteAllText(filename, vhostConfLines);
            }

            // The loopback hosts entry is added only when hosts mapping is switched on in the main
            // window.
            if (MainWindow.Current.hostsMappingMenuItem.IsChecked)
            {
                MainWindow.Current.HostsManager.AddEntry("127.0.0.1", servername);
            }
        }

        /// <summary>
        /// The first line whose trimmed text starts with key is replaced as a whole, which drops
        /// its indentation and any old value. When only a commented "#key" line exists, it is
        /// rewritten uncommented, e.g. "  #DocumentRoot "C:/old"" becomes "DocumentRoot
        /// "C:/www/blog"". Keys ending in ":" get no separating space. When neither form is found,
        /// the array is left as it is and value is never invoked.
        /// </summary>
        private static void AlterConfLine(string[] confLines, string key, Func<string> value)
        {
            int line = ArrayFindIndex(confLines, key);
            if (line == -1)
                // 兼容被注释的配置
                line = ArrayFindIndex(confLines, "#" + key);
            if (line != -1)
            {
                if (!key.EndsWith(":"))
                    confLines[line] = key + " " + value.Invoke();
                else
                    confLines[line] = key + value.Invoke();
            }
        }

        /// <summary>
        /// The match is a prefix test on the trimmed line, and the first match wins. It returns -1
        /// when no line matches.
        /// </summary>
        private static int ArrayFindIndex(string[] lines, string key)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().StartsWith(key))
                    return i;
            }
            return -1;
        }

        public void StartProjectServe(ProjectInfo info)
        {
            // Running is set before the rebuild, because StartServer counts and starts projects by
            // this flag.
            info.Running = true;
            if (customServerProcesses.TryGetValue(info, out var p))
            {
                if (p != null)
                {
                    // Unsubscribing first keeps the deliberate kill from reaching
                    // CustomServerProcess_Exited. The entry is then removed here by hand, so
                    // StartServer2 launches a fresh process.
                    p.Exited -= CustomServerProcess_Exited;
                    StopCustomServer(info);
                    customServerProcesses.Remove(info);
                }
            }
            // StartServer rebuilds the config for every listed project, not only this one, and
            // starts or restarts Apache.
            StartServer();
        }

        public void StopProjectServe(ProjectInfo info)
        {
            if (customServerProcesses.TryGetValue(info, out var p))
            {
                if (p != null)
                {
                    StopCustomServer(info);
                }
            }
            // The hosts entry is removed unconditionally, whether or not the mapping option is on.
            MainWindow.Current.HostsManager.RemoveEntry(info.EffectiveDomainName);
            // StartServer's zero-project guard is bypassed, so Apache is reconfigured and
            // restarted even when this was the last running project. Running is not changed here;
            // the rebuild acts on whatever flag the caller left.
            StartServerCheck(out int customWebs, out int apaWebs);
            StartServer2(customWebs, apaWebs);
        }

        /// <summary>
        /// Only running projects whose Location folder exists are counted. For example, three
        /// running projects, where one is custom and one has a missing folder, give customWebs 1
        /// and apaWebs 1.
        /// </summary>
        private void StartServerCheck(out int customWebs, out int apaWebs)
        {
            customWebs = 0; apaWebs = 0;
            foreach (ProjectListBoxItem item in controlPane.listMyProjects.Items)
            {
                if (item.Info.Running && Directory.Exists(item.Info.Location))
                {
                    if (item.Info.UseCustomStarter) customWebs++;
                    else apaWebs++;
                }
            }
        }

        public void StartServer()
        {
            StartServerCheck(out int customWebs, out int apaWebs);

            // With no usable running project the user gets a message, and neither configs nor
            // Apache are touched.
            if (apaWebs + customWebs == 0)
            {
                System.Windows.MessageBox.Show("请至少运行一个项目。"); return;
            }

            StartServer2(customWebs, apaWebs);
        }

        /// <summary>
        /// Rebuilds the whole server setup from the project list in this order: prune stale vhost
        /// files, patch httpd.conf, launch custom starters and write a vhost plus Listen line for
        /// each Apache project, write Listen.conf, align each PHP version's extension_dir, and only
        /// then start or restart Apache. Every file is written before work() runs, so Apache loads
        /// the finished set.
        /// </summary>
        public void StartServer2(int customWebs, int apaWebs)
        {
            Directory.CreateDirectory("../apache24/conf/vhosts");
            string[] filenames = Directory.GetFiles("../apache24/conf/vhosts");
            // The listed projects' files stay, so WriteVirtualHost keeps their hand edits.
            List<string> projectNames = new List<string>();
            foreach (ProjectListBoxItem item in controlPane.listMyProjects.Items)
            {
                projectNames.Add($"{item.Info.Name}_{item.Info.Port}.conf");
            }
            // Any file in vhosts that doesn't match a listed project is deleted, which includes
            // Listen.conf; it is regenerated further down.
            foreach (var filename in filenames)
            {
                if (!projectNames.Contains(Path.GetFileName(filename)))
                {
                    File.Delete(filename);
                }
            }

            string httpdPath = "../apache24/conf/httpd.conf";
            string[] lines = File.ReadAllLines(httpdPath);
            // SRVROOT is set to the absolute apache24 folder, so the paths httpd.conf builds from
            // it point at wherever this installation lives.
            AlterConfLine(lines, "Define SRVROOT", () => {
                string phyPath = Path.GetFullPath("../apache24/").Replace("\\", "/");
                return "\"" + phyPath + "\"";
            });

            // A local function, called only at the end. It runs on the UI thread, so the
            // IsServiceRunning check and the toggle read happen there, and only Restart or Start
            // goes to a pool thread, where ApaCtlClient yields the background client.
            Task work()
            {
                if (ApaCtlClient.IsServiceRunning())
                {
                    return Task.Run(() =>
                    {
                        ApaCtlClient.Restart();
                    });
                }
                else
                {
                    // The toggle is read before Task.Run, because WPF controls can't be accessed
                    // from the pool thread. Debug mode shows the httpd console window, since
                    // createNoWindow is its negation.
                    bool isDebug = useApacheDebugModeToggle.IsChecked.Value;
                    return Task.Run(() =>
                    {
                        ApaCtlClient.Start(createNoWindow: !isDebug, isDebug, "");
                    });
                }
            }

            // The global ServerName and Listen lines are commented out, and their values dropped,
            // because ports now come from Listen.conf. Only the first match of each is changed.
            int serverNameLine = ArrayFindIndex(lines, "ServerName");
            if (serverNameLine != -1)
                lines[serverNameLine] = "#ServerName";
            int listenLine = ArrayFindIndex(lines, "Listen");
            if (listenLine != -1)
                lines[listenLine] = "#Listen";
            File.WriteAllLines(httpdPath, lines);

            StringBuilder listenConf = new StringBuilder();
            // Collects ports already given a Listen line, so each port appears once in
            // Listen.conf.
            List<int> ports = new List<int>();
            foreach (ProjectListBoxItem item in controlPane.listMyProjects.Items)
            {
                ProjectInfo projInfo = item.Info;
                if (projInfo.Running)
                {
                    if (projInfo.UseCustomStarter)
                    {
                        // A project with a custom starter is not served by Apache, so any vhost
                        // file left over for it is removed. Errors are ignored.
                        try { File.Delete($"../apache24/conf/vhosts/{projInfo.Name}_{projInfo.Port}.conf"); } catch { }
                        try
                        {
                            // A process is launched only when there is no entry or the recorded
                            // process has exited. A live server is left alone, so repeated
                            // rebuilds don't start duplicates.
                            if (!customServerProcesses.TryGetValue(projInfo, out var p) || p == null ||
                                customServerProcesses[projInfo].HasExited)
                            {
                                item.SetState(ProjectState.Starting);
                                // The environment settings are loaded fresh, and only PhpPath is
                                // overridden, so the script runs with this project's PHP version.
                                LocalEnvVar localEnvVar = LocalEnvVar.Load();
                                localEnvVar.PhpPath = projInfo.LangVersion;
                                // When UseRunCommand is null the first run command is used. An
                                // empty list or a missing name throws, and the catch below shows
                                // that and marks the project stopped.
                                RunCommand command = projInfo.UseRunCommand != null ? projInfo.RunCommands.Where(a => a.Name == projInfo.UseRunCommand).FirstOrDefault() : projInfo.RunCommands[0];
                                // The script runs in the project folder after PORT is set. For
                                // example, port 3000 and a command named dev give "set PORT=3000",
                                // then "devenvx-dev-start.cmd".
                                customServerProcesses[projInfo] = LocalEnvVar.ExecCmd(command.UseAdministrator, localEnvVar, projInfo.FullPath,
                                    new string[] { $"set PORT={item.Info.Port}", "devenvx-" + command.Name + "-start.cmd" });
                                // Without EnableRaisingEvents the Exited event would never fire,
                                // and the project would stay marked running after its server
                                // stopped.
                                customServerProcesses[projInfo].EnableRaisingEvents = true;
                                customServerProcesses[projInfo].Exited += CustomServerProcess_Exited;

                                var servername = projInfo.EffectiveDomainName;
                                MainWindow.Current.HostsManager.AddEntry("127.0.0.1", servername);
                            }
                        }
                        catch (Exception ex)
                        {
                            projInfo.Running = false;
                            item.SetState(ProjectState.Stopped);
                            MessageBox.Show("启动失败：" + ex.Message);
                        }
                    }
                    else
                    {
                        // An Apache-served project gets its vhost only when its folder exists;
                        // otherwise its vhost file is removed below.
                        if (Directory.Exists(projInfo.FullPath))
                        {
                            WriteVirtualHost(projInfo);

                            // With hosts mapping on, projects can share a port and be told apart
                            // by ServerName, so a repeated port is accepted and just gets no
                            // second Listen line.
                            if (MainWindow.Current.hostsMappingMenuItem.IsChecked)
                            {
                                item.SetState(ProjectState.Starting);
                                if (!ports.Contains(projInfo.Port))
                                {
                                    ports.Add(projInfo.Port);
                                    listenConf.AppendLine("Listen " + projInfo.Port);
                                }
                            }
                            else
                            {
                                // Without mapping, a second project on a port already taken is
                                // refused with a message, and it is not set to Starting.
                                if (!ports.Contains(projInfo.Port))
                                {
                                    item.SetState(ProjectState.Starting);
                                    ports.Add(projInfo.Port);
                                    listenConf.AppendLine("Listen " + projInfo.Port);
                                }
                                else
                                {
                                    MessageBox.Show(projInfo.Name + " 端口重复，无法运行！");
                                }
                            }
                        }
                        else
                        {
                            try { File.Delete($"../apache24/conf/vhosts/{projInfo.Name}_{projInfo.Port}.conf"); } catch { }
                        }
                    }
                }
                else
                {
                    item.SetState(ProjectState.Stopped);
                    // Stopped projects lose their vhost file. File.Delete does not throw for a
                    // missing file, and the folder exists because it was created at the top.
                    File.Delete($"../apache24/conf/vhosts/{projInfo.Name}_{projInfo.Port}.conf");
                }
            }

            // One Listen line per distinct port, e.g. running projects on ports 80, 8081 and 80
            // give "Listen 80" and "Listen 8081".
            File.WriteAllText("../apache24/conf/vhosts/Listen.conf", listenConf.ToString());

            // GetDirectories returns paths that already start with ../php/, so "../php/" + dir
            // gives e.g. ../php/../php/8.2, which still resolves to ../php/8.2.
            string[] phpDirs = Directory.GetDirectories("../php/");
            foreach (var dir in phpDirs)
            {
                if (!File.Exists("../php/" + dir + "/php.ini"))
                    continue;
                string[] phpiContent = File.ReadAllLines("../php/" + dir + "/php.ini");
                // Absolute form with forward slashes, e.g. C:/DevEnvX/php/8.2/ext.
                string extensionDir = Path.GetFullPath("../php/" + dir).Replace("\\", "/") + "/ext";
                bool hasChanged = false;
                for (int i = 0; i < phpiContent.Length; i++)
                {
                    // php8.1 之后，extension_dir的值变为了 ext\ 开头
                    // https://php.watch/versions/8.2/Windows-ext-extension_dir-fallback#WIN32-extension-path-dir
                    if (phpiContent[i].StartsWith(";extension_dir = \"ext\""))
                    {
                        phpiContent[i] = "extension_dir = \"" + extensionDir + "\"";
                        hasChanged = true;
                        break;
                    }

                    // For an active setting, the text between the first and last quote is
                    // compared. It is rewritten only when it differs, e.g. after the installation
                    // folder moved; an equal value leaves the scan running.
                    if (phpiContent[i].StartsWith("extension_dir = "))
                    {
                        int valueStart = phpiContent[i].IndexOf("\"") + 1;
                        string currentExtensionDir = phpiContent[i].Substring(valueStart, phpiContent[i].LastIndexOf("\"") - valueStart);
                        if (extensionDir != currentExtensionDir)
                        {
                            phpiContent[i] = "extension_dir = \"" + Path.GetFullPath("../php/" + dir).Replace("\\", "/") + "/ext\"";
                            hasChanged = true;
                            break;
                        }
                    }
                }
                // The file is written only when a line changed, so php.ini files that are already
                // correct are left untouched.
                if (hasChanged)
                    File.WriteAllLines("../php/" + dir + "/php.ini", phpiContent);
            }

            // The wait dialog covers the start or restart. It begins only after every config file
            // above has been written.
            PleaseWaitDialog.ShowPleaseWait(work());

            // The label is set optimistically; the watch timer replaces it with the real state
            // within a second.
            controlPane.tblApacheState.Text = "(运行中)";
        }

        public Task StopServer()
        {
            // Stop runs on a pool thread, so ApaCtlClient resolves to the background client. The
            // label changes without waiting for it.
            Task task = Task.Run(() => { ApaCtlClient.Stop(); });
            controlPane.tblApacheState.Text = "(未运行)";
            return task;
        }

        private void btnApacheConfig_Click(object sender, RoutedEventArgs e)
        {
            string httpdPath = Path.GetFullPath("../apache24/conf/httpd.conf");
            // Opens httpd.conf in the bundled editor. Edits there are subject to StartServer2's
            // rewrites of SRVROOT, ServerName and Listen.
            Process.Start(Path.GetFullPath("../apps/notepad3/notepad3.exe"), httpdPath);
        }

        private void apacheListenToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored while Init fills the controls; otherwise the new state is saved at once.
            if (starterConfigLoading) return;
            starterConfig.apacheListenEnabled = apacheListenToggle.IsChecked.Value;
            starterConfig.Save();
        }

        private void phpXDebugToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (phpConfigLoading) return;
            if (phpXDebugToggle.IsChecked == true)
            {
                // xdebug.json maps a PHP version prefix to an Xdebug library file. The first entry
                // whose key is a prefix of the selected PHP folder name wins, e.g. a key 8.2 would
                // match a selection 8.2.12.
                var versions = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText("../plugins/php-xdebug/xdebug.json"));
                var phpVersion = versions.Where((item) => (cbbPHPs.SelectedItem as string).StartsWith(item.Key)).Select((item) => item.Value).FirstOrDefault();
                if (phpVersion == null)
                {
                    // The toggle is unchecked only after a short delay, so the current Checked
                    // event finishes first. The unchecking runs this handler again, which takes
                    // the else branch and writes Xdebug off.
                    Task.Delay(500).ContinueWith((t) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            phpXDebugToggle.IsChecked = false;
                        });
                    });

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show("未找到 Xdebug 插件!");
                    }));
                    return;
                }

                // write php.ini
                IniFile phpConfig = new IniFile("../php/" + cbbPHPs.SelectedItem?.ToString() + "/php.ini");
                // Keys in both the remote_* style and the mode/start_with_request style are
                // written, so the settings apply whichever Xdebug generation the mapped library
                // belongs to. LoadPhpConfig later reads remote_enable and remote_port back from
                // this section.
                phpConfig
                .Write("Xdebug", "zend_extension", Path.GetFullPath($"../plugins/php-xdebug/") + phpVersion)
                .Write("Xdebug", "xdebug.collect_params", "1")
                .Write("Xdebug", "xdebug.collect_return", "1")
                .Write("Xdebug", "xdebug.auto_trace", "Off")
                .Write("Xdebug", "xdebug.trace_output_dir", "")
                .Write("Xdebug", "xdebug.profiler_enable", "Off")
                .Write("Xdebug", "xdebug.profiler_output_dir", "")
                .Write("Xdebug", "xdebug.remote_enable", "On")
                .Write("Xdebug", "xdebug.remote_autostart", "1")
                .Write("Xdebug", "xdebug.remote_host", "localhost")
                .Write("Xdebug", "xdebug.remote_port", txtPhpXDebugPort.Value.ToString())
                .Write("Xdebug", "xdebug.remote_handler", "dbgp")
                .Write("Xdebug", "xdebug.mode", "debug")
                .Write("Xdebug", "xdebug.start_with_request", "yes");
            }
            else
            {
                // Turning Xdebug off leaves zend_extension in place and only switches debugging
                // off, so checking the toggle again overwrites these same keys.
                IniFile phpConfig = new IniFile("../php/" + cbbPHPs.SelectedItem?.ToString() + "/php.ini");
                phpConfig
                .Write("Xdebug", "xdebug.mode", "off")
                .Write("Xdebug", "xdebug.start_with_request", "no")
                .Write("Xdebug", "xdebug.remote_enable", "Off");
            }
        }

        private void useApacheDebugModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Same pattern as the listen toggle: skipped during Init, otherwise saved immediately.
            if (starterConfigLoading) return;
            starterConfig.useApacheDebugMode = useApacheDebugModeToggle.IsChecked.Value;
            starterConfig.Save();
        }

        private void hidePhpExtConfigBox_Click(object sender, RoutedEventArgs e)
        {
            bool hasChanged = false;
            // Clicking this applies the editor: each checkbox state is written back to php.ini,
            // and then the box is hidden.
            string filename = Path.GetFullPath("../php/" + cbbPHPs.SelectedItem?.ToString() + "/php.ini");
            string[] phpiContent = File.ReadAllLines(filename);
            for (int i = 0; i < phpiContent.Length; i++)
            {
                // Only lines that start at column 0 are handled, the same ones
                // btnPhpConfigExt_Click listed. The name is the text after the first "=", e.g.
                // ";extension=curl" gives curl.
                if (phpiContent[i].StartsWith(";extension=") || phpiContent[i].StartsWith("extension="))
                {
                    string extName = phpiContent[i].Substring(phpiContent[i].IndexOf("=") + 1);
                    if (extIsChecked(extName))
                    {
                        // A checked extension is uncommented by dropping its leading ";". An
                        // unchecked one gets a ";" added only if it lacks one, so lines already in
                        // the wanted state stay unchanged.
                        if (phpiContent[i].StartsWith(";"))
                        {
                            hasChanged = true;
                            phpiContent[i] = phpiContent[i].Substring(1);
                        }
                    }
                    else if (!phpiContent[i].StartsWith(";"))
                    {
                        hasChanged = true;
                        phpiContent[i] = ";" + phpiContent[i];
                    }
                }
            }
            if (hasChanged)
                File.WriteAllLines(filename, phpiContent);

            phpExtConfigBox.Visibility = Visibility.Hidden;

            // A name with no matching checkbox counts as unchecked, so its line would be commented
            // out.
            bool extIsChecked(string name)
            {
                foreach (System.Windows.Controls.CheckBox item in phpExtListBox.Items)
                {
                    if (item.Content as string == name)
                        return item.IsChecked == true;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds one checkbox per extension line of the selected PHP's php.ini, e.g.
        /// "extension=curl" becomes a checked curl and ";extension=gd" an unchecked gd. Nothing is
        /// written until hidePhpExtConfigBox_Click.
        /// </summary>
        private void btnPhpConfigExt_Click(object sender, RoutedEventArgs e)
        {
            string[] phpiContent = File.ReadAllLines(Path.GetFullPath("../php/" + cbbPHPs.SelectedItem?.ToString() + "/php.ini"));
            phpExtListBox.Items.Clear();
            foreach (var line in phpiContent)
            {
                if (line.StartsWith(";extension="))
                    phpExtListBox.Items.Add(new System.Windows.Controls.CheckBox()
                    {
                        Content = line.Substring(";extension=".Length)
                    });
                else if (line.StartsWith("extension="))
                    phpExtListBox.Items.Add(new System.Windows.Controls.CheckBox()
                    {
                        IsChecked = true,
                        Content = line.Substring("extension=".Length)
                    });
            }
            phpExtConfigBox.Visibility = Visibility.Visible;
        }

        private void btnPhpConfigEdit_Click(object sender, RoutedEventArgs e)
        {
            string filename = Path.GetFullPath("../php/" + cbbPHPs.SelectedItem?.ToString() + "/php.ini");
            Process.Start(Path.GetFullPath("../apps/notepad3/notepad3.exe"), filename);
        }

        private void phpBaseDebugToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (phpConfigLoading) return;
            // error_reporting is set to E_ALL in both states; only display_errors follows the
            // toggle.
            new IniFile("../php/" + cbbPHPs.SelectedItem?.ToString() + "/php.ini")
                .Write("PHP", "error_reporting", "E_ALL")
                .Write("PHP", "display_errors", phpBaseDebugToggle.IsChecked.GetValueOrDefault() ? "On" : "Off");
        }

        private void cbbPHPs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the list is cleared, and then there is nothing to load.
            if (cbbPHPs.SelectedItem != null)
                LoadPhpConfig();
        }

        private void LoadPhpConfig()
        {
            // The flag stays set while the toggles and port box are assigned, so their handlers
            // don't write the values they were just given back to php.ini.
            phpConfigLoading = true;
            string dir = Path.GetFullPath("../php/" + cbbPHPs.SelectedItem?.ToString());
            string filepath = dir + "/php.ini";
            // A PHP folder without php.ini gets one copied from php.ini-development, with opcache
            // switched off through the settings dialog's helper.
            if (!File.Exists(filepath))
            {
                File.Copy(dir + "/php.ini-development", dir + "/php.ini");
                PHPMoreSettingsDialog.EnableOpcache(dir, false);
            }
            IniFile ini = new IniFile(filepath);
            var display_errors = ini.Read("PHP", "display_errors", "");
            var remote_enable = ini.Read("Xdebug", "xdebug.remote_enable", "");
            var remote_port = ini.Read("Xdebug", "xdebug.remote_port", "");
            phpBaseDebugToggle.IsChecked = display_errors == "On";
            phpXDebugToggle.IsChecked = remote_enable == "On";
            // When no port is stored, 9003 is shown. A stored value that is not a number makes
            // int.Parse throw.
            txtPhpXDebugPort.Value = !string.IsNullOrEmpty(remote_port) ? int.Parse(remote_port) : 9003;
            phpConfigLoading = false;
        }

        /// <summary>
        /// Each port box has its own source, so a change in one leaves the other's pending save.
        /// </summary>
        private CancellationTokenSource delaySaveCts; // 用于保存最后的文件以避免频繁写入
        /// <summary>
        /// Kept separate from delaySaveCts, so editing one port box doesn't cancel the other's
        /// pending save.
        /// </summary>
        private CancellationTokenSource delayXDebugSaveCts;

#pragma warning disable VSTHRD100 // 避免异步为 Void
        /// <summary>
        /// The new port goes into starterConfig at once, so ListenPort sees it immediately, but the
        /// file is saved only after one second without further changes. For example, typing 8081
        /// quickly cancels the earlier delays and gives a single save of 8081.
        /// </summary>
        private async void txtApachePort_TextChanged(object sender, FunctionEventArgs<double> e)
        {
            if (starterConfigLoading) return;
            starterConfig.apacheListenPort = (int)txtApachePort.Value;
            delaySaveCts?.Cancel();
            delaySaveCts = new CancellationTokenSource();
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), delaySaveCts.Token);
                starterConfig.Save();
            }
            catch (TaskCanceledException)
            {
            }
        }

        private async void txtPhpXDebugPort_TextChanged(object sender, FunctionEventArgs<double> e)
        {
            // The same one-second debounce, skipped while LoadPhpConfig sets the box. The php.ini
            // written is the one for whichever PHP is selected when the delay ends.
            if (phpConfigLoading) return;
            delayXDebugSaveCts?.Cancel();
            delayXDebugSaveCts = new CancellationTokenSource();
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), delayXDebugSaveCts.Token);
                new IniFile("../php/" + cbbPHPs.SelectedItem?.ToString() + "/php.ini")
                    .Write("Xdebug", "xdebug.remote_port", txtPhpXDebugPort.Value.ToString());
            }
            catch (TaskCanceledException)
            {
            }
        }
#pragma warning restore VSTHRD100 // 避免异步为 Void

        private void btnPhpMoreConfig_Click(object sender, RoutedEventArgs e)
        {
            var phppath = Path.GetFullPath("../php/" + cbbPHPs.SelectedItem?.ToString());
            var dlg = new PHPMoreSettingsDialog(phppath);
            dlg.Owner = System.Windows.Window.GetWindow(this);
            // After the dialog is confirmed, the toggles are reloaded from php.ini. If Apache is
            // up, the full rebuild runs, and since Apache is running it ends in a restart (or a
            // start if it isn't a service), so the new settings take effect.
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                LoadPhpConfig();
                if (IsRunning)
                {
                    StartServer();
                }
            }
        }

        private void chkExtAllSelected_Checked(object sender, RoutedEventArgs e)
        {
            // Only the checkboxes change; php.ini is written when the box is closed.
            foreach (var item in phpExtListBox.Items)
            {
                ((System.Windows.Controls.CheckBox)item).IsChecked = true;
            }
        }

        private void chkExtAllSelected_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var item in phpExtListBox.Items)
            {
                ((System.Windows.Controls.CheckBox)item).IsChecked = false;
            }
        }

        private void apacheAsService_Checked(object sender, RoutedEventArgs e)
        {
            // The same handler serves both directions and decides by the current IsChecked value.
            if (apacheAsService.IsChecked.GetValueOrDefault())
            {
                // An installed service means there is nothing to do. This is also the path taken
                // when Init checks the box.
                if (GetService("ApacheHTTPServer") != null)
                {
                    return;
                }
                // Any running httpd is stopped before the service is installed.
                StopServer();
                PleaseWaitDialog.ShowPleaseWait(Task.Run(() => ApaCtlClient.InstallService()));
            }
            else
            {
                PleaseWaitDialog.ShowPleaseWait(Task.Run(() => ApaCtlClient.UninstallService()));
            }
        }

        /// <summary>
        /// Scans all installed services with a case-insensitive name match, and returns null when
        /// none matches, i.e. when the service is not installed.
        /// </summary>
        static ServiceController? GetService(string serviceName)
        {
            foreach (ServiceController instance in ServiceController.GetServices())
            {
                if (instance.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return instance;
                }
            }
            return null;
        }
    }
}
