/*
 * A dark-skinned window that hosts a GeekDesk control: once the XAML is built and the skin
 * applied, the constructor hides one menu item on the control and loads its desk from XDesk.gd.
 */
using System;
using System.ComponentModel;
using System.Windows;
using GeekDesk.Control;
using HandyControl.Controls;
using HandyControl.Data;
using HandyControl.Themes;
using Window = HandyControl.Controls.Window;

namespace DevEnvX;

/// <summary>
///     GeekDeskWindow.xaml 的交互逻辑
/// </summary>
public partial class GeekDeskWindow : Window
{
    public GeekDeskWindow()
    {
        // InitializeComponent must run first, because the geekDesk field it fills is used on the
        // next lines.
        InitializeComponent();

        Theme.SetSkin(this, SkinType.Dark);

        geekDesk.HideAddToTopspeedStreamMenuItem();
        geekDesk.InitDesk("XDesk.gd");
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
    }

    private void geekDesk_Loaded(object sender, RoutedEventArgs e)
    {
    }
}
