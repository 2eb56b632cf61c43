/*
 * Pane that sets LitProjectType to "common" and adds nothing else.
 */
using System.Windows;
using System.Windows.Controls;

namespace DevEnvX.Panes;

internal class CommonControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "common";

    public CommonControlPane() { }

}
