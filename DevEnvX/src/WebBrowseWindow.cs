using System;
using HandyControl.Data;
using HandyControl.Themes;
using Microsoft.Web.WebView2.Wpf;

namespace DevEnvX;

/// <summary>
/// The inner browser of a project: one window per URL, kept by the pane under homeUrl.
/// </summary>
public class WebBrowseWindow : HandyControl.Controls.Window
{
    public string homeUrl;

    public WebBrowseWindow(string url)
    {
        homeUrl = url;
        Title = url;
        Width = 1200;
        Height = 800;
        Theme.SetSkin(this, SkinType.Dark);
        var webView = new WebView2();
        Content = webView;
        webView.EnsureCoreWebView2Async(MainWindow.Current.CWV2Env);
        webView.Source = new Uri(url);
    }
}
