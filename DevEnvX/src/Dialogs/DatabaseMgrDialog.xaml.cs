/*
 * Builds a dark-themed dialog that hosts four database views, all initialized from one
 * configuration loaded through LocalEnvVar.Load. A static index remembers the chosen tab, so the
 * next dialog opens on the same tab. Each time the tab changes, the view shown in it is asked to
 * check whether it is available.
 */
using DevEnvX.Panes;
using HandyControl.Controls;
using HandyControl.Data;
using HandyControl.Themes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Window = HandyControl.Controls.Window;

namespace DevEnvX.Dialogs
{
    /// <summary>
    /// DatabaseMgrDialog.xaml 的交互逻辑
    /// </summary>
    public partial class DatabaseMgrDialog : Window
    {
        /// <summary>
        /// Static, so the value outlives this dialog and is shared by every instance; it starts at
        /// 0.
        /// </summary>
        public static int lastSelectedTabIndex;

        private bool configLoading;
        private DispatcherTimer timer = new();

        public DatabaseMgrDialog()
        {
            InitializeComponent();
            Theme.SetSkin(this, SkinType.Dark);
            var config = LocalEnvVar.Load();
            mySqlView.Init(config);
            pgsqlView.Init("PostgreSQL", config);
            mongodbView.Init("MongoDB", config);
            redisView.Init("Redis", config);
            // This runs after every view's Init, so any availability check triggered by this
            // selection works on a view that is already set up.
            tabControl.SelectedIndex = lastSelectedTabIndex;
        }

        private void tabControl_Selected(object sender, RoutedEventArgs e)
        {

        }

        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // -1 means nothing is selected; returning here keeps -1 out of the stored index.
            if (tabControl.SelectedIndex == -1) return;
            lastSelectedTabIndex = tabControl.SelectedIndex;
            // The content's type decides which view's CheckAvailable runs; content of any other
            // type is ignored.
            var control = (tabControl.SelectedItem as System.Windows.Controls.TabItem).Content;
            if (control is DevEnvX.DatabaseViews.MySQL mysql)
            {
                mysql.CheckAvailable();
            }
            else if (control is DevEnvX.DatabaseViews.PostgreSQL pgsql)
            {
                pgsql.CheckAvailable();
            }
            else if (control is DevEnvX.DatabaseViews.MongoDB mongodb)
            {
                mongodb.CheckAvailable();
            }
            else if (control is DevEnvX.DatabaseViews.Redis redis)
            {
                redis.CheckAvailable();
            }
        }
    }
}
