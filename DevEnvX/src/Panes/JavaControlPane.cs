/*
 * Pane that sets LitProjectType to "java" and adds nothing else.
 */
using System.Windows;

namespace DevEnvX.Panes;

internal class JavaControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "java";

    public JavaControlPane() { }
}
