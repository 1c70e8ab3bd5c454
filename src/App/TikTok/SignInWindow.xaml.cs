using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using DaltaNex.Services;
using WinRT.Interop;

namespace DaltaNex.App.TikTok;

/// <summary>
/// TikTok's own sign-in page in a window over the main one. The session's cookies are kept as
/// soon as TikTok sets them; the window reports back when it closes.
/// </summary>
public sealed partial class SignInWindow : Window
{
    private DispatcherQueueTimer? _timer;
    private bool _profileCaptured;
    private readonly TaskCompletionSource _closed = new();

    /// <summary>True once a sessionid cookie has been captured.</summary>
    public bool CapturedSession { get; private set; }

    /// <summary>A sign-in window owned by the main window <paramref name="ownerHwnd"/>, in its colours.</summary>
    public SignInWindow(nint ownerHwnd, ElementTheme theme)
    {
        InitializeComponent();
        Root.RequestedTheme = theme;
        // Owned by the main window, so it stays above it and goes with it.
        SetWindowLongPtr(WindowNative.GetWindowHandle(this), GwlpHwndParent, ownerHwnd);
        var scale = GetDpiForWindow(ownerHwnd) / 96.0;
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(520 * scale), (int)(760 * scale)));
        Closed += (_, _) =>
        {
            _timer?.Stop();
            _closed.TrySetResult();
        };
        Root.Loaded += OnLoaded;
    }

    /// <summary>Shows the window; done when it closes.</summary>
    public Task ShowAsync()
    {
        Activate();
        return _closed.Task;
    }

    private const int GwlpHwndParent = -8;

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the shared WebView2 data folder, so the sign-in persists in the same profile.
            var env = await BrowserProfile.EnvironmentAsync();
            await Web.EnsureCoreWebView2Async(env);
            Web.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                // Keep pages that want a new window in this view instead; links that
                // aren't web pages are dropped.
                args.Handled = true;
                var url = OpensInWindow(args.Uri);
                if (url != null) Web.CoreWebView2.Navigate(url);
            };
            // Applied before the first navigation, so the login page itself loads under the
            // lockdown.
            await WebViewLockdown.ApplyAsync(Web.CoreWebView2);
            Web.CoreWebView2.Navigate("https://www.tiktok.com/login");
            // Polls every 2 seconds because sign-in finishes inside the page and raises no event
            // here.
            _timer = DispatcherQueue.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(2);
            _timer.Tick += async (_, _) => await CheckLoginAsync();
            _timer.Start();
        }
        catch (Exception ex)
        {
            StatusText.Text = "WebView2 error: " + ex.Message;
        }
    }

    /// <summary>The absolute URL to keep for an NewWindowRequested target, or null if
    /// it isn't an http or https link.</summary>
    internal static string? OpensInWindow(string uri)
    {
        // Relative or malformed targets are dropped; only absolute http and https links navigate.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var url)) return null;
        return url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp ? url.AbsoluteUri : null;
    }

    private async Task CheckLoginAsync()
    {
        try
        {
            var cookies = await Web.CoreWebView2.CookieManager.GetCookiesAsync("https://www.tiktok.com");
            // Only a non-empty sessionid counts as signed in; other cookies alone do not enable
            // Done.
            if (cookies.Any(c => c.Name == "sessionid" && !string.IsNullOrEmpty(c.Value)))
            {
                // Saved on every tick while signed in, so the file keeps the newest cookies until
                // the window closes.
                CookieStore.Save(cookies.Select(c => new BrowserCookie(c.Name, c.Value, c.Domain, c.Path,
                    c.IsSession ? null : DateTimeOffset.FromUnixTimeMilliseconds((long)(c.Expires * 1000)).UtcDateTime, c.IsSecure, c.IsHttpOnly)));
                CapturedSession = true;
                StatusText.Text = "Logged in ✓  session captured — click Done.";
                DoneBtn.IsEnabled = true;
                // Copy the profile the user just signed in with, so a name and avatar can
                // be shown later.
                if (!_profileCaptured) await CaptureProfileAsync();
            }
        }
        catch
        {
            // ignore and try again on the next tick
        }
    }

    private async Task CaptureProfileAsync()
    {
        try
        {
            // Read the signed-in user from the page's bootstrap state, no API call needed.
            var raw = await Web.CoreWebView2.ExecuteScriptAsync(@"(function(){try{
            var d=window.__UNIVERSAL_DATA_FOR_REHYDRATION__;
            var s=d&&d.__DEFAULT_SCOPE__;
            var ctx=s&&s['webapp.app-context'];
            var u=ctx&&ctx.user;
            if(!u)return '';
            var av=u.avatarUrl||u.avatarUri||u.avatarThumb||'';
            return JSON.stringify({nickname:(u.nickName||u.nickname||''),uniqueId:(u.uniqueId||''),avatar:av});
        }catch(e){return '';}})();");

            // ExecuteScriptAsync hands back a JSON-encoded value, so a string result
            // arrives wrapped in quotes and with its own escapes - deserialize it once
            // to get the inner JSON object back out.
            if (string.IsNullOrEmpty(raw) || raw == "null" || raw == "\"\"") return;
            // An empty or whitespace result after unwrapping means the page had no user yet; the
            // next tick tries again.
            var inner = JsonSerializer.Deserialize<string>(raw);
            if (string.IsNullOrWhiteSpace(inner)) return;

            using var doc = JsonDocument.Parse(inner);
            var r = doc.RootElement;
            var p = new TikTokProfile
            {
                Nickname = r.TryGetProperty("nickname", out var n) ? n.GetString() ?? "" : "",
                UniqueId = r.TryGetProperty("uniqueId", out var u) ? u.GetString() ?? "" : "",
                AvatarUrl = r.TryGetProperty("avatar", out var a) ? a.GetString() ?? "" : ""
            };
            // Never overwrite a good profile with an empty one (e.g. the user dismissed
            // the login panel and the page had no user in it).
            if (p.Nickname.Length == 0 && p.UniqueId.Length == 0) return;

            ProfileStore.Save(p);
            // Set only after a non-empty save, so later ticks keep trying until a name or id is
            // found.
            _profileCaptured = true;
            if (p.Nickname.Length > 0)
                StatusText.Text = $"Logged in as {p.Nickname} — click Done.";
        }
        catch
        {
            // ignore and try again later
        }
    }

    private void DoneBtn_Click(object sender, RoutedEventArgs e)
    {
        // Done is enabled only after capture, so the session is in when it is clicked.
        Close();
    }
}
