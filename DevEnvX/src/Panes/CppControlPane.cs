using System.Windows;

namespace DevEnvX.Panes;

/// <summary>
/// Pane whose LitProjectType is "cpp"; all behaviour comes from BaseControlPane.
/// </summary>
internal class CppControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "cpp";

    public CppControlPane() { }
}
