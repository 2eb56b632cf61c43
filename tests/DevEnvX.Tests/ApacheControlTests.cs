/*
 * Checks an Apache controller against a real httpd: DriveApache builds a throwaway server root in
 * the temp folder with its own config, document and free loopback port, starts httpd through the
 * controller, fetches a file, moves the document root and restarts, then stops it and expects the
 * port to refuse. The first fact drives an ApacheHttpdController directly; the second hosts the
 * controller with DevEnvZ.Program.OpenHost and runs the same steps through a ServiceWire TCP
 * proxy, so each call crosses the wire.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ApaCtlLib;
using Xunit;

namespace DevEnvX.Tests
{
    /// <summary>
    /// Debian's Apache, copied as bin/httpd, stands in for the bundle's httpd.exe.
    /// </summary>
    public class ApacheControlTests
    {
        /// <summary>
        /// Binding to port 0 lets the system pick an unused port; the listener is stopped so httpd
        /// or the host can bind the number returned.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string Get(string url)
        {
            using (var client = new WebClient())
                return client.DownloadString(url);
        }

        /// <summary>
        /// Polls while the server comes up: up to 50 tries 200 ms apart, about ten seconds; the
        /// null returned after that makes the caller's equality assert fail.
        /// </summary>
        static string GetOnceUp(string url)
        {
            for (int i = 0; i < 50; i++)
            {
                try { return Get(url); }
                catch (WebException) { Thread.Sleep(200); }
            }
            return null;
        }

        static void DriveApache(IApacheHttpdController controller)
        {
            string root = Path.Combine(Path.GetTempPath(), "apache-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root + "/bin");
            Directory.CreateDirectory(root + "/htdocs");
            File.Copy("/usr/sbin/apache2", root + "/bin/httpd");
            File.WriteAllText(root + "/htdocs/hello.txt", "hello from httpd");
            int port = FreePort();
            string modules = "/usr/lib/apache2/modules";
            File.WriteAllText(root + "/httpd.conf",
                $"ServerRoot \"{root}\"\n" +
                $"LoadModule mpm_event_module {modules}/mod_mpm_event.so\n" +
                $"LoadModule authz_core_module {modules}/mod_authz_core.so\n" +
                "User www-data\nGroup www-data\n" +
                $"Listen 127.0.0.1:{port}\n" +
                $"PidFile {root}/httpd.pid\nErrorLog {root}/error.log\n" +
                $"DocumentRoot \"{root}/htdocs\"\n");
            string url = $"http://127.0.0.1:{port}/hello.txt";

            controller.Init(root + "/bin/httpd", "ApacheHTTPServer");
            // -f points httpd at the generated config and -DFOREGROUND keeps it from detaching.
            controller.Start(true, false, $"-f {root}/httpd.conf -DFOREGROUND");
            try
            {
                Assert.True(controller.IsHttpdRunning());
                Assert.Equal("hello from httpd", GetOnceUp(url));

                // With no service installed, Restart starts the child process again, which reads
                // the changed configuration.
                Directory.CreateDirectory(root + "/htdocs2");
                File.WriteAllText(root + "/htdocs2/hello.txt", "hello after restart");
                // Only the DocumentRoot line ends in /htdocs", since the ServerRoot line ends in
                // the root folder's own name, so this moves just the document root to htdocs2.
                File.WriteAllText(root + "/httpd.conf", File.ReadAllText(root + "/httpd.conf").Replace("/htdocs\"", "/htdocs2\""));
                controller.Restart();
                Assert.True(controller.IsHttpdRunning());
                Assert.Equal("hello after restart", GetOnceUp(url));
            }
            finally
            {
                // Stopped in finally so a failed assert does not leave httpd holding the port.
                controller.Stop();
            }
            Assert.False(controller.IsHttpdRunning());
            Assert.Throws<WebException>(() => Get(url));
            // The temp root is deleted only when every assert has passed.
            Directory.Delete(root, true);
        }

        [Fact]
        public void ControllerStartsServesAndStopsHttpd()
        {
            DriveApache(new ApacheHttpdController());
        }

        [Fact]
        public void HelperServesTheControllerOverServiceWire()
        {
            int port = FreePort();
            var host = DevEnvZ.Program.OpenHost(port);
            try
            {
                var endPoint = new IPEndPoint(IPAddress.Loopback, port);
#pragma warning disable CS0612
                var proxy = new ServiceWire.TcpIp.TcpClient<IApacheHttpdController>(new ServiceWire.TcpIp.TcpEndPoint(endPoint, 2500)).Proxy;
#pragma warning restore CS0612
                DriveApache(proxy);
            }
            finally
            {
                host.Close();
            }
        }
    }
}
