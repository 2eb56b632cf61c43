/*
 * Reads and writes the application settings as JSON in config/x.config, resolved against the
 * working directory. Load supplies defaults for a missing file and ensures dbServers holds pgsql,
 * mongodb and redis entries, which Save then writes back.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DevEnvX
{
    /// <summary>
    /// Per-server start options; a new entry has both flags false.
    /// </summary>
    public class DbServer
    {
        public bool autoStart;
        public bool showConsole;
    }


    public class MySettings
    {
        public string selectedLang;
        public string workBaseDir;
        public bool topmost;
        public bool disableProjectAutoStart;

        public bool mySQLAutoStart;
        public bool showMySQLConsole;

        /// <summary>
        /// Keyed by server name; Load ensures pgsql, mongodb and redis keys exist.
        /// </summary>
        public Dictionary<string, DbServer> dbServers;

        public bool hostsMapping;

        public bool useInnerWebBrowser;

        public static MySettings Load()
        {
            MySettings setting = null;
            if (!File.Exists("config/x.config"))
            {
                setting = new MySettings();
                setting.workBaseDir = "../Projects";
            }
            else
            {
                // An empty file or one holding only "null" deserializes to null and gets the
                // defaults.
                setting = JsonConvert.DeserializeObject<MySettings>(File.ReadAllText("config/x.config"))
                    ?? new MySettings() { workBaseDir = "../Projects" };
            }
            // A saved file without a dbServers field leaves it null.
            if (setting.dbServers == null)
            {
                setting.dbServers = new Dictionary<string, DbServer>
                {
                    { "pgsql", new DbServer(){} },
                    { "mongodb", new DbServer(){} },
                };
            }
            // Keys are checked one by one so saved entries survive: a file holding only pgsql
            // gains mongodb and redis.
            if (!setting.dbServers.ContainsKey("pgsql"))
            {
                setting.dbServers.Add("pgsql", new DbServer() { });
            }
            if (!setting.dbServers.ContainsKey("mongodb"))
            {
                setting.dbServers.Add("mongodb", new DbServer() { });
            }
            if (!setting.dbServers.ContainsKey("redis"))
            {
                setting.dbServers.Add("redis", new DbServer() { });
            }


            return setting;
        }

        public void Save()
        {
            // Serializes every public field, including the dbServers dictionary.
            string json = JsonConvert.SerializeObject(this);
            // On a first run the config folder may not exist yet.
            Directory.CreateDirectory("config");
            File.WriteAllText("config/x.config", json);
        }

    }
}
