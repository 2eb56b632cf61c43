// Stand-in for AutoUpdater.NET: Start reads the update XML (<item><version/><url/></item>) in the
// background; when its version is newer than the program's, it asks on the owner's thread whether
// to download the update and opens the URL on yes. An unreachable or malformed feed ends quietly.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        private static Window owner;

        public static bool ShowSkipButton { get; set; } = true;

        public static System.Drawing.Size UpdateFormSize { get; set; }

        public static void SetOwner(Window window)
        {
            owner = window;
        }

        public static void Start(string appCastUrl)
        {
            var current = Assembly.GetEntryAssembly().GetName().Version;
            var dispatcher = owner?.Dispatcher ?? Application.Current.Dispatcher;
            Task.Run(() =>
            {
                try
                {
                    var item = XDocument.Load(appCastUrl).Descendants("item").First();
                    var version = new Version((string)item.Element("version"));
                    var url = (string)item.Element("url");
                    if (version <= current)
                    {
                        return;
                    }
                    dispatcher.Invoke(() =>
                    {
                        var text = $"发现新版本 {version}（当前版本 {current}），是否下载更新？";
                        var answer = owner != null
                            ? MessageBox.Show(owner, text, "软件更新", MessageBoxButton.YesNo, MessageBoxImage.Question)
                            : MessageBox.Show(text, "软件更新", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (answer == MessageBoxResult.Yes)
                        {
                            Process.Start(url);
                        }
                    });
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
