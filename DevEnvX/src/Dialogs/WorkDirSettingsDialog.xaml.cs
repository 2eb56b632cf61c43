/*
 * Edits settings.workBaseDir through a text box or a folder picker. OK writes the text back
 * unchecked, saves the settings and closes. Closing any other way leaves settings untouched.
 */
using System.Windows;
using System.Windows.Controls;

namespace DevEnvX.Dialogs
{
    /// <summary>
    /// WorkDirSettingsDialog.xaml 的交互逻辑
    /// </summary>
    public partial class WorkDirSettingsDialog : Window
    {
        private MySettings settings;
        public WorkDirSettingsDialog(MySettings settings)
        {
            InitializeComponent();
            this.settings = settings;
            HandyControl.Themes.Theme.SetSkin(this, HandyControl.Data.SkinType.Dark);
            txtPath.Text = settings.workBaseDir;
        }

        private void btnLocation_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtPath.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Any typed text is saved as it is, whether or not the folder exists.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            settings.workBaseDir = txtPath.Text;
            settings.Save();
            this.Close();
        }
    }
}
