using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MessageBox = HandyControl.Controls.MessageBox;

namespace DevEnvX.DatabaseViews
{
    /// <summary>
    /// MongoDB view; Stop is the base one. The static members use the private constants, as in
    /// PostgreSQL.
    /// </summary>
    internal class MongoDB : BaseDbView
    {
        protected override string ServerName { get; set; } = "mongodb";
        protected override string BaseDir { get; set; } = "../mongodb";
        protected override string Filter { get; set; } = "mongodb";
        protected override string ProcessName { get; set; } = "mongod";
        protected override string ExePath { get; set; } = @"bin/mongod.exe";
        private const string __serverName = "mongodb";
        private const string __baseDir = "../mongodb";
        private const string __processName = "mongod";
        private const string __exePath = @"bin/mongod.exe";

        /// <summary>
        /// The databases live in a data folder inside the version folder, created on first start.
        /// </summary>
        public static void Start(string mongodbVerName)
        {
            var workDir = __baseDir + "/" + mongodbVerName;
            var exePath = Path.GetFullPath(workDir + "/" + __exePath);
            if (!File.Exists(exePath) || IsRunning(__processName, exePath))
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(workDir + "/data");
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "--dbpath data",
                    UseShellExecute = false,
                    CreateNoWindow = !MainWindow.Current.Settings.dbServers[__serverName].showConsole,
                    WorkingDirectory = workDir
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("MongoDB 启动失败：" + ex.Message);
            }
        }

        public override void Start()
        {
            var env = LocalEnvVar.Load();
            env.MongodbPath = cbbDbServer.SelectedItem as string;
            env.Save();
            Start(cbbDbServer.SelectedItem as string);
        }

        public override string GetVerName(LocalEnvVar localEnvVar)
        {
            return localEnvVar.MongodbPath;
        }

        /// <summary>
        /// Runs the MongoDB Compass that the downloader installs into ../mgocompass.
        /// </summary>
        public override void OpenManager()
        {
            try
            {
                var compass = Directory.GetFiles("../mgocompass", "mongodb-compass-*.exe").Last();
                Process.Start(Path.GetFullPath(compass));
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动失败：" + ex.Message);
            }
        }
    }
}
