using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DevEnvX.DatabaseViews
{
    /// <summary>
    /// One database server's tab: the versions installed under BaseDir, start, stop, the admin tool,
    /// and the autostart and console flags kept in MySettings.dbServers[ServerName].
    /// </summary>
    public partial class BaseDbView : UserControl
    {
        protected virtual string ServerName { get; set; } //对应"服务器列表"里面的名字
        protected virtual string BaseDir { get; set; } //服务端所在目录
        protected virtual string Filter { get; set; } //进程过滤器
        protected virtual string ProcessName { get; set; } //进程名字 不带".exe"
        protected virtual string ExePath { get; set; } //进程EXE路径（以单个版本的文件夹为相对目录）

        protected virtual bool AutoStart
        {
            get => MainWindow.Current.Settings.dbServers[ServerName].autoStart;
            set => MainWindow.Current.Settings.dbServers[ServerName].autoStart = value;
        }

        protected virtual bool ShowConsole
        {
            get => MainWindow.Current.Settings.dbServers[ServerName].showConsole;
            set => MainWindow.Current.Settings.dbServers[ServerName].showConsole = value;
        }

        /// <summary>
        /// The selected version's server executable, or null with no version selected.
        /// </summary>
        private string SelectedExePath => cbbDbServer.SelectedItem == null ? null : Path.GetFullPath($"{BaseDir}/{cbbDbServer.SelectedItem}/{ExePath}");

        public BaseDbView()
        {
            InitializeComponent();
        }

        public void Init(string title, LocalEnvVar config)
        {
            tblTitle.Text = title;
            if (Directory.Exists(BaseDir))
            {
                foreach (var dir in Directory.GetDirectories(BaseDir))
                {
                    cbbDbServer.Items.Add(Path.GetFileName(dir));
                }
            }
            cbbDbServer.SelectedItem = GetVerName(config);
            chkAutoStart.IsChecked = AutoStart;
            chkShowConsole.IsChecked = ShowConsole;
        }

        /// <summary>
        /// Whether the process runs from exactly that executable, so a server of another version
        /// does not count; processes that cannot be read are skipped.
        /// </summary>
        private static bool RunsFrom(Process process, string exePath)
        {
            try
            {
                return !process.HasExited && Path.GetFullPath(process.MainModule.FileName) == exePath;
            }
            catch
            {
                return false;
            }
        }

        protected static bool IsRunning(string processName, string exePath)
        {
            return Process.GetProcessesByName(processName).Any(p => RunsFrom(p, exePath));
        }

        public void CheckAvailable()
        {
            var exePath = SelectedExePath;
            bool installed = exePath != null && File.Exists(exePath);
            bool running = installed && IsRunning(ProcessName, exePath);
            tblState.Text = !installed ? "状态：未安装" : running ? "状态：运行中" : "状态：未运行";
            btnStart.IsEnabled = installed && !running;
            btnStop.IsEnabled = running;
        }

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
            var exePath = SelectedExePath;
            foreach (var p in Process.GetProcessesByName(ProcessName).Where(p => RunsFrom(p, exePath)))
            {
                try
                {
                    p.Kill();
                }
                catch { }
            }
        }

        public virtual string GetVerName(LocalEnvVar localEnvVar)
        {
            return null;
        }

        public virtual void OpenManager()
        {
        }

        private void cbbDbServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckAvailable();
        }

        /// <summary>
        /// A server takes a moment to start or stop, so the state is checked again a second later.
        /// </summary>
        private async void btnStart_Click(object sender, RoutedEventArgs e)
        {
            Start();
            await Task.Delay(1000);
            CheckAvailable();
        }

        private async void btnStop_Click(object sender, RoutedEventArgs e)
        {
            Stop();
            await Task.Delay(1000);
            CheckAvailable();
        }

        private void btnDbAdmin_Click(object sender, RoutedEventArgs e)
        {
            OpenManager();
        }

        private void chkAutoStart_Click(object sender, RoutedEventArgs e)
        {
            AutoStart = chkAutoStart.IsChecked == true;
            MainWindow.Current.Settings.Save();
        }

        private void chkShowConsole_Click(object sender, RoutedEventArgs e)
        {
            ShowConsole = chkShowConsole.IsChecked == true;
            MainWindow.Current.Settings.Save();
        }
    }
}
