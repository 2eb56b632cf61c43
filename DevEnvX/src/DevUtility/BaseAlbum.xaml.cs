/*
 * Hosts a WebView2 browser beside a vertical strip of icon buttons, each button loading one
 * configured page. Start must be called after construction: it begins WebView2 setup, reads the
 * JSON list named by DataFile, builds a button for every visible entry, then opens the remembered
 * page or the first entry. Clicking a button navigates, slides the selection marker and stores the
 * URL in a text file named after Pref, which Start reads next time. When page content enters
 * fullscreen, the WebView moves into a separate owned window and back again.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace DevEnvX.DevUtility
{
    /// <summary>
    /// BaseAlbum.xaml 的交互逻辑
    /// </summary>
    public partial class BaseAlbum : UserControl
    {
        /// <summary>
        /// Subclasses override Pref and DataFile; Pref names the remembered-URL file, so each album
        /// needs its own value to keep its selection separate.
        /// </summary>
        public virtual string Pref { get; } = "aiAlbum";
        public virtual string DataFile { get; } = "../aiAlbum/data.json";
        /// <summary>
        /// Folder from the config, used as the prefix for icon paths and as the place pause.html is
        /// written.
        /// </summary>
        private string basePath;
        private BrowserWindow browserWindow;
        /// <summary>
        /// Relative paths like this, DataFile and non-http URLs resolve against the process working
        /// directory.
        /// </summary>
        string cachePath = "../Roaming";

        public BaseAlbum()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Holds only visible entries, in config order; index 0 is the default page.
        /// </summary>
        List<UrlTabItem> urlList = new List<UrlTabItem>();
        public void Start()
        {
            webView.CoreWebView2InitializationCompleted += webView2_CoreWebView2InitializationCompleted;
            // Setup is started but not awaited, so the initialization handler may run after Source
            // is set below.
            webView.EnsureCoreWebView2Async(MainWindow.Current.CWV2Env);

            try
            {
                // Any read or parse failure, including a missing apps array, shows the message and
                // ends Start with no page loaded.
                Config info = JsonConvert.DeserializeObject<Config>(File.ReadAllText(DataFile));
                basePath = info.basePath;
                foreach (RawUrlTabItem app in info.apps)
                {
                    if (app.visible)
                    {
                        // The constructor also appends the button to tabStack, so button order
                        // matches list order.
                        UrlTabItem item = new UrlTabItem(this, basePath + "/" + app.icon, app.text, app.url);
                        urlList.Add(item);
                    }
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return;
            }

            string url = null;
            // A saved preference wins even if that URL is no longer in the list; with neither a
            // preference nor entries, nothing is loaded.
            if (File.Exists(cachePath + "/" + Pref + ".txt"))
            {
                url = File.ReadAllText(cachePath + "/" + Pref + ".txt");
            }
            else if (urlList.Count == 0)
            {
                return;
            }
            else
            {
                url = urlList[0].Url;
            }
            string lazyUrl = url;
            // Anything not starting with http is treated as a local path, so "albums/x/index.html"
            // becomes an absolute path under the working directory that Uri accepts.
            if (!url.StartsWith("http"))
            {
                lazyUrl = Path.GetFullPath(url);
            }

            webView.Source = new Uri(lazyUrl);

            // Matched by exact string; a match simulates a click so the marker moves to that tab,
            // which also rewrites the same preference, and any error from that is ignored.
            UrlTabItem lazy = urlList.Where(item => item.Url == url).FirstOrDefault();
            if (lazy != null)
            {
                try
                {
                    lazy.TabButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent, lazy.TabButton));
                }
                catch { }

            }

        }

        private void SavePref(string url)
        {
            File.WriteAllText(cachePath + "/" + Pref + ".txt", url);
        }

        /// <summary>
        /// Shape of the JSON file: basePath plus an apps array, bound to these field names.
        /// </summary>
        class Config
        {
            public string basePath;
            public List<RawUrlTabItem> apps;
        }
        class RawUrlTabItem
        {
            public string url { get; set; }
            public string icon { get; set; }
            public string text { get; set; }
            /// <summary>
            /// Entries without a visible value in the JSON are shown.
            /// </summary>
            public bool visible { get; set; } = true;


        }

        class UrlTabItem
        {
            public string Url { get; set; }
            public Button TabButton;
            public UrlTabItem(BaseAlbum userControl, string icon, string text, string url)
            {
                TabButton = new Button();

                TabButton.Margin = new Thickness(4);
                TabButton.Width = 48;
                TabButton.Height = 48;
                TabButton.Style = (Style)userControl.FindResource("TranslationButtonStyle");

                StackPanel stackPanel = new StackPanel();
                Image img = new Image();
                img.Width = 32;
                img.Height = 32;
                // A missing or unreadable icon leaves the image empty rather than failing the
                // button.
                try
                {
                    img.Source = new BitmapImage(new Uri(Path.GetFullPath(icon)));
                }
                catch (Exception e)
                {

                }


                stackPanel.Children.Add(img);

                TabButton.Content = stackPanel;

                // Reads the Url property at click time, not the constructor argument.
                TabButton.Click += (ss, ee) =>
                {
                    string lazyUrlF = Url;
                    if (!Url.StartsWith("http"))
                    {
                        lazyUrlF = Path.GetFullPath(Url);
                    }
                    userControl.webView.Source = new Uri(lazyUrlF);
                    // The sender is the tab button; its index in tabStack sets the marker
                    // position.
                    userControl.PlaySelectedAnimation((UIElement)ss);
                    userControl.SavePref(Url);
                };

                userControl.tabStack.Children.Add(TabButton);
                Url = url;
            }
        }


        /// <summary>
        /// Appends an identifier to the default user agent, disables DevTools, and when a shellApi
        /// object is stored in the AppDomain exposes it to scripts under two names.
        /// </summary>
        async void webView2_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {

            string customUserAgent = "DevEnvX";
            webView.CoreWebView2.Settings.UserAgent = webView.CoreWebView2.Settings.UserAgent + " " + customUserAgent;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;

            //注入C#对象，支持Js和C#交互和显示web资源
            object dotNet = AppDomain.CurrentDomain.GetData("shellApi");
            if (dotNet != null)
            {
                webView.CoreWebView2.AddHostObjectToScript("shellapi", dotNet);
                webView.CoreWebView2.AddHostObjectToScript("external", dotNet);

            }
            //关键是无痕化， addScriptToExecuteOnDocumentCreated
            //参考：https://stackoverflow.com/questions/64780996/webview2-current-backwardshistory-forwardshistory-retrieve-and-navigation-back
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.external = window.chrome.webview.hostObjects.sync.external; window.shellapi = window.chrome.webview.hostObjects.sync.shellapi;");

            //处理是否全屏更改时
            webView.CoreWebView2.ContainsFullScreenElementChanged += CoreWebView2_ContainsFullScreenElementChanged;
        }
        /// <summary>
        /// Toggles by where the WebView currently sits rather than by reading the fullscreen flag:
        /// inside the border it moves to a new BrowserWindow, otherwise it returns.
        /// </summary>
        void CoreWebView2_ContainsFullScreenElementChanged(object sender, object e)
        {
            if (webView.Parent == webViewBorder)
            {
                // A WPF element can have only one parent, so it is detached before becoming the
                // window content.
                webViewBorder.Child = null;
                browserWindow = new BrowserWindow();
                browserWindow.Owner = MainWindow.Current;
                browserWindow.Content = webView;
                browserWindow.ExitFullscreen += BrowserWindow_ExitFullscreen;
                browserWindow.Show();
            }
            else
            {
                browserWindow.Content = null;
                browserWindow.Close();
                webViewBorder.Child = webView;
            }

        }

        /// <summary>
        /// Exit requested from the window itself; unsubscribes, then puts the WebView back in the
        /// border as the else branch above does.
        /// </summary>
        void BrowserWindow_ExitFullscreen(object sender, EventArgs e)
        {
            browserWindow.ExitFullscreen -= BrowserWindow_ExitFullscreen;
            browserWindow.Content = null;
            browserWindow.Close();
            webViewBorder.Child = webView;
        }

        /// <summary>
        /// Cancels navigation to the portal login page, shows a local placeholder and runs the
        /// showLogin action stored in the AppDomain, if any; BeginInvoke defers this until the
        /// cancelled navigation has returned.
        /// </summary>
        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                if (e.Uri.StartsWith("http://www.streaming-portal.example/Account/Login"))
                {
                    e.Cancel = true;
                    Action showLogin = (Action)AppDomain.CurrentDomain.GetData("showLogin");
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        webView.Source = new Uri(AppDomain.CurrentDomain.BaseDirectory + "404/pleaseLogin.html");
                        showLogin?.Invoke();
                    }));

                }
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.ToString());
            }

        }

        private void PlaySelectedAnimation(UIElement sender)
        {
            ThicknessAnimation thicknessY = new ThicknessAnimation();
            thicknessY.From = rectForSelected.Margin;
            // Each tab takes 56 pixels (48 height plus 4 margin on each side); the third button
            // (index 2) with a tabStack top margin of 10 targets 2*56+10+4 = 126.
            thicknessY.To = new Thickness(0, tabStack.Children.IndexOf(sender) * 56 + tabStack.Margin.Top + 4, 0, 0);
            thicknessY.Duration = TimeSpan.FromSeconds(0.1);
            rectForSelected.BeginAnimation(MarginProperty, thicknessY);
        }

        public void ShowSettings()
        {

        }

        /// <summary>
        /// Local file pages are left as they are; for a web page the current address is written as
        /// a link into pause.html and the view opens it, stopping the page while keeping a way
        /// back.
        /// </summary>
        private void btnClosePage_Click(object sender, RoutedEventArgs e)
        {
            if (webView.Source.IsFile)
            {
                return;
            }

            // Doubled braces emit literal CSS braces inside the interpolated string.
            File.WriteAllText(basePath + "/pause.html", $"<style>body{{ margin:3rem; }}</style><a href=\"{webView.Source}\">{webView.Source}</a>");

            webView.Source = new Uri(Path.GetFullPath(basePath + "/pause.html"));
        }


    }
}
