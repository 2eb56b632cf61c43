using System;
using System.Windows;
using System.Windows.Input;

namespace DevEnvX.DevUtility;

/// <summary>
/// Full-screen host for an album's web view; Esc asks the album to take the view back.
/// </summary>
public class BrowserWindow : Window
{
    public event EventHandler ExitFullscreen;

    public BrowserWindow()
    {
        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Maximized;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                ExitFullscreen?.Invoke(this, EventArgs.Empty);
            }
        };
    }
}
