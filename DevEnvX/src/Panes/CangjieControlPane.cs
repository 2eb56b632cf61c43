using System.Windows;

namespace DevEnvX.Panes;

/// <summary>
/// Pane whose LitProjectType is "cangjie"; all behaviour comes from BaseControlPane.
/// </summary>
internal class CangjieControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "cangjie";

    public CangjieControlPane() { }
}
