using System.Windows;

namespace DevEnvX.Panes;

/// <summary>
/// Pane whose LitProjectType is "ruby"; all behaviour comes from BaseControlPane.
/// </summary>
internal class RubyControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "ruby";

    public RubyControlPane() { }
}
