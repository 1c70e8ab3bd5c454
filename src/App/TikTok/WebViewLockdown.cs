using Microsoft.Web.WebView2.Core;

namespace DaltaNex.App.TikTok;

/// <summary>
/// What every TikTok page in the app may not do, set before its first navigation: no permission
/// is granted (camera, microphone, location, notifications…), nothing downloads, and nothing typed
/// is saved for autofill or as a password.
/// </summary>
static class WebViewLockdown
{
    public static Task ApplyAsync(CoreWebView2 core)
    {
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        return Task.CompletedTask;
    }
}
