/*
 * Pane for "dotnet" projects. When its project menu opens, it shows the Visual Studio item only if
 * MainWindow reports that IDE.
 */
using System.Windows;

namespace DevEnvX.Panes;

internal class DotNetControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "dotnet";

    public DotNetControlPane() { }

    public override void ProjectsContextMenuOpening()
    {
        if (MainWindow.HasVisualStudioIDE)
        {
            visualStudioIDE_MenuItem.Visibility = Visibility.Visible;
        }
    }
}
