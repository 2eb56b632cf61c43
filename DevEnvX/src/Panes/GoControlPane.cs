/*
 * Pane that sets LitProjectType to "go" and adds nothing else.
 */
using System.Windows;

namespace DevEnvX.Panes;

internal class GoControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "go";

    public GoControlPane() { }
}
