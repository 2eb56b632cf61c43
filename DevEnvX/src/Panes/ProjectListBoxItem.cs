using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevEnvX.Panes;

/// <summary>
/// The indices of SetState's labels.
/// </summary>
public enum ProjectState { Stopped, Starting, Running }

public class ProjectListBoxItem : ListBoxItem
{
    private TextBlock tblName, tblPort, tblDesc, tblState;
    private StackPanel commandStack;
    /// <summary>
    /// Holds the caller's ProjectInfo object itself, so edits to it show after Update is called.
    /// </summary>
    public ProjectInfo Info { get; }

    public ProjectListBoxItem(ProjectInfo info, Action<ProjectListBoxItem, string> doCommand)
    {
        StackPanel stackPanel = new StackPanel();
        this.Content = stackPanel;
        Info = info;
        stackPanel.Margin = new(8, 8, 8, 8);

        tblName = new TextBlock() {
            Text = info.Name,
            FontSize = 16,
            Foreground = Brushes.White,
        };
        stackPanel.Children.Add(tblName);

        // Collapsed until selection; OnSelected reveals it only when the text is non-empty.
        tblDesc = new TextBlock()
        {
            Text = info.Description,
            Foreground = Brushes.White,
            Opacity = 0.5,
            Margin = new(0, 4, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        stackPanel.Children.Add(tblDesc);

        tblPort = new TextBlock() {
            Text = "端口：" + info.Port,
            Foreground = Brushes.White,
            Opacity = 0.5,
            Margin = new(0, 4, 0, 0),
        };
        stackPanel.Children.Add(tblPort);

        tblState = new TextBlock()
        {
            Text = "状态：未运行",
            Foreground = Brushes.White,
            Opacity = 0.5,
            Margin = new(0, 4, 0, 0),
        };
        stackPanel.Children.Add(tblState);

        // Hidden until the item is selected, and dimmed to 0.4 opacity.
        commandStack = new StackPanel() { 
            Orientation = Orientation.Horizontal,
            Margin = new(0, 12, 0, 6),
            Visibility = Visibility.Collapsed,
            Opacity = 0.4,
        };
        stackPanel.Children.Add(commandStack);

        // Button browser
        Button buttonBrowser = new Button() { 
            Content = "浏览",
            Style = (Style)Application.Current.TryFindResource("ButtonDefault")
        };
        // Passing this item lets one callback serve every project in the list.
        buttonBrowser.Click += (_, _) => {
            doCommand.Invoke(this, "browser");
        };
        commandStack.Children.Add(buttonBrowser);

        // Button console
        Button buttonConsole = new Button()
        {
            Content = "控制台",
            Style = (Style)Application.Current.TryFindResource("ButtonDefault"),
            Margin = new(4, 0, 0, 0),
        };
        buttonConsole.Click += (_, _) => {
            doCommand.Invoke(this, "console");
        };
        commandStack.Children.Add(buttonConsole);

        // Button ToDo
        Button buttonToDo = new Button()
        {
            Content = "TODO",
            Style = (Style)Application.Current.TryFindResource("ButtonDefault"),
            Margin = new(4, 0, 0, 0),
        };
        buttonToDo.Click += (_, _) => {
            doCommand.Invoke(this, "todo");
        };
        commandStack.Children.Add(buttonToDo);
    }

    protected override void OnSelected(RoutedEventArgs e)
    {
        base.OnSelected(e);
        commandStack.Visibility = Visibility.Visible;
        if (tblDesc.Text.Length > 0)
        {
            tblDesc.Visibility = Visibility.Visible;
        }
    }

    protected override void OnUnselected(RoutedEventArgs e)
    {
        base.OnUnselected(e);
        tblDesc.Visibility = Visibility.Collapsed;
        commandStack.Visibility = Visibility.Collapsed;
    }

    public void Update()
    {
        tblName.Text = Info.Name;
        tblPort.Text = "端口：" + Info.Port;
        tblDesc.Text = Info.Description;
        // Unlike OnSelected, this shows a non-empty description even when the item is not
        // selected.
        tblDesc.Visibility = tblDesc.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetState(int state)
    {
        // Valid indices are 0 to 2, matching ProjectState; any other value throws
        // IndexOutOfRangeException.
        var states = new string[3] { "未运行", "启动中", "已运行" };
        tblState.Text = "状态：" + states[state];
    }

    /// <summary>
    /// The enum value is the array index, so ProjectState.Running is 2, the third label.
    /// </summary>
    public void SetState(ProjectState state) => SetState((int)state);
}
