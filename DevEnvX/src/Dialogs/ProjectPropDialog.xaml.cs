/*
 * Edits a ProjectInfo's name, description, location, domain, port and auto-start flag. The
 * constructor copies the values into the controls, and only the OK handler writes them back.
 * Before changing anything, OK checks the port against the main window's reserved ports and
 * validates the domain. It then moves the hosts-file entry from the old domain to the new one.
 */
using DevEnvX.Panes;
using HandyControl.Controls;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace DevEnvX.Dialogs
{
    /// <summary>
    /// ProjectPropDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ProjectPropDialog : HandyControl.Controls.Window
    {
        private DevEnvX.Panes.ProjectInfo projectInfo;

        public ProjectPropDialog(DevEnvX.Panes.ProjectInfo projectInfo)
        {
            InitializeComponent();
            HandyControl.Themes.Theme.SetSkin(this, HandyControl.Data.SkinType.Dark);

            this.projectInfo = projectInfo;
            this.txtProjectName.Text = projectInfo.Name;
            this.txtProjDesc.Text = projectInfo.Description;
            this.txtProjLocation.Text = projectInfo.Location;
            this.txtDomainName.Text = projectInfo.DomainName;
            this.numPort.Value = projectInfo.Port;
            this.autoStartToggle.IsChecked = projectInfo.AutoStart;
        }

        /// <summary>
        /// Uri.CheckHostName returns Dns for names such as "demo.local". IP addresses come back as
        /// IPv4 or IPv6 and are rejected, as are null and blank strings.
        /// </summary>
        public static bool IsValidDomain(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain)) { return false; }
            return Uri.CheckHostName(domain) == UriHostNameType.Dns;
        }

        /// <summary>
        /// Both checks return before projectInfo or the hosts file is touched, so a rejected save
        /// leaves everything unchanged.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Current.ReservedPorts.Contains((int)numPort.Value))
            {
                HandyControl.Controls.MessageBox.Show($"{(int)numPort.Value} 为保留端口，请选择其它端口");
                return;
            }

            // An empty domain defaults to the project name, so a project named "demo" gets
            // "demo.local".
            if (txtDomainName.Text.Length == 0)
            {
                txtDomainName.Text = projectInfo.Name + ".local";
            }

            if (!IsValidDomain(txtDomainName.Text))
            {
                HandyControl.Controls.MessageBox.Show($"域名非法");
                return;
            }

            var oldDomain = projectInfo.EffectiveDomainName;

            // The old entry is removed even when hosts mapping is off. The new one is added below
            // only if the menu item is checked.
            MainWindow.Current.HostsManager.RemoveEntry(oldDomain);

            // Makes the location relative to the parent folder. With proot "C:\X\" and ploc
            // "C:\X\www\demo", the stored value is "..\www\demo". A location outside proot stays
            // absolute.
            var proot = Path.GetFullPath(@"../");
            var ploc = Path.GetFullPath(txtProjLocation.Text);

            projectInfo.Name = txtProjectName.Text;
            projectInfo.Description = txtProjDesc.Text;
            projectInfo.Port = (int)numPort.Value;
            projectInfo.Location = ploc.Replace(proot, @"..\");
            projectInfo.AutoStart = autoStartToggle.IsChecked.Value;
            projectInfo.DomainName = txtDomainName.Text;

            if (MainWindow.Current.hostsMappingMenuItem.IsChecked)
            {
                var domain = projectInfo.EffectiveDomainName;

                MainWindow.Current.HostsManager.AddEntry("127.0.0.1", domain);
            }

            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            this.DialogResult = true;
        }

        private void numPort_ValueChanged(object sender, HandyControl.Data.FunctionEventArgs<double> e)
        {

        }

        private void btnLocation_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtProjLocation.Text = folderBrowserDialog.SelectedPath;
            }
        }

        private void autoStartToggle_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
