/*
 * Resets a PHP folder's php.ini from its development or production template and then writes
 * opcache settings into it. When the retain box is checked, the extension names enabled in the old
 * php.ini are captured before it is deleted. Afterwards, the matching commented lines in the new
 * file are uncommented. The phpExtList field carries those names between the two steps. Both
 * buttons run the same sequence (capture, delete, copy, opcache, restore), then close with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using HandyControl.Data;

namespace DevEnvX.Dialogs;

/// <summary>
/// PHPMoreSettingsDialog.xaml 的交互逻辑
/// </summary>
public partial class PHPMoreSettingsDialog : System.Windows.Window
{
    private string phpDir;
    /// <summary>
    /// Filled by RetainPhpExtBegin. It stays null when no php.ini existed, and RetainPhpExtEnd then
    /// does nothing.
    /// </summary>
    private List<string> phpExtList;

    public PHPMoreSettingsDialog(string phpDir)
    {
        InitializeComponent();
        HandyControl.Themes.Theme.SetSkin(this, SkinType.Dark);
        this.phpDir = phpDir;
    }

    private void btnDevelop_Click(object sender, RoutedEventArgs e)
    {
        if (chkRetainPhpExt.IsChecked==true)
        {
            RetainPhpExtBegin();
        }
        // Must come before Copy, which throws when the target exists because no overwrite flag is
        // passed.
        System.IO.File.Delete(phpDir + "/php.ini");
        System.IO.File.Copy(phpDir + "/php.ini-development", phpDir + "/php.ini");
        // Applied to the fresh copy before extensions are restored.
        EnableOpcache(phpDir, true);
        if (chkRetainPhpExt.IsChecked == true)
        {
            RetainPhpExtEnd();
        }
        DialogResult = true;
        Close();
    }

    private void btnProduction_Click(object sender, RoutedEventArgs e)
    {
        if (chkRetainPhpExt.IsChecked == true)
        {
            RetainPhpExtBegin();
        }
        System.IO.File.Delete(phpDir + "/php.ini");
        System.IO.File.Copy(phpDir + "/php.ini-production", phpDir + "/php.ini");
        EnableOpcache(phpDir, false);
        if (chkRetainPhpExt.IsChecked == true)
        {
            RetainPhpExtEnd();
        }
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Writes eight keys into the opcache section. isDevelop changes only enable_cli (0 for
    /// development, 1 for production) and validate_timestamps (1 for development, 0 for
    /// production); the other six values are fixed.
    /// </summary>
    public static void EnableOpcache(string phpDir, bool isDevelop)
    {
        IniFile ini = new(phpDir + "/php.ini");
        ini.Write("opcache", "opcache.enable", "1");
        ini.Write("opcache", "opcache.enable_cli", isDevelop ? "0" : "1");
        ini.Write("opcache", "opcache.memory_consumption", "256");
        ini.Write("opcache", "opcache.interned_strings_buffer", "16");
        ini.Write("opcache", "opcache.max_accelerated_files", "20000");
        ini.Write("opcache", "opcache.max_wasted_percentage", "10");
        ini.Write("opcache", "opcache.validate_timestamps", isDevelop ? "1" : "0");
        ini.Write("opcache", "opcache.enable_file_override", "1");
    }

    private void RetainPhpExtBegin()
    {
        string filePath = Path.GetFullPath(phpDir + "/php.ini");
        if (!File.Exists(filePath))
        {
            return;
        }

        var iniLines = File.ReadAllLines(filePath);
        phpExtList = new List<string>();
        foreach (var iniLine in iniLines)
        {
            // Only lines that begin exactly with the prefix count, so commented or indented lines
            // are skipped. Substring(10) drops the 10-character "extension=", so "extension=curl"
            // gives "curl".
            if (iniLine.StartsWith("extension="))
            {
                phpExtList.Add(iniLine.Substring(10));
            }
        }
    }

    private void RetainPhpExtEnd()
    {
        if (phpExtList == null)
        {
            return;
        }
        bool hasChanged = false;
        string filePath = Path.GetFullPath(phpDir + "/php.ini");
        var iniLines = File.ReadAllLines(filePath);

        for (int i = 0; i < iniLines.Length; i++)
        {
            // Reads both live and commented extension lines; the name is everything after the
            // first '='.
            if (iniLines[i].StartsWith(";extension=") || iniLines[i].StartsWith("extension="))
            {
                string extName = iniLines[i].Substring(iniLines[i].IndexOf("=") + 1);

                // Only a commented line whose name was enabled before is changed, by dropping its
                // ';', so ";extension=curl" becomes "extension=curl". Names absent from the
                // template are not added.
                if (phpExtList.Contains(extName) && iniLines[i].StartsWith(";"))
                {
                    hasChanged = true;
                    iniLines[i] = iniLines[i].Substring(1);
                }
            }
        }
        // The file is rewritten only when at least one line changed.
        if(hasChanged)
        {
            File.WriteAllLines(filePath, iniLines);
        }
    }
}
