using Microsoft.Web.WebView2.Core;
using DaltaNex.Services;

namespace DaltaNex.App.TikTok;

/// <summary>
/// The browser session every TikTok page in the app shares. Its data lives in
/// <see cref="CookieStore.WebViewDir"/>.
/// </summary>
static class BrowserProfile
{
    /// <summary>The WebView2 environment for <see cref="CookieStore.WebViewDir"/>. Creating one for a
    /// folder another one is already bound to is an error, so every browser shares this.</summary>
    public static async Task<CoreWebView2Environment> EnvironmentAsync()
        => await CoreWebView2Environment.CreateWithOptionsAsync("", CookieStore.WebViewDir,
            new CoreWebView2EnvironmentOptions());
}
