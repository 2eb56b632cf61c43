using HandyControl.Data;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DevEnvX.Dialogs;

/// <summary>
/// PleaseWaitDialog.xaml 的交互逻辑
/// </summary>
public partial class PleaseWaitDialog : HandyControl.Controls.Window
{
    public System.Threading.Tasks.Task workAction;

    public PleaseWaitDialog(System.Threading.Tasks.Task workAction)
    {
        InitializeComponent();
        HandyControl.Themes.Theme.SetSkin(this, SkinType.Dark);
        this.workAction = workAction;
    }

    /// <summary>
    /// The short delays let the dialog render before the wait and stay up briefly after it. The
    /// task is created by the caller; this only awaits it, and shows the error of a failed one.
    /// </summary>
    async private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await System.Threading.Tasks.Task.Delay(50);
        try
        {
            await workAction;
        }
        catch (Exception ex)
        {
            HandyControl.Controls.MessageBox.Show(ex.Message);
        }
        await System.Threading.Tasks.Task.Delay(50);
        Close();
    }

    /// <summary>
    /// Blocks the caller through ShowDialog until the task completes. The owner defaults to
    /// MainWindow.Current.
    /// </summary>
    public static void ShowPleaseWait(System.Threading.Tasks.Task workAction, System.Windows.Window owner = null)
    {
        new PleaseWaitDialog(workAction) {
            Owner = owner ?? MainWindow.Current
        }.ShowDialog();
    }
}
