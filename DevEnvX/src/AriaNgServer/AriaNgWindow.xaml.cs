/*
 * Hosts two WebView2 browsers in a dark-themed window. The first is a home view with an address
 * bar, which sends in-page downloads to aria2. The second shows the AriaNg web UI, already set to
 * the local aria2 RPC port and secret. The home page script can reach the host objects shellapi
 * and external only while the home view is on the portal host, and this is checked again at every
 * navigation start. AppsList mirrors the ../downloads folder into the list box, and selecting a
 * file there lets the user delete it, open it, or extract a recognised archive into a folder named
 * after its package type.
 */
using DevEnvX.Dialogs; // 这里使用 WaitDialog
using HandyControl.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Input = System.Windows.Input;
using System.Text;
using MessageBox = HandyControl.Controls.MessageBox;
using TextBox = HandyControl.Controls.TextBox;
using ListBox = System.Windows.Controls.ListBox;

namespace DevEnvX.AriaNgServer
{
	/// <summary>
	/// AriaNG内嵌网页
	/// </summary>
	public partial class AriaNgWindow : HandyControl.Controls.Window
	{
		/// <summary>
		/// Owns the folder watcher and is disposed in the window's Closed handler, so no rescans
		/// reach the list after close.
		/// </summary>
		private AppsList appsList;
		private string cachePath = "../Roaming";
		/// <summary>
		/// Stays null unless the app domain holds a "shellApi" entry, and while it is null
		/// UpdateShellApi exposes nothing.
		/// </summary>
		private object shellApi;
		public AriaNgWindow()
		{
			InitializeComponent();
			HandyControl.Themes.Theme.SetSkin(this, HandyControl.Data.SkinType.Dark);
			webViewHome.CoreWebView2InitializationCompleted += webView2_CoreWebView2InitializationCompleted;
			// CoreWebView2 is usable only after the completed event fires, so all settings and
			// event hooks that touch it are attached in that handler rather than here.
			webViewHome.EnsureCoreWebView2Async(MainWindow.Current.CWV2Env);
			webViewHome.SourceChanged += WebViewHome_SourceChanged;


			webViewAriaNg.CoreWebView2InitializationCompleted += WebViewAriaNg_CoreWebView2InitializationCompleted; 
			webViewAriaNg.EnsureCoreWebView2Async(MainWindow.Current.CWV2Env);

			// Only the first part is interpolated, so {0} and {1} in the literal second part stay
			// as placeholders for string.Format below.
			string links = $"http://127.0.0.1:{Server.Instance.Port}" + "/ariang/#!/settings/rpc/set?protocol=http&host=localhost&port={0}&interface=jsonrpc&secret={1}";
			webViewHome.Source = new Uri($"http://www.devportal.example/devenvx/devnav.html");
			// The secret is sent as Base64 of its UTF-8 bytes, so "abc" travels as "YWJj" in the
			// query string.
			string secretEncoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(MainWindow.Current.Aria2RpcSecret));

			string url = string.Format(links, MainWindow.Aria2RpcSrvPort, secretEncoded);
			webViewAriaNg.Source = new Uri(url);

			appsList = new AppsList(lstApps);
			Closed += (_, _) => appsList.Dispose();
		}

		private void WebViewHome_SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
		{
			txtUrl.Text = webViewHome.Source.ToString();
		}

		private void WebViewAriaNg_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
		{
			string userAgent = "DevEnvX";
			// Appends a token to the engine's default user agent instead of replacing it.
			webViewAriaNg.CoreWebView2.Settings.UserAgent += " " + userAgent;
			webViewAriaNg.CoreWebView2.Settings.AreDevToolsEnabled = false;
		}

		private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
		{
			// Handled hides the built-in download UI and Cancel stops the transfer, leaving aria2
			// as the only downloader.
			e.Handled = true; // 取消默认下载行为
			e.Cancel = true; // 取消默认下载行为
			string uriTip ;

			try
			{
				uriTip = e.DownloadOperation.Uri;
				// Keeps only the last 50 characters for the prompt, so an 80-character URI shows
				// characters 30 to 79, and one of 50 or fewer is shown whole.
				if (uriTip.Length - 50 > 0)
				   uriTip = uriTip.Substring(uriTip.Length - 50);
			

				// 弹出自定义弹窗
				Dispatcher.BeginInvoke(() =>
				{
					// Queued with BeginInvoke, so the handler returns before the user answers, and
					// only Yes passes the URI to Aria2Download.
					var confirmResult = HandyControl.Controls.MessageBox.Show($"下载: ..."+ uriTip+"", "是否下载", MessageBoxButton.YesNo, MessageBoxImage.Question);

					if (confirmResult == MessageBoxResult.Yes)
					{
						MainWindow.Current.Aria2Download(e.DownloadOperation.Uri);
					}
				});
			}
			catch (Exception ex)
			{
				MessageBox.Show("error:"+ ex.Message);
			}
		}

		async private void webView2_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
		{
			string userAgent = "DevEnvX";
			webViewHome.CoreWebView2.Settings.UserAgent += " " + userAgent;
			webViewHome.CoreWebView2.Settings.AreDevToolsEnabled = false;

			webViewHome.CoreWebView2.DownloadStarting += OnDownloadStarting;


			// Read once here, when the home view's engine becomes ready.
			shellApi = AppDomain.CurrentDomain.GetData("shellApi");
			webViewHome.CoreWebView2.NavigationStarting += WebViewHome_NavigationStarting;
			// Applies the portal check to the starting page, because no NavigationStarting event
			// is raised for a page that loads before this handler is attached.
			UpdateShellApi(webViewHome.Source);

			// Runs on every new document and aliases the synchronous host proxies onto window, so
			// page code can call external and shellapi without awaiting.
			await webViewHome.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.external = window.chrome.webview.hostObjects.sync.external; window.shellapi = window.chrome.webview.hostObjects.sync.shellapi;");
			webViewHome.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
		}


		private void WebViewHome_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
		{
			Uri target;
			// If parsing fails, target stays null, and UpdateShellApi treats that as a non-portal
			// page and removes both objects.
			Uri.TryCreate(e.Uri, UriKind.Absolute, out target);
			UpdateShellApi(target);
		}

		private void UpdateShellApi(Uri target)
		{
			if (shellApi == null)
				return;
			// Requires http or https and an exact host match, ignoring case, so a portal URL
			// written in upper case passes, while a subdomain or an ftp URL is removed.
			bool isPortal = target != null
				&& (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
				&& string.Equals(target.Host, "www.devportal.example", StringComparison.OrdinalIgnoreCase);
			if (isPortal)
			{
				webViewHome.CoreWebView2.AddHostObjectToScript("shellapi", shellApi);
				webViewHome.CoreWebView2.AddHostObjectToScript("external", shellApi);
			}
			else
			{
				webViewHome.CoreWebView2.RemoveHostObjectFromScript("shellapi");
				webViewHome.CoreWebView2.RemoveHostObjectFromScript("external");
			}
		}

		/// <summary>
		/// Popups are opened in the same view, so they also pass through NavigationStarting and the
		/// host-object check.
		/// </summary>
		private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
		{
			// 阻止窗口打开
			e.Handled = true;

			// 在当前 WebView2 中加载请求的 URI
			webViewHome.CoreWebView2.Navigate(e.Uri);
		}

		private void txtUrl_TextChanged(object sender, TextChangedEventArgs e)
		{

		}

		private void wvHomeBack_Click(object sender, RoutedEventArgs e)
		{
			webViewHome.GoBack();
		}

		private void wvHomeForward_Click(object sender, RoutedEventArgs e)
		{
			webViewHome.GoForward();
		}

		private void wvHomeRefresh_Click(object sender, RoutedEventArgs e)
		{
			webViewHome.Reload();
		}

		private void wvHomeSoft_Click(object sender, RoutedEventArgs e)
		{
			webViewHome.Source = new Uri($"http://www.devportal.example/devenvx/devnav.html");
		}

		public static bool IsValidUrl(string url)
		{
			// 如果URL没有协议头，自动添加默认的协议头
			if (!url.StartsWith("http://") && !url.StartsWith("https://"))
			{
				url = "http://" + url;
			}

			Uri result;
			// 判断URL是否有效
			return Uri.TryCreate(url, UriKind.Absolute, out result)
				   && (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps);
		}

		public static bool IsValidUrl2(string url)
		{
			// Needs at least one dot, so "a.b/c?x=1" matches while "localhost" and "hello world"
			// do not, and spaces are allowed only after the first slash.
			string pattern = @"^(https?:\/\/)?([\w-]+\.)+[\w-]+(\/[\w- .\/?%&=]*)?$";
			return System.Text.RegularExpressions.Regex.IsMatch(url, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		}

		private void txtUrl_KeyDown(object sender, Input.KeyEventArgs e)
		{
			if (e.Key == Input.Key.Enter)
			{
				 if (IsValidUrl2(txtUrl.Text) && txtUrl.Text.IndexOf("://") == -1)
					txtUrl.Text = "http://"+txtUrl.Text;
				try
				{
					webViewHome.Source = new Uri(txtUrl.Text);
				} catch { 
					// new Uri throws on text that is not an absolute URI, so "hello world" goes to
					// a web search as hello%20world.
					webViewHome.Source = new Uri($"https://cn.bing.com/search?q="+Uri.EscapeDataString(txtUrl.Text));
				}
				webViewHome.Focus();
			}
		}


		private void txtUrl_GotFocus(object sender, RoutedEventArgs e)
		{

		}

		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{

		}

		private void lstApps_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			btnSetup.IsEnabled = (lstApps.SelectedItem != null);
			btnDelete.IsEnabled= (lstApps.SelectedItem != null);
		}

		private void btnDelete_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The folder watcher sees the deletion and rebuilds the list, so the list is not
				// edited here.
				File.Delete("../downloads/" + lstApps.SelectedItem?.ToString());
			} catch (Exception ex)
			{
				MessageBox.Show("删除失败：" + ex.Message);
			}
		}

		private void btnSetup_Click(object sender, RoutedEventArgs e)
		{
			var item = lstApps.SelectedItem as string;

			// Only these three extensions take the package-detection path, and other files go to
			// the shell or to the Compass copy.
			if (item.EndsWith(".zip") || item.EndsWith(".7z") || item.EndsWith(".tar.gz"))
			{
				string pkgType = null;
				// The first matching name test wins, so the order matters: any archive starting
				// with "go" is classed as go unless an earlier test matched.
				if (item.StartsWith("php-", StringComparison.OrdinalIgnoreCase))
					pkgType = "PHP";
				else if (item.StartsWith("node-", StringComparison.OrdinalIgnoreCase))
					pkgType = "node";
				else if (item.StartsWith("OpenJDK", StringComparison.OrdinalIgnoreCase) || item.EndsWith("-jdk.zip", StringComparison.OrdinalIgnoreCase)
					|| item.StartsWith("Alibaba_Dragonwell_Extended", StringComparison.OrdinalIgnoreCase)
					|| item.Contains("-jdk-"))
					pkgType = "java";
				else if (item.StartsWith("maven-") || item.StartsWith("apache-maven-"))
					pkgType = "maven";
				else if (item.StartsWith("Cangjie-", StringComparison.OrdinalIgnoreCase))
					pkgType = "cangjie";
				else if (item.StartsWith("go", StringComparison.OrdinalIgnoreCase))
					pkgType = "go";
				else if (item.StartsWith("mysql-", StringComparison.OrdinalIgnoreCase))
					pkgType = "mysql";
				else if (item.StartsWith("postgresql-", StringComparison.OrdinalIgnoreCase))
					pkgType = "pgsql";
				else if (item.StartsWith("mongodb-", StringComparison.OrdinalIgnoreCase))
					pkgType = "mongodb";
				else if (item.StartsWith("redis-", StringComparison.OrdinalIgnoreCase))
					pkgType = "redis";
				else
				{
					// An unrecognised archive is opened by the shell, and because pkgType stays
					// null no install prompt follows.
					Process.Start(Path.GetFullPath("../downloads/" + item));
				}

				if (pkgType != null)
				{
					var confirmResult = MessageBox.Show($"发现 {pkgType} (语言或框架)，是否自动安装", "自动安装", MessageBoxButton.YesNo, MessageBoxImage.Question);
					if (confirmResult == MessageBoxResult.Yes)
					{
						// maven and mongodb pass false as the last Extract argument, and all other
						// types pass true.
						if (pkgType == "maven" || pkgType == "mongodb")
						{
							// The wait dialog stays up while the extraction runs off the UI
							// thread.
							PleaseWaitDialog.ShowPleaseWait(Task.Run(() =>
							{
								// Extracts into a sibling folder named by pkgType, so php-8.3.zip
								// goes to ../PHP.
								ZipExtractor.Extract(new Process(), "../downloads/" + item, "../" + pkgType, false);
							}), this);
						}
						else if (pkgType == "mysql")
						{
							PleaseWaitDialog.ShowPleaseWait(Task.Run(() =>
							{
								ZipExtractor.Extract(new Process(), "../downloads/" + item, "../" + pkgType, true);
							}), this);
						}
						else
						{
							PleaseWaitDialog.ShowPleaseWait(Task.Run(() =>
							{
								ZipExtractor.Extract(new Process(), "../downloads/" + item, "../" + pkgType, true);
							}), this);
						}
					}
				}
			}
			else
			{
				 if (item.StartsWith("mongodb-compass-", StringComparison.OrdinalIgnoreCase) && item.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
				{
					// 安装MongoDB Compass
					var pkgType = "mgocompass";
					// CreateDirectory does nothing if the folder already exists.
					Directory.CreateDirectory("../" + pkgType);
					if (File.Exists("../" + pkgType + "/" + item))
					{
						var confirmResult = MessageBox.Show($"文件已存在，是否覆盖？", "安装", MessageBoxButton.YesNo, MessageBoxImage.Question);
						if (confirmResult == MessageBoxResult.Yes)
						{
							try
							{
								// The old copy is deleted first because File.Copy without
								// overwrite throws when the target exists.
								File.Delete("../" + pkgType + "/" + item);
							}
							catch (Exception ex)
							{
								MessageBox.Show("安装失败：" + ex.Message);
							}
						}
						else
							return;
					}
					PleaseWaitDialog.ShowPleaseWait(Task.Run(() =>
					{
						try
						{
							// Copies on a worker thread under the wait dialog.
							File.Copy("../downloads/" + item, "../" + pkgType + "/" + item);
						}
						catch (Exception ex)
						{
							MessageBox.Show("安装失败：" + ex.Message);
						}
					}), this);
				}
				else
				{
					Process.Start(Path.GetFullPath("../downloads/" + item));
				}
			}
		}

		private void btnOpenDownloadsDir_Click(object sender, RoutedEventArgs e)
		{
			// With no selection the path is the downloads folder itself, File.Exists returns false
			// for it, and the folder is opened.
			string fpath = Path.GetFullPath(String.Format("../downloads/{0}", lstApps.SelectedItem));
			if (lstApps.SelectedItem != null && File.Exists(fpath))
			{
				// /select opens Explorer with the file highlighted.
				Process.Start("explorer.exe", $"/select,\"{fpath}\"");
			}
			else
			{
				Process.Start(Path.GetFullPath("../downloads"));
			}
		}

		private void btnEnvVar_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.Current.ShowEnvVarDialog(this);
		}
 
	}

	/// <summary>
	/// Keeps a ListBox in step with ../downloads by rescanning the whole folder whenever the
	/// watcher reports a change.
	/// </summary>
	class AppsList
	{
		private ListBox listBox;
		private FileSystemWatcher watcher;
		public AppsList(ListBox listBox)
		{
			// The folder must exist before the watcher's Path is set, or FileSystemWatcher throws.
			Directory.CreateDirectory("../downloads");
			this.listBox = listBox;
			// 填补已存在的文件
			ListFiles();
			// 文件监视器

			watcher = new FileSystemWatcher()
			{
				Path = "../downloads",
				NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastAccess,
				Filter = "*.*",
				EnableRaisingEvents = true,
			};
			// Every event kind triggers the same full rescan, so the list shows the folder state
			// after the latest change.
			watcher.Created += OnFileCreated;
			watcher.Deleted += OnFileDeleted;
			watcher.Renamed += OnFileRenamed;
			watcher.Changed += OnFileChanged;
			watcher.Error += OnError;
		}

		/// <summary>
		/// The window's list is gone once it closes, so its watcher goes with it.
		/// </summary>
		public void Dispose() => watcher.Dispose();

		public void ListFiles()
		{
			// The selected name is kept and restored by value, and if that file is gone nothing is
			// selected.
			var selectedItem = listBox.SelectedItem;
			listBox.Items.Clear();
			foreach (var file in Directory.GetFiles("../downloads"))
			{
				// Hides aria2 control files and any file with a matching .aria2 beside it, so
				// a.zip stays hidden while a.zip.aria2 exists.
				if (file.EndsWith(".aria2") || File.Exists(file+".aria2"))
					continue;
				listBox.Items.Add(Path.GetFileName(file));
			}
			if (selectedItem != null)
				listBox.SelectedItem = selectedItem;
		}

		private void OnFileCreated(object sender, FileSystemEventArgs e)
		{
			// Watcher events arrive on a pool thread, and Invoke runs the rescan on the list's UI
			// thread while the watcher thread waits.
			listBox.Dispatcher.Invoke(new Action(() =>
			{
				ListFiles();
			}));
		}

		private void OnFileDeleted(object sender, FileSystemEventArgs e)
		{
			listBox.Dispatcher.Invoke(new Action(() =>
			{
				ListFiles();
			}));
		}

		private void OnFileRenamed(object sender, RenamedEventArgs e)
		{
			listBox.Dispatcher.Invoke(new Action(() =>
			{
				ListFiles();
			}));
		}

		private void OnFileChanged(object sender, FileSystemEventArgs e)
		{
			listBox.Dispatcher.Invoke(new Action(() =>
			{
				ListFiles();
			}));
		}

		/// <summary>
		/// Watcher errors are ignored, and the list keeps its last scanned contents.
		/// </summary>
		private void OnError(object sender, ErrorEventArgs e)
		{
		}

	}

}
