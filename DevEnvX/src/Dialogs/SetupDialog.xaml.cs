/*
 * Shows a plain WPF window, unlike the themed HandyControl dialogs. Its Cancel button closes it,
 * and its OK handler has no body.
 */
using System.Windows;
using System.Windows.Controls;

namespace DevEnvX.Dialogs
{
    /// <summary>
    /// SetupDialog.xaml 的交互逻辑
    /// </summary>
    public partial class SetupDialog : Window
    {
        public SetupDialog()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
