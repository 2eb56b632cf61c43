/*
 * Edits a project's named run commands on a copy, and writes them back only on OK or Apply. The
 * text shown for the selected entry comes from one of three places, in this order: edits already
 * made in this dialog (commands), then a devenvx-<name>-start.cmd file in the project folder, then
 * the entry's stored Command. useRunCommand holds the default entry by name. Rename, delete and
 * set-default keep it pointing at an entry that exists. The order box shows the same runCommands
 * collection as the combo box, so moving or deleting an entry there changes both.
 */
using DevEnvX.Panes;
using HandyControl.Controls;
using HandyControl.Data;
using HandyControl.Themes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MessageBox = HandyControl.Controls.MessageBox;
using Window = HandyControl.Controls.Window;

namespace DevEnvX.Dialogs
{
    /// <summary>
    /// RunScriptDialog.xaml 的交互逻辑
    /// </summary>
    public partial class RunScriptDialog : Window
    {
        private ProjectInfo projectInfo;
        private ObservableCollection<RunCommand> runCommands;
        /// <summary>
        /// Edited text, keyed by the RunCommand item. Only txtCommand_TextChanged adds entries, and
        /// SaveAsCmd writes only the entries found here.
        /// </summary>
        public Dictionary<object, string> commands = new();
        private BaseControlPane controlPane;
        private string useRunCommand;

        public RunScriptDialog(BaseControlPane controlPane, ProjectInfo projectInfo)
        {
            InitializeComponent();
            Theme.SetSkin(this, SkinType.Dark);
            this.projectInfo = projectInfo;
            this.controlPane = controlPane;

            useRunCommand = projectInfo.UseRunCommand;
            if (string.IsNullOrEmpty(useRunCommand))
            {
                // If no default is stored, the first entry's name becomes the default. RunCommands
                // must hold at least one entry, or index 0 throws.
                useRunCommand = projectInfo.RunCommands[0].Name;
            }
            // These are copies, so editing names or flags here leaves the project's own list
            // unchanged until OK or Apply.
            runCommands = new ObservableCollection<RunCommand>();
            projectInfo.RunCommands.ForEach(item =>
            {
                runCommands.Add(new RunCommand
                {
                    Name = item.Name,
                    Command = item.Command,
                    UseAdministrator = item.UseAdministrator
                });
            });
            cbbRunCommands.ItemsSource = runCommands;
            cbbRunCommands.DisplayMemberPath = "Name";
            // Selecting index 0 lets the selection handler load the first entry's text.
            cbbRunCommands.SelectedIndex = 0;
        }

        /// <summary>
        /// Set while text is read from a .cmd file, so TextChanged does not record it as an edit.
        /// Text taken from the stored Command is not guarded. It is recorded in commands and later
        /// written out as a .cmd file by SaveAsCmd.
        /// </summary>
        private bool commandLoading;

        private void cbbRunCommands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbbRunCommands.SelectedItem == null) return;
            var runCommand = cbbRunCommands.SelectedItem as RunCommand;
            if (runCommand.Name == this.useRunCommand)
                tblState.Text = "✔";
            else
                tblState.Text = "";
            chkUseAdmin.IsChecked = runCommand.UseAdministrator;

            // The text is chosen in order: an in-dialog edit, then an existing .cmd file, then the
            // stored Command.
            if (commands.TryGetValue(runCommand, out var command))
            {
                txtCommand.Text = command;
            }
            else if (File.Exists(projectInfo.FullPath + @"\devenvx-" + runCommand.Name + "-start.cmd"))
            {
                commandLoading = true;
                try
                {
                    txtCommand.Text = File.ReadAllText(projectInfo.FullPath + @"\devenvx-" + runCommand.Name + "-start.cmd");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("读取 devenvx-" + runCommand.Name + "-start.cmd 出错：" + ex.Message);
                }
                // Reset after the try/catch, so a failed read does not leave the flag set.
                commandLoading = false;
            }
            else
            {
                txtCommand.Text = runCommand.Command;
            }
        }

        private void txtCommand_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (commandLoading) return;
            var runCommand = cbbRunCommands.SelectedItem as RunCommand;
            // The indexer adds a new key or overwrites the existing one. This keeps only the
            // latest text for each entry.
            commands[runCommand] = txtCommand.Text;
        }

        private void btnNewCommand_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new InputDialog(null, "新建")
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
            {
                // The new entry has no Command. Its text stays empty unless a .cmd file with that
                // name already exists.
                runCommands.Add(new RunCommand
                {
                    Name = dialog.Input
                });
            }
        }

        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new InputDialog((cbbRunCommands.SelectedItem as RunCommand).Name, "重命名")
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
            {
                // The comparison must happen before the rename, because afterwards the old name no
                // longer matches useRunCommand. Edited text follows the item, not its name, so
                // SaveAsCmd writes it under the new name.
                var isUse = true;
                if ((cbbRunCommands.SelectedItem as RunCommand).Name != useRunCommand)
                {
                    isUse = false;
                }
                (cbbRunCommands.SelectedItem as RunCommand).Name = dialog.Input;
                if (isUse)
                {
                    useRunCommand = dialog.Input;
                }
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Refuses to remove the last entry, so the list and the default name never become
            // empty.
            if (runCommands.Count == 1)
            {
                MessageBox.Show("至少要有一个自定义运行脚本");
                return;
            }
            var index = runCommandsListBox.SelectedIndex;
            // The delete acts on the order list box's selection, not on the combo box.
            var isUsing = useRunCommand == (runCommandsListBox.SelectedItem as RunCommand).Name;
            runCommands.RemoveAt(runCommandsListBox.SelectedIndex);
            // Example with three entries: deleting index 2 leaves a count of 2, which is not
            // greater than 2, so the selection and any default move to index 1. Deleting index 0
            // instead selects the former second entry, now at index 0.
            if (runCommands.Count > index)
            {
                if (isUsing)
                {
                    useRunCommand = runCommands[index].Name;
                }
                runCommandsListBox.SelectedIndex = index;
            }
            else
            {
                if (isUsing)
                {
                    useRunCommand = runCommands[index - 1].Name;
                }
                runCommandsListBox.SelectedIndex = index - 1;
            }

            // Removing the combo box's selected item clears its selection, so it takes the list
            // box's new index.
            if (cbbRunCommands.SelectedItem == null)
            {
                cbbRunCommands.SelectedIndex = runCommandsListBox.SelectedIndex;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // ToList copies the list but not its items. Unlike Apply, the project here gets the
            // dialog's own RunCommand objects.
            projectInfo.RunCommands = runCommands.ToList();
            projectInfo.UseRunCommand = useRunCommand;
            controlPane.UpdateProjectsDbItem(projectInfo);
            // Each .cmd file is written after the project record has been updated.
            SaveAsCmd();
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            // The project gets copies, so edits made after Apply stay in the dialog until OK or
            // Apply.
            projectInfo.RunCommands = runCommands.Select(item => new RunCommand
            {
                Name    = item.Name,
                Command = item.Command,
                UseAdministrator = item.UseAdministrator
            }).ToList();
            projectInfo.UseRunCommand = useRunCommand;
            controlPane.UpdateProjectsDbItem(projectInfo);
            SaveAsCmd();
        }

        private void SaveAsCmd()
        {
            // Only entries with text in commands are written. Each write error is reported on its
            // own, and the loop continues with the next entry.
            foreach (var item in runCommands)
            {
                try
                {
                    if (commands.TryGetValue(item, out var command))
                    {
                        File.WriteAllText(projectInfo.FullPath + @"\devenvx-" + item.Name + "-start.cmd", command);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("写入 devenvx-" + item.Name + "-start.cmd 错误：" + ex.Message);
                }
            }
        }

        private void btnSetDefault_Click(object sender, RoutedEventArgs e)
        {
            // The combo box's index matches runCommands, because that collection is the combo
            // box's ItemsSource.
            useRunCommand = runCommands[cbbRunCommands.SelectedIndex].Name;
            tblState.Text = "✔";
        }

        private void hideOrderBoxButton_Click(object sender, RoutedEventArgs e)
        {
            // Detaches the collection while the box is hidden. btnEdit_Click attaches it again and
            // selects the first entry.
            runCommandsListBox.ItemsSource = null;
            orderBox.Visibility = Visibility.Collapsed;
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            orderBox.Visibility = Visibility.Visible;
            runCommandsListBox.ItemsSource = runCommands;
            runCommandsListBox.DisplayMemberPath = "Name";
            runCommandsListBox.SelectedIndex = 0;
        }

        private void btnPosUp_Click(object sender, RoutedEventArgs e)
        {
            var newIndex = runCommandsListBox.SelectedIndex - 1;
            // With the first entry selected, newIndex is -1 and nothing moves.
            if (newIndex < 0) return;
            var rc = runCommandsListBox.SelectedItem as RunCommand;
            runCommands.Remove(rc);
            runCommands.Insert(newIndex, rc);
            runCommandsListBox.SelectedIndex = newIndex;
            // Removing the combo box's selected item clears its selection, so it is set again.
            if (cbbRunCommands.SelectedItem == null)
                cbbRunCommands.SelectedItem = rc;
        }

        private void btnPosDown_Click(object sender, RoutedEventArgs e)
        {
            var newIndex = runCommandsListBox.SelectedIndex + 1;
            // With the last entry selected, newIndex equals the item count, so nothing moves.
            if (newIndex >= runCommandsListBox.Items.Count) return;
            var rc = runCommandsListBox.SelectedItem as RunCommand;
            runCommands.Remove(rc);
            runCommands.Insert(newIndex, rc);
            runCommandsListBox.SelectedIndex = newIndex;
            if (cbbRunCommands.SelectedItem == null)
                cbbRunCommands.SelectedItem = rc;
        }

        private void chkUseAdmin_Checked(object sender, RoutedEventArgs e)
        {
            (cbbRunCommands.SelectedItem as RunCommand).UseAdministrator = chkUseAdmin.IsChecked.GetValueOrDefault();
        }

        private void btnImportCmd_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
