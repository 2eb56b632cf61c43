/*
 * Pane for node projects whose version is picked from the folder names under ../node. The
 * constructor fills the version submenu and then starts the version watcher. Picking an entry
 * stores the folder name as the selected project's LangVersion, saves it, and serves the project
 * again if it is running. Its run commands are fixed to dev and serve.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DevEnvX.Panes;

internal class NodeJsControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "node";

    protected override string DefaultLangVersion { get; } = "node-v22";

    public NodeJsControlPane()
    {
        RefeshLangVersions();
        LangVersionWatcherStart();
    }

    public override void RefeshLangVersions()
    {
        // Cleared first so that a repeated call does not duplicate entries.
        switchLangVersionMenuItem.Items.Clear();
        // Relative to the process's current directory. Each subfolder becomes one entry named
        // after it, and GetDirectories throws when the folder is absent.
        DirectoryInfo nodeDir = new DirectoryInfo("../node");
        foreach (DirectoryInfo versionDir in nodeDir.GetDirectories())
        {
            MenuItem menuItem = new MenuItem() { Header = versionDir.Name };
            menuItem.Click += nodeVersionMenu_Click;
            switchLangVersionMenuItem.Items.Add(menuItem);
        }
    }

    public override List<RunCommand> GetRunCommands()
    {
        return new List<RunCommand>()
        {
            new RunCommand() { Name = "dev" },
            new RunCommand() { Name = "serve" },
        };
    }

    private void nodeVersionMenu_Click(object sender, RoutedEventArgs e)
    {
        MenuItem menuItem = sender as MenuItem;
        // Acts on the list's selected project. A folder named "node-v20" gives LangVersion
        // "node-v20".
        ProjectListBoxItem item = listMyProjects.SelectedItem as ProjectListBoxItem;
        ProjectInfo info = item.Info;
        info.LangVersion = menuItem.Header as string;
        UpdateProjectsDbItem(info);
        // A running project is served again through StartProjectServe; a stopped one only has the
        // new setting saved.
        if (info.Running)
        {
            StartProjectServe(item);
        }
    }

    public override void ProjectsContextMenuOpening()
    {
        base.ProjectsContextMenuOpening();
        // Set on each opening, after the base call.
        switchLangVersionMenuItem.Header = "选择 Node 版本";
        switchLangVersionMenuItem.Visibility = Visibility.Visible;
    }
}
