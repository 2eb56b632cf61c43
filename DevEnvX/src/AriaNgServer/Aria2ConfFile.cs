/*
 * Loads an aria2 key=value configuration into a dictionary, using built-in defaults when the file
 * is missing. Callers can then read and change entries and write them all back with Save. The
 * constructor also creates an empty aria2.session file under ../apps/aria2, resolved from the
 * current directory, because the defaults point input-file and save-session at it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DevEnvX.AriaNgServer
{
    public class Aria2ConfFile
    {
        string confFilename;
        /// <summary>
        /// Parsed settings keyed by option name; blank and # lines are not kept, so Save writes no
        /// comments.
        /// </summary>
        Dictionary<string, string> entrys = new Dictionary<string, string>();
        public Aria2ConfFile(string filename)
        {
            confFilename = filename;
            string[] arr = null;
            var sessFname = Path.GetFullPath("../apps/aria2/aria2.session");
            if (!File.Exists(sessFname))
            {
                File.WriteAllText(sessFname, "");
            }
            if (File.Exists(confFilename))
            {
                arr = File.ReadAllLines(filename);
            }
            else
            {
                // The trailing \r\n makes Regex.Split yield a final empty string, which the
                // blank-line check below skips.
                arr = Regex.Split($"dir=\r\ndisk-cache=32M\r\ncontinue=true\r\nmax-connection-per-server=15\r\ndisable-ipv6=true\r\nmin-split-size=10M\r\nsplit=10\r\ncheck-certificate=false\r\nsave-session-interval=3\r\nenable-rpc=true\r\nrpc-listen-port=6800\r\nrpc-allow-origin-all=true\r\nrpc-listen-all=false\r\nrpc-secret=\r\nrpc-secure=false\r\npeer-id-prefix=-TR2770-\r\nuser-agent=Transmission/2.77\r\nbt-seed-unverified=true\r\nbt-save-metadata=true\r\ninput-file={sessFname}\r\nsave-session={sessFname}\r\n","\r\n");
            }
            foreach (var line in arr)
            {
                if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                {
                    // Splitting at the first '=' only keeps values that contain '=' intact; e.g.
                    // "a=b=c" gives key "a" and value "b=c". Add throws if a key appears twice.
                    var tmp = line.Split(new[] { '=' }, 2);
                    entrys.Add(tmp[0], tmp[1]);
                }
            }
        }
        public string GetValue(string key)
        {
            // A missing key returns null.
            entrys.TryGetValue(key, out string result);
            return result;

        }
        public void SetValue(string key, string value)
        {
            if (entrys.ContainsKey(key))
            {
                entrys[key] = value;
            }
            else
            {
                entrys.Add(key, value);
            }
        }
        public void Save()
        {
            StringBuilder sbuilder = new StringBuilder();
            foreach (var kv in entrys)
            {
                sbuilder.Append(kv.Key);
                sbuilder.Append('=');
                sbuilder.Append(kv.Value);
                sbuilder.Append("\r\n");
            }
            File.WriteAllText(confFilename, sbuilder.ToString());
        }
    }
}
