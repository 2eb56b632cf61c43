using System;
using System.Diagnostics;
using System.IO;

namespace DevEnvX.AriaNgServer;

/// <summary>
/// Installs a downloaded runtime by unpacking it with the bundle's 7-Zip.
/// </summary>
public static class ZipExtractor
{
    /// <summary>
    /// With ownFolder the archive lands in destDir/&lt;archive name less .zip, .7z or .tar.gz&gt;,
    /// and -spe keeps an archive whose single top folder has that name from nesting it twice; without
    /// it the archive lands in destDir. A .tar.gz is unpacked in two passes: the .gz, then the .tar.
    /// </summary>
    public static void Extract(Process process, string archive, string destDir, bool ownFolder)
    {
        string name = Path.GetFileName(archive);
        string outDir = destDir;
        string switches = " -aoa";
        if (ownFolder)
        {
            foreach (var extension in new[] { ".tar.gz", ".zip", ".7z" })
            {
                if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(0, name.Length - extension.Length);
                    break;
                }
            }
            outDir = Path.Combine(destDir, name);
            switches += " -spe";
        }
        if (archive.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            Run7z(process, archive, outDir, " -aoa");
            string tar = Path.Combine(outDir, Path.GetFileNameWithoutExtension(archive));
            Run7z(process, tar, outDir, switches);
            File.Delete(tar);
        }
        else
        {
            Run7z(process, archive, outDir, switches);
        }
    }

    private static void Run7z(Process process, string archive, string outDir, string switches)
    {
        process.StartInfo = new ProcessStartInfo
        {
            FileName = Path.GetFullPath("../apps/7z/7z.exe"),
            Arguments = $"x \"{archive}\" -o\"{outDir}\"{switches}",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        process.Start();
        process.WaitForExit();
    }
}
