/*
 * Shows one dark-themed button for each solution path passed in. Each button is labelled with the
 * file name without its extension and keeps the full path in Tag. Clicking a button passes that
 * path to Process.Start and then closes the dialog.
 */
using HandyControl.Controls;
using HandyControl.Data;
using HandyControl.Themes;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Window = HandyControl.Controls.Window;

namespace DevEnvX.Dialogs
{
    /// <summary>
    /// SlnFileDialog.xaml 的交互逻辑
    /// </summary>
    public partial class SlnFileDialog : Window
    {
        public SlnFileDialog(string[] slnFiles)
        {
            InitializeComponent();
            Theme.SetSkin(this, SkinType.Dark);
            foreach (var slnFile in slnFiles)
            {
                // Each button is 350 by 60, centred, with an 8-unit top margin, so the buttons
                // stack down the panel.
                var slnButton = new System.Windows.Controls.Button
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Content = Path.GetFileNameWithoutExtension(slnFile),
                    Width = 350,
                    Height = 60,
                    Margin = new System.Windows.Thickness(0, 8, 0, 0),
                    Tag = slnFile
                };
                // All buttons share one handler, which uses the sender's Tag to know which file
                // was chosen.
                slnButton.Click += btnSlnFile_Click;
                slnFileStack.Children.Add(slnButton);
            }
        }

        private void btnSlnFile_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start((sender as System.Windows.Controls.Button).Tag as string);
            Close();
        }
    }
}
