/*
 * Pane for php projects that adds a server tab hosting a PhpServerView and forwards start, stop,
 * port and browse requests to it. Ready creates the view before RefeshLangVersions runs, because
 * that method fills the view's combo box. Version folders under ../php feed both that combo box
 * and the per-project version menu. On load, a project whose vhost file Name_Port.conf already
 * exists is marked running.
 */
using DevEnvX.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DevEnvX.Panes;

internal class PHPControlPane : BaseControlPane
{
    /// <summary>
    /// Created in LoadServerView during Ready, and null before that.
    /// </summary>
    private PhpServerView phpServer;
    /// <summary>
    /// Shown after the tab title in the server tab header; LoadServerView gives it its initial
    /// text.
    /// </summary>
    public TextBlock tblApacheState;

    protected override string LitProjectType { get; } = "php";

    protected override string DefaultLangVersion { get; } = "php-8";

    public PHPControlPane() { }

    public override void Ready()
    {
        base.Ready();
        // Must precede RefeshLangVersions, which reads phpServer.
        LoadServerView();
        RefeshLangVersions();
        LangVersionWatcherStart();
    }

    public override void RefeshLangVersions()
    {
        // Keeps the current combo box choice across the rebuild. When there was none, or its
        // folder is gone, the first version folder is chosen.
        object selectedVersion = phpServer.cbbPHPs.SelectedItem;
        phpServer.cbbPHPs.Items.Clear();
        switchLangVersionMenuItem.Items.Clear();
        DirectoryInfo phpRoot = new DirectoryInfo("../php");
        foreach (DirectoryInfo versionDir in phpRoot.GetDirectories())
        {
            phpServer.cbbPHPs.Items.Add(versionDir.Name);
            MenuItem menuItem = new MenuItem() { Header = versionDir.Name };
            menuItem.Click += PhpVersionMenu_Click;
            switchLangVersionMenuItem.Items.Add(menuItem);
        }
        phpServer.cbbPHPs.SelectedItem = selectedVersion;
        if (phpServer.cbbPHPs.SelectedItem == null && phpServer.cbbPHPs.Items.Count > 0)
        {
            phpServer.cbbPHPs.SelectedIndex = 0;
        }
    }

    private void LoadServerView()
    {
        StackPanel header = new StackPanel() { Orientation = Orientation.Horizontal };
        header.Children.Add(new TextBlock() { Text = "服务器" });
        tblApacheState = new TextBlock() { Text = "(未运行)" };
        header.Children.Add(tblApacheState);

        phpServer = new PhpServerView();
        phpServer.Init(this);
        tabControl.Items.Add(new TabItem() { Header = header, Content = phpServer });

        // Bare file names in the vhosts folder, resolved against the current directory.
        List<string> vhostFiles = Directory.GetFiles("../apache24/conf/vhosts/")
            .Select(item => Path.GetFileName(item))
            .ToList();
        if (vhostFiles.Count > 0)
        {
            foreach (ProjectListBoxItem item in listMyProjects.Items)
            {
                // Case-insensitive match, so project "blog" on port 8080 matches "Blog_8080.conf".
                int index = vhostFiles.FindIndex(file =>
                    file.Equals($"{item.Info.Name}_{item.Info.Port}.conf", StringComparison.OrdinalIgnoreCase));
                if (index != -1)
                {
                    item.Info.Running = true;
                    item.SetState(ProjectState.Running);
                    // Removing the matched file keeps it from marking a second project with the
                    // same name and port as running.
                    vhostFiles.RemoveAt(index);
                }
            }
        }
    }

    private void PhpVersionMenu_Click(object sender, RoutedEventArgs e)
    {
        MenuItem menuItem = sender as MenuItem;
        // Acts on the selected project. The vhost is written even when the project is stopped;
        // only a running project starts the server.
        ProjectInfo info = (listMyProjects.SelectedItem as ProjectListBoxItem).Info;
        info.LangVersion = menuItem.Header as string;
        UpdateProjectsDbItem(info);
        phpServer.WriteVirtualHost(info);
        if (info.Running)
        {
            phpServer.StartServer();
        }
    }

    public override void StartProjectServe(ProjectListBoxItem item)
    {
        phpServer.StartProjectServe(item.Info);
    }

    public override void StopProjectServe(ProjectListBoxItem item)
    {
        phpServer.StopProjectServe(item.Info);
    }

    public override void StartServer()
    {
        phpServer.StartServer();
    }

    public override void StopServer()
    {
        phpServer.StopServer();
    }

    public override void ProjectsContextMenuOpening()
    {
        base.ProjectsContextMenuOpening();
        // PHP projects get the custom start script item and the version submenu, while the
        // edit-script item is hidden.
        customStartScriptMenuItem.Visibility = Visibility.Visible;
        switchLangVersionMenuItem.Visibility = Visibility.Visible;
        editCustomStartScriptMenuItem.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// When the server's default port is enabled, its ListenPort is used; otherwise the base pane's
    /// port is returned.
    /// </summary>
    public override int GetPort()
    {
        if (phpServer.DefaultPortEnabled)
        {
            return phpServer.ListenPort;
        }
        return base.GetPort();
    }

    /// <summary>
    /// Only makes sure the server is running; no base implementation is called here.
    /// </summary>
    public override void BrowseProjectWeb()
    {
        if (!phpServer.IsRunning)
        {
            phpServer.StartServer();
        }
    }
}
