// Stand-in for HandyControl's Theme: SetSkin with Dark merges the dark dictionary into the
// element's resources and gives the element a dark background and light text.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HandyControl.Data;

namespace HandyControl.Themes
{
    public static class Theme
    {
        public static void SetSkin(FrameworkElement element, SkinType skin)
        {
            if (skin != SkinType.Dark)
            {
                return;
            }
            element.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/HandyControl;component/Themes/SkinDark.xaml")
            });
            if (element is Control control)
            {
                control.Background = (Brush)element.FindResource("RegionBrush");
                control.Foreground = (Brush)element.FindResource("TextBrush");
            }
        }
    }
}
