/*
 * Round-trips three settings stores through their files in a fresh working folder. MySettings and
 * LocalEnvVar load defaults when config/ holds nothing, merge what a partial file gives with those
 * defaults, and keep values across Save and Load; Aria2ConfFile writes a default aria2.conf with a
 * session file and reads back values that contain '='.
 */
using System.IO;
using DevEnvX.AriaNgServer;
using Xunit;

namespace DevEnvX.Tests
{
    /// <summary>
    /// The program's files under config/ and aria2's configuration, relative to the working folder.
    /// </summary>
    [Collection("WorkingFolder")]
    public class SettingsTests
    {
        [Fact]
        public void MySettingsDefaultsAndRestoresMissingServers()
        {
            using (new WorkingFolder())
            {
                var settings = MySettings.Load();
                Assert.Equal("../Projects", settings.workBaseDir);
                // With no config/x.config, Load gives these three database servers, in this order.
                Assert.Equal(new[] { "pgsql", "mongodb", "redis" }, settings.dbServers.Keys);
                // A first run saves before any config folder exists.
                settings.Save();
                Assert.True(File.Exists("config/x.config"));

                // A file naming only pgsql still loads redis and mongodb, with autoStart false.
                File.WriteAllText("config/x.config", "{\"selectedLang\":\"Go\",\"dbServers\":{\"pgsql\":{\"autoStart\":true}}}");
                settings = MySettings.Load();
                Assert.True(settings.dbServers["pgsql"].autoStart);
                Assert.False(settings.dbServers["redis"].autoStart);

                settings.topmost = true;
                settings.Save();
                settings = MySettings.Load();
                // selectedLang came from the hand-written file and survives the later Save and
                // Load.
                Assert.Equal("Go", settings.selectedLang);
                Assert.True(settings.topmost);
            }
        }

        [Fact]
        public void LocalEnvVarPicksTheBundledVersionsWithoutConfig()
        {
            using (new WorkingFolder())
            {
                foreach (var dir in new[] { "php/php-7.4.33", "php/php-8.3.6", "node/node-v20.12.0", "node/node-v22.4.1", "mysql/mysql-5.7.44", "mysql/mysql-8.0.36" })
                {
                    Directory.CreateDirectory("../" + dir);
                }
                var env = LocalEnvVar.Load();
                // Each product has two folders and Load picks the newer one, as php-8.3.6 over
                // php-7.4.33; Composer, with no folder, gets v2.
                Assert.Equal("php-8.3.6", env.PhpPath);
                Assert.Equal("node-v22.4.1", env.NodePath);
                Assert.Equal("mysql-8.0.36", env.MySQLPath);
                Assert.Equal("v2", env.ComposerPath);
            }
        }

        [Fact]
        public void LocalEnvVarReadsItsConfigFile()
        {
            using (new WorkingFolder())
            {
                Directory.CreateDirectory("config");
                File.WriteAllText("config/localEnvVar.config", "{\"PhpPath\":\"php-8.1.2\",\"NodeEnabled\":false,\"GoPath\":\"go1.22\"}");
                var env = LocalEnvVar.Load();
                Assert.Equal("php-8.1.2", env.PhpPath);
                Assert.False(env.NodeEnabled);
                // PhpEnabled is absent from the file and stays true, while NodeEnabled takes false
                // from it.
                Assert.True(env.PhpEnabled);

                env.RedisPath = "5.0.14";
                env.Save();
                env = LocalEnvVar.Load();
                // GoPath, set only in the file, is kept through Save.
                Assert.Equal("go1.22", env.GoPath);
                Assert.Equal("5.0.14", env.RedisPath);
            }
        }

        [Fact]
        public void Aria2ConfFileWritesDefaultsAndKeepsValuesWithEquals()
        {
            using (new WorkingFolder())
            {
                Directory.CreateDirectory("../apps/aria2");
                string session = Path.GetFullPath("../apps/aria2/aria2.session");
                var conf = new Aria2ConfFile("../apps/aria2/aria2.conf");
                conf.Save();
                string text = File.ReadAllText("../apps/aria2/aria2.conf");
                // Lines end in CRLF and the file starts with an empty dir= line.
                Assert.StartsWith("dir=\r\ndisk-cache=32M\r\n", text);
                Assert.Contains("enable-rpc=true\r\n", text);
                // Session paths are written absolute, and Save creates the session file.
                Assert.Contains($"input-file={session}\r\nsave-session={session}\r\n", text);
                Assert.True(File.Exists(session));

                conf.SetValue("rpc-secret", "a=b==");
                conf.SetValue("header", "Cookie: k=v");
                conf.Save();
                conf = new Aria2ConfFile("../apps/aria2/aria2.conf");
                // A value is split from its key at the first '=' only, so rpc-secret=a=b== reads
                // back as a=b==.
                Assert.Equal("a=b==", conf.GetValue("rpc-secret"));
                Assert.Equal("Cookie: k=v", conf.GetValue("header"));
                Assert.Equal("6800", conf.GetValue("rpc-listen-port"));
            }
        }
    }
}
