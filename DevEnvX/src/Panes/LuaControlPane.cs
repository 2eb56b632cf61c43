using System.Windows;

namespace DevEnvX.Panes;

/// <summary>
/// Pane whose LitProjectType is "lua"; all behaviour comes from BaseControlPane.
/// </summary>
internal class LuaControlPane : BaseControlPane
{
    protected override string LitProjectType { get; } = "lua";

    public LuaControlPane() { }
}
