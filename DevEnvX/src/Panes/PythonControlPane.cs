/*
 * Pane that sets LitProjectType to "python" and adds nothing else.
 */
using System.Windows;
using System.Windows.Controls;

namespace DevEnvX.Panes;

internal class PythonControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "python";

    public PythonControlPane() { }
}
