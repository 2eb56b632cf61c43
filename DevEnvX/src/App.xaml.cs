using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace DevEnvX;

/// <summary>
/// App.xaml 的交互逻辑
/// </summary>
public partial class App : Application
{
    public static NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Held for the life of the process; a second DevEnvX finds it taken.
    /// </summary>
    private static Mutex instanceMutex;

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// A second instance would open data.db a second time, so it asks the running one to show its
    /// window (MainWindow.WndProc handles 66666) and exits before any window is created.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // A start from the Run key gets another working folder; every path is relative to the exe's.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        instanceMutex = new Mutex(true, "DevEnvX.SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            try
            {
                PostMessage(new IntPtr(long.Parse(File.ReadAllText("devenvx.handle"))), 66666, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Log.Error($"show running instance error:{ex}");
            }
            Environment.Exit(0);
        }
        base.OnStartup(e);
    }
}
