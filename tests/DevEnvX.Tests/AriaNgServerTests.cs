/*
 * Tests two parts that work on folders beside the working folder. AriaNgServerTests lays out
 * ../apps/ariang plus a file outside it, starts Server.Instance and sends raw HTTP requests to
 * check content types, 404 for a missing file and 403 for a path that climbs out.
 * ZipExtractorTests builds archives with the system's tar or 7z and checks where
 * ZipExtractor.Extract puts their contents with and without an own folder.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using DevEnvX.AriaNgServer;
using Xunit;

namespace DevEnvX.Tests
{
    /// <summary>
    /// Tests in the WorkingFolder collection run one at a time, which they need because each
    /// changes the process-wide current directory.
    /// </summary>
    [Collection("WorkingFolder")]
    public class AriaNgServerTests
    {
        static string Request(int port, string path)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            using (var stream = client.GetStream())
            {
                byte[] request = Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                stream.Write(request, 0, request.Length);
                // ReadToEnd returns only when the server closes the connection, so each request
                // waits for the server to close after its response.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void ServesTheAppsFolderOnly()
        {
            using (new WorkingFolder())
            {
                Directory.CreateDirectory("../apps/ariang");
                File.WriteAllText("../apps/ariang/index.html", "<html>AriaNg</html>");
                File.WriteAllText("../apps/ariang/app.js", "var a;");
                File.WriteAllText("../secret.txt", "secret");
                var server = Server.Instance;
                server.Start();
                try
                {
                    // The raw request keeps the #! fragment and the query, so the server must drop
                    // them and answer /ariang/ with index.html.
                    string page = Request(server.Port, "/ariang/#!/settings/rpc/set?port=6901");
                    Assert.StartsWith("HTTP/1.1 200 OK", page);
                    Assert.Contains("Content-Type: text/html", page);
                    Assert.EndsWith("<html>AriaNg</html>", page);

                    string script = Request(server.Port, "/ariang/app.js?v=1");
                    Assert.Contains("Content-Type: application/javascript", script);
                    Assert.EndsWith("var a;", script);

                    Assert.StartsWith("HTTP/1.1 404", Request(server.Port, "/ariang/missing.css"));

                    // A path that climbs above the served folder gets 403, and the response,
                    // lowercased and without its status phrase, must not hold the file's text.
                    string escape = Request(server.Port, "/../secret.txt");
                    Assert.StartsWith("HTTP/1.1 403", escape);
                    Assert.DoesNotContain("secret", escape.ToLowerInvariant().Replace("403 forbidden", ""));
                }
                finally
                {
                    server.Stop();
                }
            }
        }
    }

    [Collection("WorkingFolder")]
    public class ZipExtractorTests
    {
        static void Run(string file, string arguments, string workDir)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = workDir };
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Debian's 7z stands in for the bundle's ../apps/7z/7z.exe. The archive in ../downloads holds
        /// top/bin/tool.exe, or bin/tool.exe at its root when top is ".".
        /// </summary>
        static string MakeArchive(string archive, string top)
        {
            Directory.CreateDirectory("../apps/7z");
            Directory.CreateDirectory("../downloads");
            if (!File.Exists("../apps/7z/7z.exe"))
            {
                // 7z is linked in under the bundle's name ../apps/7z/7z.exe, once per working
                // folder.
                Run("ln", "-s /usr/bin/7z ../apps/7z/7z.exe", ".");
            }
            Directory.CreateDirectory($"../src/{top}/bin");
            File.WriteAllText($"../src/{top}/bin/tool.exe", "tool");
            // Made absolute because tar and 7z run with ../src as their working folder.
            string target = Path.GetFullPath("../downloads/" + archive);
            if (archive.EndsWith(".tar.gz"))
                Run("tar", $"czf {target} {top}", "../src");
            else
                Run("7z", $"a {target} {top}", "../src");
            return "../downloads/" + archive;
        }

        [Fact]
        public void OwnFolderTakesTheArchiveName()
        {
            using (new WorkingFolder())
            {
                // With an own folder, files at the archive's root land in a folder named after the
                // archive without .zip, php-8.3.6-Win32-vs16-x64.
                string archive = MakeArchive("php-8.3.6-Win32-vs16-x64.zip", ".");
                ZipExtractor.Extract(new Process(), archive, "../php", true);
                Assert.True(File.Exists("../php/php-8.3.6-Win32-vs16-x64/bin/tool.exe"));
            }
        }

        [Fact]
        public void SameNamedTopFolderIsNotNestedTwice()
        {
            using (new WorkingFolder())
            {
                string archive = MakeArchive("node-v22.4.1-win-x64.tar.gz", "node-v22.4.1-win-x64");
                ZipExtractor.Extract(new Process(), archive, "../node", true);
                Assert.True(File.Exists("../node/node-v22.4.1-win-x64/bin/tool.exe"));
                // The archive's name without .tar.gz equals its top folder, node-v22.4.1-win-x64,
                // and that folder must hold only bin, not a second copy of itself.
                Assert.Equal(new[] { "bin" }, new DirectoryInfo("../node/node-v22.4.1-win-x64").GetFileSystemInfos().Select(f => f.Name));
            }
        }

        [Fact]
        public void WithoutOwnFolderTheArchiveLandsInTheDestination()
        {
            using (new WorkingFolder())
            {
                string archive = MakeArchive("apache-maven-3.9.6-bin.zip", "apache-maven-3.9.6");
                // Without an own folder, the archive's top folder apache-maven-3.9.6 lands
                // directly in ../maven.
                ZipExtractor.Extract(new Process(), archive, "../maven", false);
                Assert.True(File.Exists("../maven/apache-maven-3.9.6/bin/tool.exe"));
            }
        }
    }
}
