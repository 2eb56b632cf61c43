using HandyControl.Data;
using HandyControl.Themes;

namespace DevEnvX;

/// <summary>
/// AiLibraryWindow.xaml 的交互逻辑
/// </summary>
public partial class AiLibraryWindow : HandyControl.Controls.Window
{
    public AiLibraryWindow()
    {
        InitializeComponent();
        Theme.SetSkin(this, SkinType.Dark);
        aiAlbum.Start();
    }
}
