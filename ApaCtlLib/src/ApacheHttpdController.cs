/*
 * Runs an Apache httpd executable either as a Windows service, when a service with the configured
 * name exists, or as a plain child process. Init resolves the executable path, looks up the
 * service and adopts an httpd that is already running from that path. Start, Restart, Stop,
 * InstallService and UninstallService each branch on serviceCtl. In service mode they run httpd
 * with a -k command, wait for it and then fetch the service again. Otherwise Start launches httpd
 * itself and Stop kills matching httpd and php-cgi processes. Without Init, serviceCtl stays null
 * and every call takes the child-process path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace ApaCtlLib
{
    public class ApacheHttpdController : IApacheHttpdController
    {
        /// <summary>
        /// Resolved against the working directory when the instance is built; Init replaces it.
        /// </summary>
        public string HttpdPath { get; private set; } = Path.GetFullPath(@"../apache24/bin/httpd.exe");
        public string ServiceName { get; private set; } = "ApacheHTTPServer";
        /// <summary>
        /// Null when no service named ServiceName is installed, and that null selects the
        /// child-process branch of Start, Restart and Stop.
        /// </summary>
        private ServiceController serviceCtl;
        /// <summary>
        /// Holds the process adopted by Init or started by Start; serverProcess_Exited sets it back
        /// to null.
        /// </summary>
        private Process serverProcess;
        public void Init(string httpdPath, string serviceName)
        {
            // Made a full path so it compares like with like against each process's MainModule
            // path in Init and Stop.
            HttpdPath = Path.GetFullPath(httpdPath);
            ServiceName = serviceName;
            serviceCtl = GetService(serviceName);
            //查找已启动的服务，并且路径为当前配置路径
            foreach (Process p in Process.GetProcessesByName("httpd"))//可覆盖的地方，这个获取进程只能是默认的httpd名称
            {
                try
                {
                    // Reading MainModule throws for processes this one cannot open, and the empty
                    // catch skips them.
                    if (!p.HasExited && Path.GetFullPath(p.MainModule.FileName) == HttpdPath)
                    {
                        serverProcess = p;
                        serverProcess.Exited += serverProcess_Exited;
                        // Exited is raised only once EnableRaisingEvents is true.
                        serverProcess.EnableRaisingEvents = true;
                        break;
                    }
                }
                catch { }
            }
        }

        private void serverProcess_Exited(object sender, EventArgs e)
        {
            // Checking sender keeps an exit event from a process that is no longer tracked from
            // clearing the current one.
            if (serverProcess == sender)
            {
                serverProcess.Exited -= serverProcess_Exited;
                serverProcess = null;
            }
        }

        /// <summary>
        /// ServiceController caches Status, which is why every service command fetches serviceCtl
        /// again through GetService.
        /// </summary>
        public bool IsServiceRunning() => serviceCtl?.Status == ServiceControllerStatus.Running;
        public bool IsHttpdRunning()
        {
            try
            {
                return serverProcess != null && !serverProcess.HasExited;
            }
            catch { return false; }
        }
        /// <summary>
        /// In service mode it returns 0 and ignores all three arguments; otherwise it returns the
        /// new httpd process id.
        /// </summary>
        public int Start(bool createNoWindow, bool isDebug, string args)
        {
            if(serviceCtl != null)
            {
                // A service that is running or starting gets no second -k start.
                if (serviceCtl.Status != ServiceControllerStatus.Running && serviceCtl.Status != ServiceControllerStatus.StartPending)
                {
                    Process.Start(new ProcessStartInfo() { UseShellExecute = false, CreateNoWindow =true, FileName = HttpdPath, Arguments = $"-k start -n {ServiceName}" }).WaitForExit();
                }
                serviceCtl = GetService(ServiceName);
                return 0;
            }
            //如果有启动服务。则直接关闭
            if(serverProcess != null)
            {
                // Detached first, so the old process's exit, caused by Stop below, cannot clear
                // the field after the new process is stored.
                serverProcess.Exited -= serverProcess_Exited;
                serverProcess = null;
            }
            // Stop kills every httpd at HttpdPath and every php-cgi under ../php, so only the new
            // instance is left.
            Stop();
            serverProcess = new Process();
            serverProcess.Exited += serverProcess_Exited;
            serverProcess.EnableRaisingEvents = true;
            serverProcess.StartInfo = new ProcessStartInfo()
            {
                FileName = HttpdPath,
                Arguments = args,
                WindowStyle = createNoWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
            };
            if(isDebug)
            {
                // With isDebug and args "-X", Arguments becomes "-w -e debug -X".
                serverProcess.StartInfo.Arguments = "-w -e debug " + args;
            }
            serverProcess.Start();
            return serverProcess.Id;
        }

        public void Restart()
        {
            // A plain child process is started again with the arguments it was started with;
            // Start stops it first.
            if (serviceCtl == null)
            {
                // The saved Arguments already hold any debug flags: after Start(…, true, "-X"),
                // Restart passes "-w -e debug -X" with isDebug false, so the flags stay and appear
                // once. With no tracked process, nothing happens.
                var info = serverProcess?.StartInfo;
                if (info != null)
                    Start(info.WindowStyle == ProcessWindowStyle.Hidden, false, info.Arguments);
                return;
            }
            // WaitForExit waits for the -k restart command to finish, not for the server to be up.
            Process.Start(new ProcessStartInfo() { UseShellExecute = false, CreateNoWindow = true, FileName = HttpdPath, Arguments = $"-k restart -n {ServiceName}" }).WaitForExit();
            serviceCtl = GetService(ServiceName);
        }

        public void Stop()
        {
            if (serviceCtl != null)
            {
                Process.Start(new ProcessStartInfo() { UseShellExecute = false, CreateNoWindow = true, FileName = HttpdPath, Arguments = $"-k stop -n {ServiceName}" }).WaitForExit();
                serviceCtl = GetService(ServiceName);
            }
            else
            {
                try
                {
                    //停止httpd
                    foreach(Process p in Process.GetProcessesByName("httpd"))
                    {
                        // Matching by full path kills both the parent and the child worker that
                        // share this executable; a process whose MainModule cannot be read is
                        // skipped, as in Init.
                        try
                        {
                            if (!p.HasExited && Path.GetFullPath(p.MainModule.FileName) == HttpdPath)
                            {
                                p.Kill();
                                p.WaitForExit();
                            }
                        }
                        catch { }
                    }
                    //停止fastcgi
                    foreach (Process p in Process.GetProcessesByName("php-cgi"))
                    {
                        try
                        {
                            // The prefix is ../php resolved from the current working directory.
                            if (!p.HasExited && Path.GetFullPath(p.MainModule.FileName).StartsWith(Path.GetFullPath("../php")))
                            {
                                p.Kill();
                                p.WaitForExit();
                            }
                        }
                        catch { }
                    }
                }
                catch(Exception ex)
                {
                    // Reached only when listing processes throws, because each kill has its own
                    // catch.
                    Console.WriteLine("Stop Error:" + ex?.ToString());
                }
            }
        }

        public void InstallService()
        {
            // If the install fails, GetService finds nothing and serviceCtl stays null.
            Process.Start(new ProcessStartInfo() { UseShellExecute = true, CreateNoWindow = true, FileName = HttpdPath, Arguments = $"-k install -n {ServiceName}" }).WaitForExit();
            serviceCtl = GetService(ServiceName);
        }

        public void UninstallService()
        {
            // Stop runs while serviceCtl is still set, so the service is stopped before it is
            // uninstalled.
            Stop();
            Process.Start(new ProcessStartInfo() { UseShellExecute = true, CreateNoWindow = true, FileName = HttpdPath, Arguments = $"-k uninstall -n {ServiceName}" }).WaitForExit();
            // After this, calls fall back to child-process mode.
            serviceCtl = null;
        }
        /// <summary>
        /// Matches names ignoring case; a failure while listing services returns null, the same as
        /// a service that is not installed.
        /// </summary>
        private static ServiceController GetService(string serviceName)
        {
            try
            {
                foreach (var s in ServiceController.GetServices())
                {
                    if (s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                        return s;
                }
            }
            catch (Exception) { }
            return null;
        }
    }
    //============================================
    public interface IApacheHttpdController
    {
        void Init(string httpdPath, string serviceName);
        int Start(bool createNoWindow, bool isDebug, string args);
        bool IsServiceRunning();
        bool IsHttpdRunning();
        void InstallService();
        void UninstallService();
        void Restart();
        void Stop();
    }
}
