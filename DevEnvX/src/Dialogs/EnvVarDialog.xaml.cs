/*
 * Lets the user choose which installed version of each development tool to use and switch tools
 * and database services on or off. Each choice is saved to a LocalEnvVar at once. The constructor
 * lists the subfolders of each tool directory into its combo box, then copies the saved values
 * into the controls with configLoading raised. Raising configLoading stops the change handlers
 * from saving while the dialog fills itself. After that, every handler writes one field and calls
 * Save. Menu and button handlers pass shell commands to LocalEnvVar.ExecCmd, which also receives
 * the current settings and the project base directory.
 */
using HandyControl.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DevEnvX.Dialogs
{
    /// <summary>
    /// EnvVarDialog.xaml 的交互逻辑
    /// </summary>
    public partial class EnvVarDialog : HandyControl.Controls.Window
    {
        /// <summary>
        /// Loaded once in the constructor. Every handler changes it and saves it right away, so the
        /// file always matches the last control touched.
        /// </summary>
        private LocalEnvVar localEnvVar;

        /// <summary>
        /// True only while the constructor sets the controls. Setting SelectedItem or IsChecked
        /// from code fires the same SelectionChanged/Checked handlers as a user action, and without
        /// this guard each would call Save again.
        /// </summary>
        private bool configLoading = false;

        public EnvVarDialog()
        {
            // Loaded before InitializeComponent so the field is already set if a handler runs
            // while the XAML is being built.
            localEnvVar = LocalEnvVar.Load();
            InitializeComponent();
            HandyControl.Themes.Theme.SetSkin(this, SkinType.Dark);

            // Paths are relative to the process working directory. A missing folder leaves its
            // combo box empty rather than failing.
            ListDirTo(cbbPHPs, "../php");
            ListDirTo(cbbComposers, "../apps/composer");
            ListDirTo(cbbNodeJSs, "../node");
            ListDirTo(cbbPythons, "../python");

            ListDirTo(cbbCangjie, "../cangjie");
            ListDirTo(cbbJava, "../java");
            ListDirTo(cbbMaven, "../maven");
            ListDirTo(cbbGo, "../go");

            // The combo boxes must be filled before this point. SelectedItem can only match a
            // folder name that is already in Items, so a saved name with no matching folder
            // selects nothing.
            configLoading = true;

            cbbPHPs.SelectedItem = localEnvVar.PhpPath;
            cbbNodeJSs.SelectedItem = localEnvVar.NodePath;
            cbbComposers.SelectedItem = localEnvVar.ComposerPath;

            cbbCangjie.SelectedItem = localEnvVar.CangjiePath;
            cbbJava.SelectedItem = localEnvVar.JavaPath;
            cbbMaven.SelectedItem = localEnvVar.MavenPath;
            cbbGo.SelectedItem = localEnvVar.GoPath;

            // Checked only fires when a switch goes to true. Loading true values would still reach
            // the handlers without the guard.
            phpEnabledSwitch.IsChecked = localEnvVar.PhpEnabled;
            nodeJsEnabledSwitch.IsChecked = localEnvVar.NodeEnabled;
            composerEnabledSwitch.IsChecked = localEnvVar.ComposerEnabled;
            cangjieEnabledSwitch.IsChecked = localEnvVar.CangjieEnabled;
            javaEnabledSwitch.IsChecked = localEnvVar.JavaEnabled;
            mavenEnabledSwitch.IsChecked = localEnvVar.MavenEnabled;
            goEnabledSwitch.IsChecked = localEnvVar.GoEnabled;

            mySQLEnabledSwitch.IsChecked = localEnvVar.MySQLEnabled;
            pgsqlEnabledSwitch.IsChecked = localEnvVar.PgSQLEnabled;
            mongodbEnabledSwitch.IsChecked = localEnvVar.MongodbEnabled;
            redisEnabledSwitch.IsChecked = localEnvVar.RedisEnabled;

            configLoading = false;
        }

        /// <summary>
        /// Adds only the names of the immediate subfolders of root, not full paths, files or nested
        /// folders. For example, "../php" holding "php-8.2" adds "php-8.2". Items are appended, so
        /// calling this twice on one combo box lists each name twice.
        /// </summary>
        private void ListDirTo(ComboBox cbb, string root)
        {
            var info = new DirectoryInfo(root);
            if (!info.Exists)
            {
                return;
            }
            foreach (var file in info.GetDirectories())
            {
                cbb.Items.Add(file.Name);
            }
        }

        /// <summary>
        /// Stores the folder name as shown in the list. A cleared selection makes the "as string"
        /// cast yield null, and that null is saved.
        /// </summary>
        private void cbbPHPs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.PhpPath = cbbPHPs.SelectedItem as string;
            localEnvVar.Save();
        }

        private void cbbComposers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.ComposerPath = cbbComposers.SelectedItem as string;
            localEnvVar.Save();
        }

        private void cbbNodeJSs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.NodePath = cbbNodeJSs.SelectedItem as string;
            localEnvVar.Save();
        }

        private void cbbPythons_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Opens the button's own context menu under the button on a normal click, so the registry
        /// choices appear without a right-click.
        /// </summary>
        private void packageRepo_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// The clicked MenuItem's Tag supplies the repository address that goes at the end of the
        /// global composer config command. It runs without elevation.
        /// </summary>
        private void composerRepo_Menu_Click(object sender, RoutedEventArgs e)
        {
            var cmdline = $"composer config -g repo.packagist composer {(sender as MenuItem).Tag}";
            ExecCmd(false, cmdline);
        }

        /// <summary>
        /// Every command runs with this dialog's current settings and the main window's project
        /// base directory. The lines are passed through unchanged.
        /// </summary>
        public void ExecCmd(bool useAdministrator, params string[] lines)
        {
            LocalEnvVar.ExecCmd(useAdministrator, localEnvVar, MainWindow.Current.ProjBaseWorkDir, lines);
        }

        /// <summary>
        /// Passes no command lines, so only a console configured from the current settings is
        /// opened.
        /// </summary>
        private void btnConsole_Click(object sender, RoutedEventArgs e)
        {
            LocalEnvVar.ExecCmd(false, localEnvVar, MainWindow.Current.ProjBaseWorkDir);
        }

        /// <summary>
        /// GetValueOrDefault turns an indeterminate (null) switch state into false before saving.
        /// </summary>
        private void phpEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.PhpEnabled = phpEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }

        private void composerEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.ComposerEnabled = composerEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }

        private void nodeJsEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.NodeEnabled = nodeJsEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }

        private void pythonEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Same pattern as the composer menu: the Tag becomes the registry address in the npm
        /// command.
        /// </summary>
        private void nodeJsRepo_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var cmdline = $"npm config set registry {(sender as MenuItem).Tag}";
            ExecCmd(false, cmdline);
        }

        private void pythonRepo_MenuItem_Click(object sender, RoutedEventArgs e)
        {

        }

        private void mySQLEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.MySQLEnabled = mySQLEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }

        /// <summary>
        /// Hands the owner over to the database dialog and closes this one first, so the database
        /// dialog replaces it. ShowDialog then blocks until that dialog closes.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DatabaseMgrDialog();
            dlg.Owner = this.Owner;
            this.Close();
            dlg.ShowDialog();
        }

        /// <summary>
        /// Same save-on-change pattern as the PHP combo box, guarded by configLoading.
        /// </summary>
        private void cbbCangjie_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (configLoading)
            {
                return;
            }
            localEnvVar.CangjiePath = cbbCangjie.SelectedItem as string;
            localEnvVar.Save();
        }

        private void cangjieEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.CangjieEnabled = cangjieEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }

        private void goEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.GoEnabled = goEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }

        private void javaEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.JavaEnabled = javaEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }

        private void cbbGo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (configLoading)
            {
                return;
            }
            localEnvVar.GoPath = cbbGo.SelectedItem as string;
            localEnvVar.Save();
        }

        private void cbbJava_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (configLoading)
            {
                return;
            }
            localEnvVar.JavaPath = cbbJava.SelectedItem as string;
            localEnvVar.Save();
        }

        private void cbbMaven_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (configLoading)
            {
                return;
            }
            localEnvVar.MavenPath = cbbMaven.SelectedItem as string;
            localEnvVar.Save();
        }

        private void mavenEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.MavenEnabled = mavenEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }

        /// <summary>
        /// Database service switches follow the tool switches: guard, store the bool, save.
        /// </summary>
        private void pgsqlEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.PgSQLEnabled = pgsqlEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }

        private void mongodbEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.MongodbEnabled = mongodbEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }

        /// <summary>
        /// Last of the switches; like the others, it saves the whole LocalEnvVar, not just this
        /// field.
        /// </summary>
        private void redisEnabledSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (configLoading) return;
            localEnvVar.RedisEnabled = redisEnabledSwitch.IsChecked.GetValueOrDefault();
            localEnvVar.Save();
        }
    }
}
