using DevEnvX.Dialogs;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MessageBox = HandyControl.Controls.MessageBox;

namespace DevEnvX.DatabaseViews
{
    /// <summary>
    /// MySQL view; its flags are MySettings.mySQLAutoStart and showMySQLConsole. The static members
    /// use the private constants, as in PostgreSQL.
    /// </summary>
    internal class MySQL : BaseDbView
    {
        protected override string ServerName { get; set; } = "mysql";
        protected override string BaseDir { get; set; } = "../mysql";
        protected override string Filter { get; set; } = "mysql";
        protected override string ProcessName { get; set; } = "mysqld";
        protected override string ExePath { get; set; } = @"bin/mysqld.exe";
        private const string __baseDir = "../mysql";
        private const string __processName = "mysqld";
        private const string __exePath = @"bin/mysqld.exe";

        protected override bool AutoStart
        {
            get => MainWindow.Current.Settings.mySQLAutoStart;
            set => MainWindow.Current.Settings.mySQLAutoStart = value;
        }

        protected override bool ShowConsole
        {
            get => MainWindow.Current.Settings.showMySQLConsole;
            set => MainWindow.Current.Settings.showMySQLConsole = value;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // MySQL has no admin tool, so the button is hidden.
            btnDbAdmin.Visibility = Visibility.Collapsed;
        }

        public void Init(LocalEnvVar config)
        {
            Init("MySQL", config);
        }

        /// <summary>
        /// A version whose data folder is missing or empty is first initialized with an empty root
        /// password; the console is shown only when showConsole.
        /// </summary>
        public static void Start(string mysqlVerName, bool showConsole)
        {
            var workDir = __baseDir + "/" + mysqlVerName;
            var exePath = Path.GetFullPath(workDir + "/" + __exePath);
            if (!File.Exists(exePath) || IsRunning(__processName, exePath))
            {
                return;
            }
            try
            {
                var dataDir = workDir + "/data";
                if (!Directory.Exists(dataDir) || !Directory.EnumerateFileSystemEntries(dataDir).Any())
                {
                    PleaseWaitDialog.ShowPleaseWait(Task.Run(() =>
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = exePath,
                            Arguments = "--initialize-insecure",
                            UseShellExecute = false,
                            WorkingDirectory = workDir
                        }).WaitForExit();
                    }), null);
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = showConsole ? "--console" : "",
                    UseShellExecute = false,
                    CreateNoWindow = !showConsole,
                    WorkingDirectory = workDir
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("MySQL 启动失败：" + ex.Message);
            }
        }

        public override void Start()
        {
            var env = LocalEnvVar.Load();
            env.MySQLPath = cbbDbServer.SelectedItem as string;
            env.Save();
            Start(cbbDbServer.SelectedItem as string, ShowConsole);
        }

        public override void Stop()
        {
            var workDir = BaseDir + "/" + cbbDbServer.SelectedItem;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.GetFullPath(workDir + "/bin/mysqladmin.exe"),
                    Arguments = "-u root shutdown",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = workDir
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("MySQL 停止失败：" + ex.Message);
            }
        }

        public override string GetVerName(LocalEnvVar localEnvVar)
        {
            return localEnvVar.MySQLPath;
        }
    }
}
