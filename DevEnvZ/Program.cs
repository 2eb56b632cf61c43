using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using ApaCtlLib;
using ServiceWire.TcpIp;

namespace DevEnvZ
{
    /// <summary>
    /// Elevated helper started by DevEnvX's main window with "&lt;window handle&gt; &lt;port&gt;": it
    /// serves ApaCtlLib's controllers over ServiceWire on the loopback port for as long as that
    /// window exists.
    /// </summary>
    public static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        public static TcpHost OpenHost(int port)
        {
            var host = new TcpHost(new IPEndPoint(IPAddress.Loopback, port));
            host.AddService<IApacheHttpdController>(new ApacheHttpdController());
            host.AddService<IHostsManager>(new HostsManager());
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            var host = OpenHost(int.Parse(args[1]));
            // An elevated start may not keep DevEnvX's working folder, and the controller resolves
            // ../php from it; DevEnvZ.exe lies in that folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var window = new IntPtr(long.Parse(args[0]));
            while (IsWindow(window))
            {
                Thread.Sleep(1000);
            }
            host.Close();
        }
    }
}
