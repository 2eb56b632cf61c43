using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Wpf;

namespace DevEnvX.Utils;

/// <summary>
/// The host object that the ad view's scripts receive as shellapi and external.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class AdShellApi
{
    private readonly WebView2 webView;

    public AdShellApi(WebView2 webView)
    {
        this.webView = webView;
    }
}
