/*
 * Reads and writes key/value pairs in one INI file through the Win32 private-profile functions;
 * the file path is fixed when the object is built, and every call passes it along.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace DevEnvX
{

    public class IniFile
    {
        public string Path { get; private set; }

        public IniFile(string path)
        {
            Path = path;
        }

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        static extern long WritePrivateProfileString(string section, string key,
            string val, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        static extern int GetPrivateProfileString(string section,
                 string key, string def, StringBuilder retVal,
            int size, string filePath);

        /// <summary>
        /// Returns this so writes can be chained, e.g. ini.Write(s, "a", "1").Write(s, "b", "2");
        /// the native result is discarded, so a failed write goes unreported.
        /// </summary>
        public IniFile Write(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, Path);
            return this;
        }

        /// <summary>
        /// A missing key yields defaultValue; the 255-char buffer includes the terminator, so
        /// longer values come back cut to 254 characters.
        /// </summary>
        public string Read(string section, string key, string defaultValue = "")
        {
            var retVal = new StringBuilder(255);
            GetPrivateProfileString(section, key, defaultValue, retVal, 255, Path);
            return retVal.ToString();
        }
    };


}
