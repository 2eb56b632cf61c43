/*
 * Pane that sets LitProjectType to "rust" and adds nothing else.
 */
using System.Windows;

namespace DevEnvX.Panes;

internal class RustControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "rust";

    public RustControlPane() { }
}
