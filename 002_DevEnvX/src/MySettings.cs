using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DevEnvX
{
    public class DbServer
    {
        /// <summary>
        /// Both flags default to false for entries created by Load.
        /// </summary>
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

        public Dictionary<string, DbServer> dbServers;

        public bool hostsMapping;

        public bool useInnerWebBrowser;

        public static MySettings Load()
        {
            MySettings setting = null;
            // Relative path, so it resolves against the process working directory, not the
            // executable folder.
            if (!File.Exists("config/x.config"))
            {
                setting = new MySettings();
                setting.workBaseDir = "../Projects";
            }
            else
            {
                // A file containing only "null" deserializes to null, and the dbServers check
                // below then throws.
                setting = JsonConvert.DeserializeObject<MySettings>(File.ReadAllText("config/x.config"));
            }
            if (setting.dbServers == null)
            {
                setting.dbServers = new Dictionary<string, DbServer>
                {
                    { "pgsql", new DbServer(){} },
                    { "mongodb", new DbServer(){} },
                };
            }
            // Older files may hold dbServers without every entry; each key is added here so
            // callers can index "pgsql", "mongodb" and "redis" without a KeyNotFoundException.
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
            string json = JsonConvert.SerializeObject(this);
            // WriteAllText throws if the config folder does not exist; nothing here creates it.
            File.WriteAllText("config/x.config", json);
        }

    }
}
