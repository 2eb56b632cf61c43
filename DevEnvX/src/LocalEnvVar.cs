/*
 * Holds which bundled toolchains are switched on and which version folder each one uses, and saves
 * them as JSON under config. Load reads the saved settings, or, when there is no file, picks
 * defaults from sibling folders. ExecCmd turns the settings into a cmd window: it clears flags for
 * absent toolchain roots, builds absolute paths, and chains echo, set and cd commands with &
 * behind cmd /K. When Composer is on, a composer.phar link is made in the working directory and
 * deleted again when that process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using File = System.IO.File;

namespace DevEnvX;

public class LocalEnvVar
{
    /// <summary>
    /// The path is relative, as are all the ../ toolchain roots below, so each resolves against the
    /// process's current directory.
    /// </summary>
    private static string filename = "config/localEnvVar.config";
    /// <summary>
    /// PHP, Composer, Node and Cangjie start enabled, and the others start false.
    /// </summary>
    public bool CangjieEnabled = true;
    public bool ComposerEnabled = true;
    public bool GoEnabled;
    public bool JavaEnabled;
    public bool MavenEnabled;
    public bool MongodbEnabled;
    public bool MySQLEnabled;

    public bool NodeEnabled = true;

    public bool PgSQLEnabled;

    public bool PhpEnabled = true;
    public bool RedisEnabled;

    /// <summary>
    /// Each *Path is a folder name under its toolchain root, e.g. PhpPath "php-8.3" resolves to
    /// ../php/php-8.3; ComposerPath is a folder under ../apps/composer.
    /// </summary>
    public string PhpPath;
    public string NodePath;
    public string ComposerPath;
    public string CangjiePath;
    public string JavaPath;
    public string MavenPath;
    public string GoPath;
    public string MySQLPath;
    public string PgSQLPath;
    public string MongodbPath;
    public string RedisPath;

    public static LocalEnvVar Load()
    {
        // With no saved file, each default is the last matching folder in enumeration order. Where
        // yields an empty sequence rather than null, so Last throws when nothing matches, and
        // GetDirectories throws when ../php, ../node or ../mysql is absent.
        if (!File.Exists(filename))
        {
            return new LocalEnvVar
            {
                PhpPath = Directory.GetDirectories("../php")
                    .Select(item => Path.GetFileName(item)).Where(item => item.StartsWith("php-8"))?.Last(),
                NodePath = Directory.GetDirectories("../node")
                    .Select(item => Path.GetFileName(item)).Where(item => item.StartsWith("node-v22"))?.Last(),
                ComposerPath = "v2",
                MySQLPath = Directory.GetDirectories("../mysql")
                    .Select(item => Path.GetFileName(item)).Where(item => item.StartsWith("mysql-8"))?.Last()
            };
        }

        // Fields absent from the JSON keep their initializer values, because Json.NET sets members
        // on a newly constructed instance.
        return JsonConvert.DeserializeObject<LocalEnvVar>(File.ReadAllText(filename));
    }

    public void Save()
    {
        var json = JsonConvert.SerializeObject(this);
        // CreateDirectory does nothing when config already exists, so Save can run repeatedly.
        Directory.CreateDirectory("config");
        File.WriteAllText(filename, json);
    }

    public static Process ExecCmd(bool useAdministrator, LocalEnvVar localEnvVar, string workDir,
        params string[] args)
    {
        // Same as the full overload, with the console window shown.
        return ExecCmd(useAdministrator, localEnvVar, workDir, true, args);
    }

    public static Process ExecCmd(bool useAdministrator, LocalEnvVar localEnvVar, string workDir,
        bool consoleVisible, params string[] args)
    {
        // The flags are cleared on the instance passed in, so the caller sees them turned off.
        // PHP, Composer and Node roots are not checked here.
        if (!Directory.Exists("../cangjie/") || Directory.GetDirectories("../cangjie/").Length == 0)
            localEnvVar.CangjieEnabled = false;
        if (!Directory.Exists("../java/") || Directory.GetDirectories("../java/").Length == 0)
            localEnvVar.JavaEnabled = false;
        if (!Directory.Exists("../go/") || Directory.GetDirectories("../go/").Length == 0)
            localEnvVar.GoEnabled = false;
        if (!Directory.Exists("../maven/") || Directory.GetDirectories("../maven/").Length == 0)
            localEnvVar.MavenEnabled = false;
        if (!Directory.Exists("../mysql/") || Directory.GetDirectories("../mysql/").Length == 0)
            localEnvVar.MySQLEnabled = false;
        if (!Directory.Exists("../pgsql/") || Directory.GetDirectories("../pgsql/").Length == 0)
            localEnvVar.PgSQLEnabled = false;
        if (!Directory.Exists("../mongodb/") || Directory.GetDirectories("../mongodb/").Length == 0)
            localEnvVar.MongodbEnabled = false;
        if (!Directory.Exists("../redis/") || Directory.GetDirectories("../redis/").Length == 0)
            localEnvVar.RedisEnabled = false;

        // PHP and Composer need no path to be set: a null PhpPath concatenates as empty, giving
        // the ../php/ root itself.
        var phpEnv = localEnvVar.PhpEnabled ? Path.GetFullPath("../php/" + localEnvVar.PhpPath) : null;
        var composerEnv = localEnvVar.ComposerEnabled
            ? Path.GetFullPath("../apps/composer/" + localEnvVar.ComposerPath)
            : null;
        var nodeEnv = localEnvVar.NodeEnabled && localEnvVar.NodePath != null
            ? Path.GetFullPath("../node/" + localEnvVar.NodePath)
            : null;
        var cangjieEnv = localEnvVar.CangjieEnabled && localEnvVar.CangjiePath != null
            ? Path.GetFullPath("../cangjie/" + localEnvVar.CangjiePath + "/cangjie")
            : null;
        var javaEnv = localEnvVar.JavaEnabled && localEnvVar.JavaPath != null
            ? Path.GetFullPath("../java/" + localEnvVar.JavaPath)
            : null;
        // A Java folder with subfolders is replaced by its first subfolder, e.g. java/jdk21
        // holding jdk-21.0.2 makes that inner folder JAVA_HOME; GetDirectories throws if the
        // chosen folder does not exist.
        if (javaEnv != null)
        {
            var dirs = Directory.GetDirectories(javaEnv);
            if (dirs.Length > 0)
                javaEnv = dirs[0];
        }

        var mavenEnv = localEnvVar.MavenEnabled && localEnvVar.MavenPath != null
            ? Path.GetFullPath("../maven/" + localEnvVar.MavenPath)
            : null;
        var goEnv = localEnvVar.GoEnabled && localEnvVar.GoPath != null
            ? Path.GetFullPath("../go/" + localEnvVar.GoPath + "/go")
            : null;
        var mysqlEnv = localEnvVar.MySQLEnabled && localEnvVar.MySQLPath != null
            ? Path.GetFullPath("../mysql/" + localEnvVar.MySQLPath + "/bin")
            : null;
        var pgsqlEnv = localEnvVar.PgSQLEnabled && localEnvVar.PgSQLPath != null
            ? Path.GetFullPath("../pgsql/" + localEnvVar.PgSQLPath + "/pgsql/bin")
            : null;
        var mongodbEnv = localEnvVar.MongodbEnabled && localEnvVar.MongodbPath != null
            ? Path.GetFullPath("../mongodb/" + localEnvVar.MongodbPath + "/bin")
            : null;
        var redisEnv = localEnvVar.RedisEnabled && localEnvVar.RedisPath != null
            ? Path.GetFullPath("../redis/" + localEnvVar.RedisPath)
            : null;

        // These entries are placed before the inherited PATH in this order, so VS Code's folder is
        // searched first and every bundled tool wins over system copies; Java, Maven and Go
        // contribute their bin subfolder.
        var env = "";
        if (MainWindow.VSCodePath != null)
            env += Path.GetDirectoryName(MainWindow.VSCodePath) + ";";
        if (phpEnv != null)
            env += phpEnv + ";";
        if (composerEnv != null)
            env += composerEnv + ";";
        if (nodeEnv != null)
            env += nodeEnv + ";";
        if (javaEnv != null)
            env += javaEnv + "\\bin;";
        if (mavenEnv != null)
            env += mavenEnv + "\\bin;";
        if (goEnv != null)
            env += goEnv + "\\bin;";
        if (mysqlEnv != null)
            env += mysqlEnv + ";";
        if (pgsqlEnv != null)
            env += pgsqlEnv + ";";
        if (mongodbEnv != null)
            env += mongodbEnv + ";";
        if (redisEnv != null)
            env += redisEnv + ";";

        var scripts = new List<string>
        {
            "echo ********************************************************************************",
            "echo;",
            "echo     DevEnvX",
            "echo;",
            "echo ********************************************************************************",
            "echo;",
            "echo;",
            "set PATH=" + env + "%PATH%;"
        };

        // cd alone does not switch drives, so the first two characters, e.g. "D:" from "D:\proj",
        // are issued as a command first.
        var lastDir = Path.GetFullPath(workDir);
        scripts.Add(lastDir.Substring(0, 2));
        scripts.Add("cd " + lastDir);

        if (composerEnv != null)
            scripts.Add("set COMPOSER=\"" + composerEnv + "\\composer.phar\"");
        // A stale composer.phar link in workDir is removed first so mklink can recreate it for the
        // chosen version; a failed delete is ignored, and a real file of the project's stays.
        if (composerEnv != null)
        {
            try
            {
                DeleteComposerLink(workDir);
            }
            catch
            {
            }

            // The leading @ keeps cmd from echoing the command, and the link points at the chosen
            // version's composer.phar.
            scripts.Add("@mklink composer.phar \"" + composerEnv + "\\composer.phar\"");
        }

        if (cangjieEnv != null)
            scripts.Add("\"" + cangjieEnv + "/envsetup.bat\"");
        if (javaEnv != null)
            scripts.Add("set JAVA_HOME=" + javaEnv);
        if (goEnv != null)
            scripts.Add("set GOPATH=" + goEnv);
        if (mavenEnv != null)
            scripts.Add("set MAVEN_HOME=" + mavenEnv);

        scripts.Add("echo;");

        // The version shown is the ProductVersion read from the Code executable's file metadata.
        if (MainWindow.VSCodePath != null)
        {
            var c = FileVersionInfo.GetVersionInfo(MainWindow.VSCodePath);
            // PadLeft(10) right-aligns each label to ten characters, the length of "PostgreSQL",
            // so the colons line up.
            scripts.Add("echo " + "Code".PadLeft(10) + ": Visual Studio Code " + c.ProductVersion);
        }

        if (phpEnv != null)
            scripts.Add("echo " + "PHP".PadLeft(10) + ": " + localEnvVar.PhpPath);
        if (composerEnv != null)
            scripts.Add("echo " + "Composer".PadLeft(10) + ": " + localEnvVar.ComposerPath);
        if (nodeEnv != null)
            scripts.Add("echo " + "Node".PadLeft(10) + ": " + localEnvVar.NodePath);
        if (cangjieEnv != null)
            scripts.Add("echo " + "Cangjie".PadLeft(10) + ": " + localEnvVar.CangjiePath);
        if (javaEnv != null)
            scripts.Add("echo " + "Java".PadLeft(10) + ": " + localEnvVar.JavaPath);
        if (mavenEnv != null)
            scripts.Add("echo " + "Maven".PadLeft(10) + ": " + localEnvVar.MavenPath);
        if (goEnv != null)
            scripts.Add("echo " + "Go".PadLeft(10) + ": " + localEnvVar.GoPath);
        if (mysqlEnv != null)
            scripts.Add("echo " + "MySQL".PadLeft(10) + ": " + localEnvVar.MySQLPath);
        if (pgsqlEnv != null)
            scripts.Add("echo " + "PostgreSQL".PadLeft(10) + ": " + localEnvVar.PgSQLPath);
        if (mongodbEnv != null)
            scripts.Add("echo " + "MongoDB".PadLeft(10) + ": " + localEnvVar.MongodbPath);
        if (redisEnv != null)
            scripts.Add("echo " + "Redis".PadLeft(10) + ": " + localEnvVar.RedisPath);

        scripts.Add("echo;");
        scripts.Add("echo;");
        // Each argument except exit is echoed behind >> (^ escapes > for cmd), then every
        // argument, exit included, runs in order.
        foreach (var script in args)
            if (script != "exit")
                scripts.Add("echo ^>^> " + script);
        if (args != null)
            scripts.AddRange(args);

        // Commands joined by & run one after another whatever each returns; /K keeps the window
        // open unless an argument is exit.
        var cmds = string.Join("&", scripts);

        var info = new ProcessStartInfo
        {
            FileName = "cmd",
            Arguments = "/K \"" + cmds + "\"",
            WorkingDirectory = workDir
        };
        if (!consoleVisible)
            info.WindowStyle = ProcessWindowStyle.Hidden;
        // runas asks for elevation; declining the prompt makes Process.Start throw, so the catch
        // returns null.
        if (useAdministrator)
            info.Verb = "runas";
        try
        {
            var p = Process.Start(info);
            // Exited is raised only once EnableRaisingEvents is true; if Start returned null, the
            // dereference throws and null is returned.
            p.Exited += Process_Exited;
            p.EnableRaisingEvents = true;
            return p;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Called when a started cmd process ends: it logs the working directory and removes its
    /// composer.phar link, swallowing any error.
    /// </summary>
    private static void Process_Exited(object sender, EventArgs e)
    {
        var p = sender as Process;
        try
        {
            Console.WriteLine(p.StartInfo.WorkingDirectory);
            DeleteComposerLink(p.StartInfo.WorkingDirectory);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only the link that mklink made is a reparse point; a composer.phar of the project's own is
    /// left alone.
    /// </summary>
    private static void DeleteComposerLink(string workDir)
    {
        // The paths are joined with "/", which Windows file APIs accept just like a backslash.
        if (File.Exists(workDir + "/composer.phar") && File.GetAttributes(workDir + "/composer.phar").HasFlag(FileAttributes.ReparsePoint))
            File.Delete(workDir + "/composer.phar");
    }
}
