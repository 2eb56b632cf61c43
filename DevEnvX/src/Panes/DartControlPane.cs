using System.Windows;

namespace DevEnvX.Panes;

/// <summary>
/// Pane whose LitProjectType is "dart"; all behaviour comes from BaseControlPane.
/// </summary>
internal class DartControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "dart";

    public DartControlPane() { }
}
