/*
 * Provides the PostgreSQL and Redis panels built on BaseDbView, each launching one server version
 * chosen from its combo box. The instance Start stores the chosen version in LocalEnvVar and then
 * calls a static Start. That method returns early if the server executable is absent or a process
 * with the same name already runs from that exact path, and otherwise launches it. PostgreSQL
 * first offers to run initdb when the version's data folder is empty, starts and stops through
 * pg_ctl, and opens pgAdmin; Redis runs redis-server directly.
 */
using DevEnvX.Dialogs;
using HandyControl.Controls;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MessageBox = HandyControl.Controls.MessageBox;

namespace DevEnvX.DatabaseViews
{
    internal class PostgreSQL : BaseDbView
    {
        protected override string ServerName { get; set; } = "pgsql"; //对应"服务器列表"里面的名字
        protected override string BaseDir { get; set; } = "../pgsql"; //服务端所在目录
        protected override string Filter { get; set; } = "postgresql"; //进程过滤器，判断进程名字是否包含指定字符串; 忽略大小写
        protected override string ProcessName { get; set; } = "postgres"; //进程名字 不带".exe"
        protected override string ExePath { get; set; } = @"pgsql/bin/postgres.exe";//进程EXE路径（以单个版本的文件夹为相对目录：即相对于：../pgsql/8.12 ）
        /// <summary>
        /// Const copies of the property values, because the static Start methods cannot read the
        /// instance overrides; the two sets must be kept equal.
        /// </summary>
        const string __serverName = "pgsql";
        const string __baseDir = "../pgsql";
        const string __filter = "postgresql";
        const string __processName = "postgres";
        const string __exePath = @"pgsql/bin/postgres.exe";//进程EXE路径（以单个版本的文件夹为相对目录：即相对于：../pgsql/8.12 ）
        public static void Start(string pgsqlVerName)
        {
            const string starter = @"pgsql/bin/pg_ctl.exe";
            const string initdb = @"pgsql/bin/initdb.exe";
            // Paths are relative to the current directory, e.g. version "12" gives
            // ../pgsql/12/pgsql/bin/pg_ctl.exe made absolute.
            var starterFileName = Path.GetFullPath(__baseDir + "/" + pgsqlVerName + "/" + starter);
            if (!File.Exists(starterFileName))
            {
                return;
            }
            var exePath = Path.GetFullPath(__baseDir + "/" + pgsqlVerName + "/" + __exePath);
            var pros = Process.GetProcessesByName(__processName);
            foreach (var pro in pros)
            {
                try
                {
                    // Comparing full paths lets other versions or unrelated postgres processes run
                    // alongside. Reading MainModule can throw for processes the app cannot
                    // inspect, and the empty catch just skips them.
                    if (!pro.HasExited && Path.GetFullPath(pro.MainModule.FileName) == exePath)
                    {
                        return;
                    }
                }
                catch { }
            }
            try
            {
                var workDir = __baseDir + "/" + pgsqlVerName;
                var dataDir = __baseDir + "/" + pgsqlVerName + "/data";

                // Only files directly in data count, so a data folder holding just subfolders is
                // also treated as uninitialised.
                if (!Directory.Exists(dataDir) || Directory.GetFiles(dataDir).Length == 0)
                {

                    if (MessageBox.Show("未创建数据库集群(实例)，是否现在创建？\r\n注意:需要手动输入密码", "是否创建集群", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        PleaseWaitDialog.ShowPleaseWait(Task.Run(() =>
                        {
                            try
                            {
                                // initdb creates the cluster in ./data under the version folder
                                // with superuser postgres, UTF8 and C locale; -W makes it prompt
                                // for that user's password, which is why the question asks the
                                // user to type it.
                                Process pro = new Process();
                                pro.StartInfo = new ProcessStartInfo
                                {
                                    FileName = Path.GetFullPath(__baseDir + "/" + pgsqlVerName + "/" + initdb),
                                    Arguments = "-D ./data -U postgres -W -E UTF8 --locale=C",
                                    WorkingDirectory = workDir
                                };
                                pro.Start();
                                pro.WaitForExit();


                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("启动 PostgreSQL initdb 失败:" + ex.Message);
                            }
                        }), null);


                    }
                    else
                    {
                        // Declining the cluster creation aborts the start.
                        MessageBox.Show("启动失败!");
                        return;
                    }

                }
                // pg_ctl is told to log to logs/log.txt, so the folder must exist first;
                // CreateDirectory does nothing if it already does.
                Directory.CreateDirectory(workDir + "/logs");

                // pg_ctl start launches the server with the data folder relative to workDir;
                // whether a console shows depends on the showConsole setting of the "pgsql" server
                // entry.
                var starterProcess = new Process()
                {
                    StartInfo = {
                        FileName = starterFileName,
                        UseShellExecute=false,
                        CreateNoWindow = !MainWindow.Current.Settings.dbServers[__serverName].showConsole,
                        Arguments = "-D data -l logs/log.txt start",
                        WorkingDirectory = workDir
                    }
                };
                starterProcess.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("PostgreSQL 启动失败:" + ex.Message);
            }
        }


        public override void Start()
        {
            var env = LocalEnvVar.Load();
            // Saving the version first means GetVerName returns it on the next load.
            env.PgSQLPath = cbbDbServer.SelectedItem as string;
            env.Save();
            Start(cbbDbServer.SelectedItem as string);

        }

        public override void Stop()
        {
            var pgsqlVer = cbbDbServer.SelectedItem as string;


            var pgsqlBase = BaseDir + "/" + pgsqlVer;
            var stopperProcess = new Process();
            // Stop uses the instance BaseDir and the same version-relative pg_ctl path as the
            // static Start.
            var stopper = Path.GetFullPath(BaseDir + "/" + pgsqlVer + @"/pgsql/bin/pg_ctl.exe");
            stopperProcess.StartInfo.FileName = "cmd";
            // The outer quotes around the whole command let cmd keep the quoted pg_ctl path intact
            // even if it contains spaces; &exit closes the /K window once pg_ctl stop returns.
            stopperProcess.StartInfo.Arguments = "/K \"\"" + stopper + "\" -D data -l logs/log.txt stop\"&exit";
            stopperProcess.StartInfo.WorkingDirectory = pgsqlBase;

            stopperProcess.Start();

        }
        public override string GetVerName(LocalEnvVar localEnvVar)
        {
            return localEnvVar.PgSQLPath;
        }
        public override void OpenManager()
        {
            try
            {
                // pgAdmin is expected inside the version folder; any launch failure, such as a
                // missing file, is shown to the user.
                Process.Start(Path.GetFullPath($@"{BaseDir}/{cbbDbServer.SelectedItem}/pgsql/pgAdmin 4/runtime/pgAdmin4.exe"));

            }
            catch (Exception ex)
            {
                MessageBox.Show("启动失败：" + ex.Message);
            }
        }
    }


    internal class Redis : BaseDbView
    {
        protected override string ServerName { get; set; } = "redis"; //对应"服务器列表"里面的名字
        protected override string BaseDir { get; set; } = "../redis"; //服务端所在目录
        protected override string Filter { get; set; } = "Redis"; //进程过滤器，判断进程名字是否包含指定字符串; 忽略大小写
        protected override string ProcessName { get; set; } = "redis-server"; //进程名字 不带".exe"
        protected override string ExePath { get; set; } = @"redis-server.exe"; //进程EXE路径（以单个版本的文件夹为相对目录：即相对于：../redis/3.0.3 ）
        private const string __baseDir = "../redis";
        private const string __exePath = "redis-server.exe";
        private const string __processName = "redis-server";

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Redis has no admin tool here, so the manager button is hidden.
            btnDbAdmin.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// 启动服务器
        /// </summary>
        public override void Start()
        {
            var env = LocalEnvVar.Load();
            env.RedisPath = cbbDbServer.SelectedItem as string;
            env.Save();
            Start(cbbDbServer.SelectedItem as string);
        }

        public static void Start(string redisVerName)
        {
            // Same early-return checks as PostgreSQL.Start: no executable, or a redis-server
            // already running from this path, means nothing is launched.
            var starter = Path.GetFullPath(__baseDir + "/" + redisVerName + "/" + __exePath);
            if (!File.Exists(starter))
            {
                return;
            }
            var pros = Process.GetProcessesByName(__processName);
            foreach (var pro in pros)
            {
                try
                {
                    if (!pro.HasExited && Path.GetFullPath(pro.MainModule.FileName) == starter)
                    {
                        return;
                    }
                }
                catch { }
            }
            try
            {

                // redis-server is started with no arguments from its version folder; the console
                // follows the showConsole setting of the "redis" server entry.
                var redisServer = new Process()
                {
                    StartInfo = {
                        FileName = starter,
                        UseShellExecute=false,
                        WorkingDirectory = __baseDir + "/" + redisVerName,
                        CreateNoWindow=!MainWindow.Current.Settings.dbServers["redis"].showConsole

                    }
                };
                redisServer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Redis 启动失败：" + ex.Message);
            }
        }

        public override string GetVerName(LocalEnvVar localEnvVar)
        {
            return localEnvVar.RedisPath;
        }
    }
}
