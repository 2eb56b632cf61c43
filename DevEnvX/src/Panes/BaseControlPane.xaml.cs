/*
 * Runs a pane that lists one language's projects and keeps them in a LiteDB collection named from
 * LitProjectType (for example "php_projects"). It starts, stops, opens and reorders these
 * projects. Ready must run first: it opens the shared data.db, binds myProjects and loads the
 * label filter from config/label.txt, which a FileSystemWatcher reloads on the UI thread when the
 * file changes. LoadProjectList rebuilds the list from the collection, filtered by label and name
 * and sorted by OrderNo, and it reuses the ProjectInfo instances of running projects because
 * customServerProcesses is keyed by them. Starting a project runs devenvx-{command}-start.cmd in
 * its folder with PORT set and records the process; the process's Exited event marks the project
 * stopped and saves it, while stopping kills the process tree with taskkill. Dragging in the list
 * renumbers OrderNo for every listed project so the descending sort keeps the new order, and
 * subclasses change behaviour through the virtual members.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DevEnvX.Dialogs;
using GongSolutions.Wpf.DragDrop;
using HandyControl.Data;
using LiteDB;
using Forms = System.Windows.Forms;
using MessageBox = HandyControl.Controls.MessageBox;

namespace DevEnvX.Panes
{
    /// <summary>
    /// BaseControlPane.xaml 的交互逻辑
    /// </summary>
    public partial class BaseControlPane : UserControl, IDropTarget
    {
        /// <summary>
        /// Version prefix that AddProject uses to pick a runtime folder under ../{LitProjectType};
        /// null leaves new projects with no LangVersion.
        /// </summary>
        protected virtual string DefaultLangVersion => null;
        /// <summary>
        /// Server process for each started project, keyed by the ProjectInfo object.
        /// StartProjectServe adds entries and CustomServerProcess_Exited removes them;
        /// LoadProjectList reuses running keys so lookups still match after a reload.
        /// </summary>
        protected Dictionary<ProjectInfo, Process> customServerProcesses = new Dictionary<ProjectInfo, Process>();
        /// <summary>
        /// Inner browser windows keyed by URL, so opening the same project again brings back its
        /// window; an entry is removed when its window closes.
        /// </summary>
        Dictionary<string, WebBrowseWindow> webBrowseWindows = new Dictionary<string, WebBrowseWindow>();
        /// <summary>
        /// Static, so every pane shares the one data.db, which the first Ready call opens.
        /// </summary>
        private static LiteDatabase liteDb;
        /// <summary>
        /// Null until Ready runs; every list, port and reorder method reads or writes through it.
        /// </summary>
        private ILiteCollection<ProjectInfo> myProjects;

        /// <summary>
        /// Write time of label.txt when the label checkboxes were last built; the default value
        /// makes the first submenu opening always build them.
        /// </summary>
        private DateTime label_txt_lastWriteTime = new DateTime();
        /// <summary>
        /// Filter index chosen before the current one; cbbProjFilter_SelectionChanged uses it to
        /// return from the edit entry and to skip a reload.
        /// </summary>
        private int lastProjFilterSelectedIndex;
        /// <summary>
        /// Static, and used on the UI thread by GetPort.
        /// </summary>
        private static Random rand = new Random();

        /// <summary>
        /// Collection name, for example "php_projects" for the default type.
        /// </summary>
        private string LitProjectCollection => LitProjectType + "_projects";
        /// <summary>
        /// Project kind of the pane: it names the collection and the runtime folder ../{type}, and
        /// chooses between PhpPath and NodePath when a project starts.
        /// </summary>
        protected virtual string LitProjectType => "php";

        /// <summary>
        /// Keeps the lines of config/label.txt in static state shared by all instances. It rereads
        /// them when the file is changed, renamed or deleted, then calls the action given to its
        /// instance.
        /// </summary>
        private class LabelWatcher
        {
            static FileSystemWatcher watcher;
            static string[] lines = null;

            public static string[] Lines => lines;

            /// <summary>
            /// Callback run after each reread; it runs on the watcher's thread, not the UI thread.
            /// </summary>
            Action labelChangedAction = null;
            public LabelWatcher(Action labelChangedAction)
            {
                this.labelChangedAction = labelChangedAction;
                if (watcher == null)
                {
                    // Lines are read before the watcher is set up, so Lines holds the current
                    // labels as soon as the constructor returns.
                    lines = ReadLines();
                    string path = "config/label.txt";
                    string dirname = Path.GetDirectoryName(path);
                    string filename = Path.GetFileName(path);
                    // Watches only label.txt in the config folder for content writes and renames;
                    // all three handlers below reread and notify in the same way.
                    var labelFileWatcher = new FileSystemWatcher()
                    {
                        Path = dirname,
                        Filter = filename,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    };
                    labelFileWatcher.Changed += OnLabelFileChanged;
                    labelFileWatcher.Renamed += OnLabelFileRenamed;
                    labelFileWatcher.Deleted += OnLabelFileDeleted;
                    labelFileWatcher.EnableRaisingEvents = true;
                }
            }

            /// <summary>
            /// If the file stays deleted, ReadLines gives up after its retries and Lines becomes
            /// empty, leaving the filter with only its fixed entries.
            /// </summary>
            private void OnLabelFileDeleted(object sender, FileSystemEventArgs e)
            {
                lines = ReadLines();
                labelChangedAction?.Invoke();
            }

            private void OnLabelFileRenamed(object sender, RenamedEventArgs e)
            {
                lines = ReadLines();
                labelChangedAction?.Invoke();
            }

            private void OnLabelFileChanged(object sender, FileSystemEventArgs e)
            {
                lines = ReadLines();
                labelChangedAction?.Invoke();
            }

            public string[] ReadLines()
            {
                string[] result = null;
                // ReadAllLines is retried up to 100 times, 100 ms apart (about 10 seconds at
                // most), because a watcher event can arrive while the editor still holds the file;
                // if every attempt fails, as when the file is deleted, no labels are returned.
                for (int i = 0; i < 100; ++i)
                {
                    try
                    {
                        result = File.ReadAllLines("config/label.txt");

                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message);
                        Thread.Sleep(100);
                        continue;
                    }
                    break;
                }
                return result ?? new string[0];
            }
        }

        public BaseControlPane()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Binds myProjects, so it must run before any list, port or reorder method. The database
        /// is opened only on the first call from any pane, and an override that skips this base
        /// call leaves myProjects null.
        /// </summary>
        public virtual void Ready()
        {
            if (liteDb == null)
            {
                string path = "data.db";
                liteDb = new LiteDatabase(path);
            }
            // 创建表
            myProjects = liteDb.GetCollection<ProjectInfo>(LitProjectCollection);

            //  监听标签文件修改
            new LabelWatcher(() =>
            {
                // The watcher calls back off the UI thread, so the combo box is refilled through
                // the Dispatcher. The selection handler is detached meanwhile, because clearing
                // and reselecting items would otherwise fire it and reload the project list.
                Dispatcher.Invoke(() =>
                {
                    cbbProjFilter.SelectionChanged -= cbbProjFilter_SelectionChanged;
                    this.LoadProjFilterLabel(LabelWatcher.Lines);
                    cbbProjFilter.SelectionChanged += cbbProjFilter_SelectionChanged;
                });
            });
            // First fill, from the lines LabelWatcher read in its constructor.
            this.LoadProjFilterLabel(LabelWatcher.Lines);
        }

        private void GeekDesk_Loaded(object sender, RoutedEventArgs e)
        {

        }


        /// <summary>
        /// Rebuilds listMyProjects from the collection. A label filters by exact membership in a
        /// project's Label list, search filters by substring of Name, and a higher OrderNo comes
        /// first; each filter is skipped when null or empty.
        /// </summary>
        private void LoadProjectList(string label, string search)
        {
            // The all entry in either language means no label filter.
            if (label == "全部" || label == "All")
            {
                label = null;
            }
            // Running projects keep their instances, which the server processes are stored under.
            var running = customServerProcesses.Keys.Concat(GetProjects()).Where(info => info.Running).ToList();
            listMyProjects.Items.Clear();
            var query = myProjects.Query();
            if (!string.IsNullOrEmpty(label))
            {
                query = query.Where(item => item.Label.Contains(label));
            }
            if (!string.IsNullOrEmpty(search))
            {
                query = query.Where(item => item.Name.Contains(search));
            }
            foreach (var item in query.OrderByDescending(item => item.OrderNo).ToList())
            {
                if (string.IsNullOrEmpty(item.Uid))
                {
                    item.Uid = Guid.NewGuid().ToString();
                    myProjects.Update(item);
                }
                // An empty command list gets the defaults for display only; this is not written
                // back unless the record is saved later.
                if (item.RunCommands.Count == 0)
                {
                    item.RunCommands = GetRunCommands();
                }
                // Matching by Id swaps in the running instance, which keeps its Running flag and
                // its process entry.
                var info = running.FirstOrDefault(r => r.Id == item.Id);
                var projLbItem = new ProjectListBoxItem(info ?? item, ProjectListBoxItem_Command);
                if (info != null)
                    projLbItem.SetState(ProjectState.Running);
                listMyProjects.Items.Add(projLbItem);
            }
        }

        public void ProjectListBoxItem_Command(ProjectListBoxItem sender, string command)
        {
            switch (command)
            {
                case "console":
                    this.console_MenuItem_Click(null, null);
                    break;
                case "browser":
                    this.browseProjectWebMenuItem_Click(null, null);
                    break;
                case "todo":
                    MainWindow.Current.StartTodoApp2(sender.Info);
                    break;
            }
        }

        /// <summary>
        /// The selection handler depends on this fixed layout: index 0 is "全部", then each non-empty
        /// line, then a separator, and the last index is "编辑标签". With lines "web" and "api" there
        /// are 5 items and the edit entry is index 4.
        /// </summary>
        private void LoadProjFilterLabel(string[] lines)
        {
            // The selected label is kept across reloads by its text, so removed lines before it do
            // not shift the choice; with none, or with it gone, "全部" is chosen.
            var selected = cbbProjFilter.SelectedItem as string;
            cbbProjFilter.Items.Clear();
            cbbProjFilter.Items.Add("全部");
            foreach (string item in lines)
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }
                cbbProjFilter.Items.Add(item);
            }
            cbbProjFilter.Items.Add(new Separator() { Margin = new Thickness(0, 0, 0, 0) });
            cbbProjFilter.Items.Add("编辑标签");

            cbbProjFilter.SelectedIndex = Math.Max(cbbProjFilter.Items.IndexOf(selected), 0);
        }

        /// <summary>
        /// Shared Checked/Unchecked handler for the label checkboxes: it adds or removes the box's
        /// text in the selected project's labels and saves the record at once.
        /// </summary>
        private void chkProjLabel_Checked(object sender, RoutedEventArgs e)
        {
            var info = (listMyProjects.SelectedItem as ProjectListBoxItem).Info;
            var chk = (sender as CheckBox);
            if (chk.IsChecked == true)
            {
                info.Label.Add(chk.Content as string);
            }
            else
            {
                info.Label.Remove(chk.Content as string);
            }
            UpdateProjectsDbItem(info);
        }

        /// <summary>
        /// Accepts a folder dropped from the shell. Only the first path counts, it must be an
        /// existing directory, and it is added only if no listed item has the same full path.
        /// </summary>
        private void listMyProjects_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // 获取拖动的数据
                var dropData = (string[])e.Data.GetData(DataFormats.FileDrop);
                string path = dropData[0];
                if (!Directory.Exists(path))
                {
                    return;
                }
                bool exists = false;

                foreach (var item in listMyProjects.Items)
                {
                    // Both sides go through GetFullPath, so different forms of the same path, such
                    // as relative and absolute, compare equal.
                    if (Path.GetFullPath((item as ProjectListBoxItem).Info.FullPath) == Path.GetFullPath(dropData[0]))
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    this.AddProject(dropData[0]);
                }
            }
        }
        /// <summary>
        /// Picks a random port from 3000 to 29998 (Next excludes its upper bound). It retries while
        /// the port is reserved by the main window or already used by a project in this pane's
        /// collection, and loops until it finds a free one.
        /// </summary>
        public virtual int GetPort()
        {
            int port;
            while (true)
            {
                port = rand.Next(3000, 29999);
                if (MainWindow.Current.ReservedPorts.Contains(port))
                {
                    continue;
                }
                var arr = myProjects.Query().Where(item => item.Port == port).FirstOrDefault();
                if (arr == null)
                {
                    break;
                }
            }
            return port;
        }

        /// <summary>
        /// Default run commands; the first, "debug", becomes a new project's chosen command, so its
        /// script is devenvx-debug-start.cmd.
        /// </summary>
        public virtual List<RunCommand> GetRunCommands() => new List<RunCommand>() { new RunCommand() { Name = "debug" }, new RunCommand() { Name = "release" } };

        /// <summary>
        /// Creates a record for a project folder, puts it at the top of both the list and the
        /// collection, and selects it.
        /// </summary>
        private void AddProject(string projDir)
        {
            var name = Path.GetFileName(projDir);
            var port = GetPort();
            // Takes the last folder under ../{type} whose name starts with the prefix, in the
            // order GetDirectories returns them; with no match, Last throws.
            var langVersion = DefaultLangVersion != null ?
                Directory.GetDirectories($"../{LitProjectType}")
                .Select(item => Path.GetFileName(item))
                .Where(item => item.StartsWith(DefaultLangVersion)).Last() : null;
            // appDir ends with a separator. With the working directory at X\bin, appDir is X\, so
            // a project at X\www\site is stored as "..\www\site"; a folder outside X keeps its
            // absolute path.
            var appDir = Path.GetFullPath("../");
            projDir = Path.GetFullPath(projDir);
            var projInfo = new ProjectInfo()
            {
                Uid = Guid.NewGuid().ToString(),
                Name = name,
                DomainName = name + ".local",
                Label = new List<string>(),
                NeedServer = true,
                Location = projDir.Replace(appDir, "..\\"),
                Port = port,
                LangVersion = langVersion,
                // One above the highest stored number, so the new project comes first after a
                // drag too, and with projects hidden by the filter.
                OrderNo = myProjects.Count() == 0 ? 0 : myProjects.Max(item => item.OrderNo) + 1,
                RunCommands = GetRunCommands(),
            };
            // The first run command becomes the one StartProjectServe uses by default.
            projInfo.UseRunCommand = projInfo.RunCommands[0].Name;
            var proj = new ProjectListBoxItem(projInfo, ProjectListBoxItem_Command);
            // Inserted at index 0 to match its highest OrderNo.
            listMyProjects.Items.Insert(0, proj);
            myProjects.Insert(projInfo);
            listMyProjects.SelectedIndex = 0;
            listMyProjects.ScrollIntoView(listMyProjects.SelectedItem);
        }

        private void removeProject_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var ret = MessageBox.Show("确定移除吗？", "是否移除", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (ret == MessageBoxResult.OK)
            {
                var projLbItem = listMyProjects.SelectedItem as ProjectListBoxItem;
                // The record is deleted before the list item is removed, and the hosts entry goes
                // by DomainName, or Name + ".local" when that is empty.
                myProjects.Delete(projLbItem.Info.Id);
                listMyProjects.Items.Remove(projLbItem);
                MainWindow.Current.HostsManager.RemoveEntry(projLbItem.Info.EffectiveDomainName);

                try
                {
                    MainWindow.Current.CloseTodoApp2(projLbItem.Info.Uid);
                    //删除项目相关文件
                    File.Delete($"../TODO/{projLbItem.Info.Uid}.db");
                }
                catch { }
            }
        }

        /// <summary>
        /// Hook run at the end of context menu opening, after the base has reset the items, so a
        /// subclass can show its own entries, including the ones collapsed there.
        /// </summary>
        public virtual void ProjectsContextMenuOpening() { }

        /// <summary>
        /// Resets the menu for the selected project. With no selection the menu is cancelled, a
        /// missing folder leaves only the warning, properties and remove entries, and browse and
        /// stop are enabled only while the project runs.
        /// </summary>
        private void listMyProjects_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (listMyProjects.SelectedItem == null)
            {
                e.Handled = true;
                return;
            }
            foreach (UIElement item in listMyProjects.ContextMenu.Items)
            {
                item.Visibility = Visibility.Visible;
            }
            // These entries start hidden on each opening and are left to
            // ProjectsContextMenuOpening to show.
            warnNonExistsMenuItem.Visibility = Visibility.Collapsed;
            customStartScriptMenuItem.Visibility = Visibility.Collapsed;
            switchLangVersionMenuItem.Visibility = Visibility.Collapsed;
            visualStudioIDE_MenuItem.Visibility = Visibility.Collapsed;
            browseProjectWebMenuItem.IsEnabled = false;
            stopWebServeMenuItem.IsEnabled = false;

            var projInfo = (listMyProjects.SelectedItem as ProjectListBoxItem).Info;
            if (!Directory.Exists(projInfo.FullPath))
            {
                foreach (UIElement item in listMyProjects.ContextMenu.Items)
                {
                    item.Visibility = Visibility.Collapsed;
                }
                warnNonExistsMenuItem.Visibility = Visibility.Visible;
                projectPropertyMenuItem.Visibility = Visibility.Visible;
                removeProjectMenuItem.Visibility = Visibility.Visible;
                return;
            }
            if (projInfo.Running)
            {
                browseProjectWebMenuItem.IsEnabled = true;
                stopWebServeMenuItem.IsEnabled = true;
            }

            useCustomStarterMenuItem.IsChecked = projInfo.UseCustomStarter;

            // Checks only the version entry whose header equals the project's LangVersion.
            foreach (MenuItem item in switchLangVersionMenuItem.Items)
            {
                if (item.Header as string == projInfo.LangVersion)
                {
                    item.IsChecked = true;
                }
                else
                {
                    item.IsChecked = false;
                }
            }
            // 清除选中项目
            foreach (CheckBox item in projLabelPanel.Children)
            {
                // Handlers are removed before the boxes are cleared, so unchecking does not strip
                // labels from the project; labelMenuItem_SubmenuOpened sets the real states and
                // attaches the handlers again.
                item.Checked -= chkProjLabel_Checked;
                item.Unchecked -= chkProjLabel_Checked;
                item.IsChecked = false;
            }


            this.ProjectsContextMenuOpening();
        }

        /// <summary>
        /// Hook called first whenever the browse command runs.
        /// </summary>
        public virtual void BrowseProjectWeb() { }

        /// <summary>
        /// Opens the selected project in a browser, starting its server first if it is not running.
        /// </summary>
        private void browseProjectWebMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.BrowseProjectWeb();

            var projInfo = (listMyProjects.SelectedItem as ProjectListBoxItem).Info;
            if (!projInfo.Running)
            {
                // 启动服务
                var item = listMyProjects.SelectedItem as ProjectListBoxItem;
                // StartProjectServe runs on the UI thread through the Dispatcher; the task then
                // waits one second, so the wait dialog stays up after the start call.
                PleaseWaitDialog.ShowPleaseWait(Task.Run(async () =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        StartProjectServe(item);
                    });
                    await Task.Delay(1000);
                }), Window.GetWindow(this));
            }
            string url;
            if (MainWindow.Current.hostsMappingMenuItem.IsChecked)
            {
                var domainName = projInfo.EffectiveDomainName;
                url = $"http://{domainName}:{projInfo.Port}";
                MainWindow.Current.HostsManager.AddEntry("127.0.0.1", domainName);
            }
            else
            {
                url = $"http://localhost:{(listMyProjects.SelectedItem as ProjectListBoxItem).Info.Port}";
            }
            if (MainWindow.Current.Settings.useInnerWebBrowser)
            {
                WebBrowseWindow win;
                // One inner window per URL: a new window is registered, and an existing one is
                // restored if minimized and brought forward.
                if (!webBrowseWindows.ContainsKey(url))
                {
                    win = new WebBrowseWindow(url);
                    win.Show();
                    win.Closed += WebBrower_Closed;
                    webBrowseWindows.Add(url, win);
                }
                else
                {
                    win = webBrowseWindows[url];
                    if (win.WindowState == WindowState.Minimized)
                    {
                        win.WindowState = WindowState.Normal;
                    }
                    win.Activate();
                    win.Show();
                }
            }
            else
            {
                // Otherwise the URL goes to the shell, which opens it in the default browser.
                Process.Start(url);
            }
        }

        /// <summary>
        /// Removes the window's entry by its homeUrl, so the next browse to that address creates a
        /// new window.
        /// </summary>
        private void WebBrower_Closed(object sender, EventArgs e)
        {
            (sender as WebBrowseWindow).Closed -= this.WebBrower_Closed;
            webBrowseWindows.Remove((sender as WebBrowseWindow).homeUrl);
        }

        /// <summary>
        /// Starts or restarts the project's server. Any existing process is killed first, then the
        /// chosen run command's script runs in the project folder and its process is recorded.
        /// </summary>
        public virtual void StartProjectServe(ProjectListBoxItem projLbItem)
        {
            try
            {
                // Running is set before the start is attempted and cleared again if the script is
                // missing or the start throws.
                projLbItem.Info.Running = true;
                var projInfo = projLbItem.Info;
                if (MainWindow.Current.hostsMappingMenuItem.IsChecked)
                {
                    var domainName = projInfo.EffectiveDomainName;
                    MainWindow.Current.HostsManager.AddEntry("127.0.0.1", domainName);
                }
                // Exited is detached before the kill, so stopping the old process does not mark
                // the restarted project as stopped through CustomServerProcess_Exited.
                if (customServerProcesses.TryGetValue(projInfo, out var process) && process != null)
                {
                    process.Exited -= this.CustomServerProcess_Exited;
                    this.StopCustomServer(projInfo);
                    customServerProcesses.Remove(projInfo);
                }
                if (!customServerProcesses.TryGetValue(projInfo, out var runningProcess) || runningProcess == null || customServerProcesses[projInfo].HasExited)
                {
                    projLbItem.SetState(ProjectState.Running);
                    // Environment for the script: the project's LangVersion sets the PHP or Node
                    // runtime depending on the pane type; other types leave both as loaded.
                    var envVar = LocalEnvVar.Load();
                    switch (LitProjectType)
                    {
                        case "php":
                            envVar.PhpPath = projInfo.LangVersion;
                            break;
                        case "node":
                            envVar.NodePath = projInfo.LangVersion;
                            break;
                    }
                    
                    // If UseRunCommand names no command, the result is null, and the Name access
                    // below throws into the catch, which reports a failed start.
                    var runCommand = projInfo.UseRunCommand != null ? projInfo.RunCommands.Where(item => item.Name == projInfo.UseRunCommand).FirstOrDefault()
                     : projInfo.RunCommands[0];
                    // The script is devenvx-{command}-start.cmd in the project folder, for example
                    // devenvx-debug-start.cmd, run after set PORT={port}.
                    if (File.Exists(projInfo.FullPath + $"/devenvx-{runCommand.Name}-start.cmd"))
                    {
                        customServerProcesses[projInfo] = LocalEnvVar.ExecCmd(runCommand.UseAdministrator, envVar, projInfo.FullPath, $"set PORT={projInfo.Port}", $"devenvx-{runCommand.Name}-start.cmd");
                        // Exited fires only when EnableRaisingEvents is set, and that event is
                        // what returns the project to stopped.
                        customServerProcesses[projInfo].EnableRaisingEvents = true;
                        customServerProcesses[projInfo].Exited += this.CustomServerProcess_Exited;
                    }
                    else
                    {
                        projLbItem.Info.Running = false;
                        projLbItem.SetState(ProjectState.Stopped);
                        MessageBox.Show("未配置 " + runCommand.Name + " 运行脚本");
                    }
                }
            }
            catch (Exception e)
            {
                projLbItem.Info.Running = false;
                projLbItem.SetState(ProjectState.Stopped);
                MessageBox.Show("启动失败：" + e.Message);
            }
        }

        /// <summary>
        /// Removes the hosts entry and kills the process. The caller sets Running and the item
        /// state, and the dictionary entry goes once Exited fires.
        /// </summary>
        public virtual void StopProjectServe(ProjectListBoxItem item)
        {
            MainWindow.Current.HostsManager.RemoveEntry(item.Info.EffectiveDomainName);
            if (customServerProcesses.TryGetValue(item.Info, out var process) && process != null)
            {
                this.StopCustomServer(item.Info);
            }
        }

        /// <summary>
        /// Exited arrives on a worker thread, so the work runs on the UI thread. The project is
        /// found by its process object, marked stopped in its list item, removed from the
        /// dictionary and saved with Running false.
        /// </summary>
        private void CustomServerProcess_Exited(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                var projInfo = customServerProcesses.Where(item => item.Value == sender).Select(item => item.Key).FirstOrDefault();
                projInfo.Running = false;
                foreach (ProjectListBoxItem item in listMyProjects.Items)
                {
                    if (item.Info == projInfo)
                    {
                        item.SetState(ProjectState.Stopped);
                        // The entry is removed only when a listed item holds this same instance.
                        customServerProcesses.Remove(item.Info);
                        break;
                    }
                }
                UpdateProjectsDbItem(projInfo);
            });
        }

        /// <summary>
        /// taskkill /F /T ends the process and every child it started, such as a server launched by
        /// the script, and the call waits for taskkill to finish. The dictionary entry is left for
        /// the Exited handler to remove.
        /// </summary>
        public void StopCustomServer(ProjectInfo info)
        {
            try
            {
                if (customServerProcesses.TryGetValue(info, out var process) && process != null)
                {
                    if (!process.HasExited)
                    {
                        var psi = new ProcessStartInfo();
                        psi.FileName = "taskkill";
                        psi.Arguments = $"/F /T /PID {process.Id}";
                        psi.CreateNoWindow = false;
                        psi.UseShellExecute = false;
                        Process.Start(psi)?.WaitForExit();
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("停止时发生异常：" + e.Message);
            }
        }

        /// <summary>
        /// Starts the selected project through the overridable StartProjectServe.
        /// </summary>
        private void projectRun_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var projItem = listMyProjects.SelectedItem as ProjectListBoxItem;
            this.StartProjectServe(projItem);
        }

        /// <summary>
        /// Marks the project stopped before killing its process; when Exited then fires, the
        /// handler sets the same state and saves it.
        /// </summary>
        private void stopWebServeMenuItem_Click(object sender, RoutedEventArgs e)
        {

            var projInfo = listMyProjects.SelectedItem as ProjectListBoxItem;
            projInfo.Info.Running = false;
            projInfo.SetState(ProjectState.Stopped);
            StopProjectServe(projInfo);
        }

        public virtual void StartServer() { }
        public virtual void StopServer() { }

        /// <summary>
        /// Opens the folder in VS Code through a shell that carries the project environment; if
        /// MainWindow.VSCodePath is missing, it shows a message and stops.
        /// </summary>
        private void openProjectByVSCode_Click(object sender, RoutedEventArgs e)
        {
            if (!System.IO.File.Exists(MainWindow.VSCodePath))
            {
                MessageBox.Show("未找到 Visual Studio Code");
                return;
            }
            var projLbItem = listMyProjects.SelectedItem as ProjectListBoxItem;
            var envVar = LocalEnvVar.Load();
            LocalEnvVar.ExecCmd(false, envVar, projLbItem.Info.Location, false, $"\"{MainWindow.VSCodePath}\" \"" + projLbItem.Info.FullPath + "\"", "exit");

        }
        /// <summary>
        /// Checks that the folder exists, then lets the shell open it.
        /// </summary>
        private void openProjectByExplorer_Click(object sender, RoutedEventArgs e)
        {
            var projInfo = (listMyProjects.SelectedItem as ProjectListBoxItem).Info;
            if (!System.IO.Directory.Exists(projInfo.FullPath))
            {
                MessageBox.Show("项目不存在");
                return;

            }
            Process.Start(projInfo.FullPath);
        }
        /// <summary>
        /// Opens a console in the project folder with the project's runtime in the environment;
        /// adminConsole_MenuItem_Click does the same with elevation.
        /// </summary>
        private void console_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var projInfo = (listMyProjects.SelectedItem as ProjectListBoxItem).Info;
            var envVar = LocalEnvVar.Load();
            // In a node pane LangVersion is the Node version; elsewhere PhpPath is set from it.
            if (LitProjectType == "node")
                envVar.NodePath = projInfo.LangVersion;
            else
                envVar.PhpPath = projInfo.LangVersion;
            LocalEnvVar.ExecCmd(false, envVar, projInfo.FullPath);
        }

        private void labelListEdit_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Builds the label checkboxes from label.txt when needed, then checks each one the
        /// selected project carries.
        /// </summary>
        private void labelMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {

            // A rebuild happens only when the file's write time differs from the one stored at the
            // last build; it discards the old boxes along with their handlers.
            var fileInfo = new FileInfo("config/label.txt");
            if (fileInfo.LastWriteTime != label_txt_lastWriteTime)
            {
                // 重置标签列表
                projLabelPanel.Children.Clear();
                label_txt_lastWriteTime = fileInfo.LastWriteTime;
                foreach (var line in File.ReadAllLines("config/label.txt"))
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    var chd = new CheckBox()
                    {
                        Content = line,
                        Margin = new Thickness(0, 4, 4, 0),
                    };
                    projLabelPanel.Children.Add(chd);
                }
            }
            var projLb = listMyProjects.SelectedItem as ProjectListBoxItem;
            // A record without labels gets an empty list so Contains and the Checked handler can
            // use it.
            if (projLb.Info.Label == null)
            {
                projLb.Info.Label = new List<string>();
            }

            var projLabel = projLb.Info.Label;
            foreach (CheckBox item in projLabelPanel.Children)
            {
                // The check state is set before the handlers are attached, so filling the boxes
                // never writes to the database; they are detached first, as the submenu can open
                // twice in one opening of the menu.
                item.Checked -= chkProjLabel_Checked;
                item.Unchecked -= chkProjLabel_Checked;
                // Contains over the list cast to objects compares each label with the box content
                // through object equality, which for strings is string equality.
                item.IsChecked = ((IEnumerable<object>)projLabel).Contains(item.Content);
                item.Checked += chkProjLabel_Checked;
                item.Unchecked += chkProjLabel_Checked;
            }
        }

        /// <summary>
        /// Clears the search and reloads with the current label.
        /// </summary>
        private void clearSearchBox_Click(object sender, RoutedEventArgs e)
        {
            searchTextBox.Text = "";
            LoadProjectList(cbbProjFilter.SelectedItem as string, searchTextBox.Text.Trim());
        }
        /// <summary>
        /// Toggles the menu item's check by hand and saves it as the project's UseCustomStarter
        /// flag.
        /// </summary>
        private void useCustomScript_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            (sender as MenuItem).IsChecked = !(sender as MenuItem).IsChecked;
            var projLbItem = listMyProjects.SelectedItem as ProjectListBoxItem;
            projLbItem.Info.UseCustomStarter = (sender as MenuItem).IsChecked;
            UpdateProjectsDbItem(projLbItem.Info);
        }
        /// <summary>
        /// Turns the custom starter on first, through the same toggle, then opens the script dialog
        /// for the project.
        /// </summary>
        private void editStartScript_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!useCustomStarterMenuItem.IsChecked)
            {
                useCustomScript_MenuItem_Click(this.useCustomStarterMenuItem, null);
            }
            var projLbItem = listMyProjects.SelectedItem as ProjectListBoxItem;
            var runDlg = new RunScriptDialog(this, projLbItem.Info) { Owner = Window.GetWindow(this) };
            runDlg.ShowDialog();
        }

        /// <summary>
        /// Indices follow LoadProjFilterLabel: 0 shows every project, the last opens label.txt for
        /// editing, and any other index filters by that label.
        /// </summary>
        private void cbbProjFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbbProjFilter.SelectedIndex == 0)
            {
                // No reload when returning from the edit entry, because the list did not change.
                if (lastProjFilterSelectedIndex != cbbProjFilter.Items.Count - 1)
                {
                    LoadProjectList(null, searchTextBox.Text);
                }
                lastProjFilterSelectedIndex = cbbProjFilter.SelectedIndex;
            }
            else if (cbbProjFilter.SelectedIndex == cbbProjFilter.Items.Count - 1)
            {
                // Opens label.txt in notepad3; saving it there makes the LabelWatcher reload the
                // filter.
                Process.Start(Path.GetFullPath("../apps/notepad3/notepad3.exe"), Path.GetFullPath("config/label.txt"));
                // Trace with 5 items and "web" at 1 chosen before: picking 4 opens the editor,
                // sets the last index to 4 and restores 1. That nested change sees last index 4,
                // skips the reload and records 1 again.
                int t = lastProjFilterSelectedIndex;
                lastProjFilterSelectedIndex = cbbProjFilter.SelectedIndex;
                cbbProjFilter.SelectedIndex = t;
            }
            else
            {
                if (lastProjFilterSelectedIndex != cbbProjFilter.Items.Count - 1)
                {
                    LoadProjectList(cbbProjFilter.SelectedItem as string, searchTextBox.Text);
                }
                lastProjFilterSelectedIndex = cbbProjFilter.SelectedIndex;
            }
        }

        private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Search runs on Enter, with the text trimmed.
        /// </summary>
        private void searchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LoadProjectList(cbbProjFilter.SelectedItem as string, searchTextBox.Text.Trim());
            }
        }

        /// <summary>
        /// On OK the list item is refreshed and the record saved; on cancel nothing is written
        /// here.
        /// </summary>
        private void projectProperty_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            ProjectInfo projInfo = (listMyProjects.SelectedItem as ProjectListBoxItem).Info;
            var win = new ProjectPropDialog(projInfo) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() == true)
            {
                (listMyProjects.SelectedItem as ProjectListBoxItem).Update();
                UpdateProjectsDbItem(projInfo);
            }
        }

        /// <summary>
        /// Writes the whole record back, matched by its Id.
        /// </summary>
        public void UpdateProjectsDbItem(ProjectInfo projInfo)
        {
            myProjects.Update(projInfo);
        }

        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Starts the folder picker in {workBaseDir}\{language}, creating that folder if needed;
        /// for example "D:\work" and "php" give D:\work\php.
        /// </summary>
        private void btnPushProj_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Forms.FolderBrowserDialog();
            dlg.Description = "添加 " + LitProjectType + " 项目";
            string dir = MainWindow.Current.Settings.workBaseDir;
            if (!dir.EndsWith("/") && !dir.EndsWith("\\"))
            {
                dir += "\\";
            }
            Directory.CreateDirectory(dir + MainWindow.Current.SelectedLangText);
            dlg.SelectedPath = Path.GetFullPath(dir + MainWindow.Current.SelectedLangText);
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.AddProject(dlg.SelectedPath);
            }
        }

        /// <summary>
        /// Drag state for the plain WPF drag handlers: the item under the press and its index, with
        /// -1 when there is none.
        /// </summary>
        private object _draggedItem;
        private int _draggedIndex = -1;

        private void ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var listBox = sender as ListBox;
            var point = e.GetPosition(listBox);
            // The hit ListBoxItem's DataContext is looked up in Items; if it is not in the list
            // the index is -1, and the drop later skips the move.
            var item = GetListBoxItemFromPoint(listBox, point);

            if (item != null)
            {
                _draggedItem = item.DataContext;
                _draggedIndex = listBox.Items.IndexOf(_draggedItem);
            }
        }

        private void ListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts on any move with the button held after a press on an item; DoDragDrop
            // blocks until the drop ends.
            if (e.LeftButton == MouseButtonState.Pressed && _draggedItem != null)
            {
                var listBox = sender as ListBox;
                var data = _draggedItem;
                System.Windows.DragDrop.DoDragDrop(listBox, data, DragDropEffects.Move);
            }
        }

        private void ListBox_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// Moves the dragged item to the target's index, then renumbers and saves every listed
        /// project even if nothing moved, and clears the drag state.
        /// </summary>
        private void ListBox_Drop(object sender, DragEventArgs e)
        {
            var listBox = sender as ListBox;
            var point = e.GetPosition(listBox);
            var item = GetListBoxItemFromPoint(listBox, point);

            if (_draggedItem != null && item != null)
            {
                var targetItem = item.DataContext;
                var targetIndex = listBox.Items.IndexOf(targetItem);

                // 移动数据项
                if (_draggedIndex != targetIndex && _draggedIndex != -1)
                {
                    listBox.Items.RemoveAt(_draggedIndex);
                    listBox.Items.Insert(targetIndex, _draggedItem);

                    // 更新选中项
                    listBox.SelectedItem = _draggedItem;
                }
            }
            var ret = listBox.Items.OfType<ProjectListBoxItem>().Select((projItem, index) =>
            {
                // OrderNo counts down from the item count: with 3 items the top gets 3 and the
                // bottom 1, so LoadProjectList's descending sort rebuilds this order.
                projItem.Info.OrderNo = listBox.Items.Count - index;
                return projItem.Info;
            }).ToList();
            myProjects.Update(ret);
            _draggedItem = null;
            _draggedIndex = -1;
        }
        /// <summary>
        /// Walks up the visual tree from the hit element to the enclosing ListBoxItem; returns null
        /// when the point is outside any item.
        /// </summary>
        private ListBoxItem GetListBoxItemFromPoint(ListBox listBox, Point point)
        {
            var result = VisualTreeHelper.HitTest(listBox, point);
            if (result == null)
            {
                return null;
            }

            DependencyObject obj = result.VisualHit;
            while (obj != null && !(obj is ListBoxItem))
            {
                obj = VisualTreeHelper.GetParent(obj);
            }

            return obj as ListBoxItem;
        }

        /// <summary>
        /// Info of every listed project, a set the label and search filter may have narrowed.
        /// </summary>
        public List<ProjectInfo> GetProjects()
        {
            var ret = new List<ProjectInfo>();
            foreach (ProjectListBoxItem item in this.listMyProjects.Items)
            {
                ret.Add(item.Info);
            }
            return ret;
        }
        public List<ProjectListBoxItem> GetProjectListBoxItems()
        {
            var ret = new List<ProjectListBoxItem>();
            foreach (ProjectListBoxItem item in this.listMyProjects.Items)
            {
                ret.Add(item);
            }
            return ret;
        }

        #region Implementation of IDropTarget

        void IDropTarget.DragEnter(IDropInfo dropInfo)
        {
        }

        /// <summary>
        /// Allows a move for any drag over the list; Drop filters out data that is not a project
        /// item.
        /// </summary>
        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            dropInfo.Effects = DragDropEffects.Move;

        }

        void IDropTarget.DragLeave(IDropInfo dropInfo)
        {
        }

        /// <summary>
        /// Reorders through GongSolutions drag and drop; the target index is taken before the
        /// dragged item is removed.
        /// </summary>
        void IDropTarget.Drop(IDropInfo dropInfo)
        {

            if (!(dropInfo.Data is ProjectListBoxItem))
            {
                return;
            }
            ListBox listBox = this.listMyProjects;
            object draggedItem = dropInfo.Data;
            object targetItem = dropInfo.TargetItem;

            if (draggedItem != null && targetItem != null)
            {
                // With [A, B, C], dropping A on C gives index 2 and [B, C, A]; dropping C on A
                // gives index 0 and [C, A, B].
                int targetIndex = listBox.Items.IndexOf(targetItem);

                listBox.Items.Remove(draggedItem);
                listBox.Items.Insert(targetIndex, draggedItem);

                listBox.SelectedItem = draggedItem;

                // Same renumbering as ListBox_Drop, saved for all listed projects.
                var ret = listBox.Items.OfType<ProjectListBoxItem>().Select((item, index) =>
                {
                    item.Info.OrderNo = listBox.Items.Count - index;
                    return item.Info;
                }).ToList();
                myProjects.Update(ret);
            }

        }

        public void DropHint(IDropHintInfo dropHintInfo)
        {

        }

        #endregion

        private void adminConsole_MenuItem_Click(object sender, RoutedEventArgs e)
        {

            var projInfo = (listMyProjects.SelectedItem as ProjectListBoxItem).Info;
            var envVar = LocalEnvVar.Load();
            if (LitProjectType == "node")
                envVar.NodePath = projInfo.LangVersion;
            else
                envVar.PhpPath = projInfo.LangVersion;
            LocalEnvVar.ExecCmd(true, envVar, projInfo.FullPath);
        }

        /// <summary>
        /// Hook run on the UI thread when a runtime folder appears, disappears or is renamed.
        /// </summary>
        public virtual void RefeshLangVersions()
        {
        }

        /// <summary>
        /// Watches ../{LitProjectType} for runtime folders; only create, delete and rename events
        /// are handled, each passed to the UI thread.
        /// </summary>
        public void LangVersionWatcherStart()
        {
            var fileWatcher = new FileSystemWatcher
            {
                Path = $"../{LitProjectType}",
                NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess,
                Filter = "*.*",
                EnableRaisingEvents = true
            };

            // Record all the events the FileSystemWatcher reports
            fileWatcher.Created += new FileSystemEventHandler(OnFileCreated);
            fileWatcher.Deleted += new FileSystemEventHandler(OnFileDeleted);
            fileWatcher.Renamed += new RenamedEventHandler(OnFileRenamed);
        }

        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.RefeshLangVersions();
            });
        }

        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.RefeshLangVersions();
            });
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.RefeshLangVersions();
            });
        }

        /// <summary>
        /// Looks for .sln files only at the top of the project Location. None shows a message, one
        /// opens through its shell association, and several go to SlnFileDialog.
        /// </summary>
        private void openProjectByVSIDE_Click(object sender, RoutedEventArgs e)
        {

            var projInfo = (listMyProjects.SelectedItem as ProjectListBoxItem).Info;
            var slns = Directory.GetFiles(projInfo.Location, "*.sln");
            if (slns.Length == 0)
            {
                MessageBox.Show("未找到 *.sln 文件");
                return;
            }
            if (slns.Length == 1)
            {
                Process.Start(slns[0]);
                return;
            }
            var dlg = new SlnFileDialog(slns) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }

        private void listMyProjects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
