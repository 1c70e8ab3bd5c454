using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using DaltaNex.Models;
using DaltaNex.Services;

namespace DaltaNex.App.TikTok;

/// <summary>
/// The one TikTok page the engine reaches TikTok through: a WebView2 kept out of sight in the
/// window's <see cref="HiddenPageHost"/>, carrying the signed-in session. Calls take turns on it.
/// </summary>
public sealed class TikTokPageHost : ITikTokPage
{
    private Panel? _host;
    private WebView2? _wv;
    private Task? _init;
    private TaskCompletionSource<string>? _pending;
    private string? _pendingId;
    private int _life;
    private int _holderLife;
    private bool _signingOut;
    private TaskCompletionSource<bool>? _pendingNav;

    /// <summary>The window's hidden host the page lives in; set before <see cref="StartAsync"/>.</summary>
    public void Attach(Panel host) => _host = host;

    /// <summary>Loads the page for the first time, after the window is up; a failure is tried again on the next call.</summary>
    public async Task StartAsync()
    {
        await EnterAsync();
        try { await EnsureAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { App.Current.Log.Warn("TikTok page: couldn't start: " + ex.Message); }
        finally { _gate.Release(); }
    }

    /// <summary>The signed-in account as the page shows it now, without going anywhere; null when it shows none.</summary>
    public async Task<TikTokProfile?> ReadProfileAsync()
    {
        await EnterAsync();
        try { return ParseProfile(await EvalAsync(HomeProbeJs, 12000, CancellationToken.None)); }
        catch { return null; }
        finally { _gate.Release(); }
    }

    private async Task EnterAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        _holderLife = _life;
    }

    private void ThrowIfStale()
    {
        if (_signingOut || _holderLife != _life) throw new ObjectDisposedException(nameof(TikTokPageHost), "The TikTok session was signed out.");
    }

    public async Task SignOutAndShutdownAsync()
    {
        // Bumping _life marks every current gate holder stale, so ThrowIfStale makes their next
        // step throw instead of driving a disposed browser.
        _life++;
        // This stays true until EndSignOut is called. Until then every EnsureAsync and
        // NavigateAsync throws ObjectDisposedException, even for new gate holders.
        _signingOut = true;
        try
        {
            if (_wv?.CoreWebView2 is { } core)
            {
                // Drop the hidden browser's cookies so the next session starts logged out
                core.CookieManager.DeleteAllCookies();
                // Short pause after the cookie wipe, before the control is disposed below.
                await Task.Delay(200);
            }
        }
        catch
        {
        }
        try
        {
            _wv?.Close();
        }
        catch
        {
        }

        try
        {
            if (_wv is not null) _host?.Children.Remove(_wv);
        }
        catch
        {
        }

        _wv = null;
        // Waiters parked on a reply or a navigation are failed here, so their callers stop now
        // instead of running out their 30s or script timeout.
        var gone = new ObjectDisposedException(nameof(TikTokPageHost), "The TikTok session was signed out.");
        var waiter = _pending;
        _pending = null;
        _pendingId = null;
        waiter?.TrySetException(gone);
        var nav = _pendingNav;
        _pendingNav = null;
        nav?.TrySetException(gone);
        // Clearing _init makes the next EnsureAsync build a fresh browser once EndSignOut has run.
        _init = null;
    }
    public void EndSignOut() => _signingOut = false;

    private Task EnsureAsync()
    {
        ThrowIfStale();
        // Callers share one init task. The first call to arrive starts InitAsync, and later ones
        // await the same task.
        return _init ??= InitAsync();
    }

    private async Task InitAsync()
    {
        if (_host is null) throw new InvalidOperationException("TikTokPageHost.Attach was not called.");
        var life = _life;
        try
        {
            // A 1x1, non-focusable element that takes no hits (WinUI's WebView2 has no IsEnabled): it
            // has to be in the visual tree for WebView2 to run, but it must never take input or focus.
            _wv = new WebView2 { Width = 1, Height = 1, IsHitTestVisible = false, IsTabStop = false, AllowFocusOnInteraction = false };
            _wv.TabFocusNavigation = Microsoft.UI.Xaml.Input.KeyboardNavigationMode.Once;
            _wv.XYFocusKeyboardNavigation = Microsoft.UI.Xaml.Input.XYFocusKeyboardNavigationMode.Disabled;
            _host.Children.Add(_wv);
            // The user data folder comes from CookieStore.WebViewDir, so the login cookies persist
            // between runs until sign-out deletes them.
            var env = await BrowserProfile.EnvironmentAsync();
            await _wv.EnsureCoreWebView2Async(env);
            _wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _wv.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            _wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _wv.CoreWebView2.IsMuted = true;

            // Pin the hidden browser to TikTok: a leaked link or a click on "language" can't walk it off to another site
            _wv.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (!NavigationAllowed(e.Uri)) e.Cancel = true;
            };
            _wv.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            _wv.CoreWebView2.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
            await WebViewLockdown.ApplyAsync(_wv.CoreWebView2);
            // The message handler is attached before the first navigation, so no reply can arrive
            // without it.
            _wv.CoreWebView2.WebMessageReceived += OnMessage;
            await NavigateHomeAsync();
        }
        catch
        {
            // An init that fails is retried on the next call, with a fresh browser: the failed one
            // is closed and leaves the host. This applies only if no sign-out happened meanwhile;
            // otherwise sign-out has already reset _init and removed the browser.
            if (life == _life)
            {
                _init = null;
                try { _wv?.Close(); } catch { }
                if (_wv is not null) _host?.Children.Remove(_wv);
                _wv = null;
            }
            throw;
        }
    }

    /// Which URLs the hidden browser may load: TikTok pages only. Everything else is refused.
    internal static bool NavigationAllowed(string uri)
    {
        // A malformed URI that makes the check throw counts as disallowed.
        try { return TikTokUrls.IsAllowedPage(uri); }
        catch { return false; }
    }
    private Task NavigateHomeAsync(CancellationToken ct = default) => NavigateAsync("https://www.tiktok.com/", 3000, ct);
    private async Task NavigateAsync(string url, int settleMs, CancellationToken ct = default)
    {
        ThrowIfStale();
        var core = _wv?.CoreWebView2 ?? throw new ObjectDisposedException(nameof(TikTokPageHost), "The hidden browser is not running.");
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The navigation is recorded here so sign-out can fail it right away.
        _pendingNav = tcs;
        void Handler(CoreWebView2 s, CoreWebView2NavigationCompletedEventArgs e) => tcs.TrySetResult(e.IsSuccess);
        core.NavigationCompleted += Handler;
        // A failed navigation still completes tcs, with false, and the result is not checked. Only
        // a timeout after 30s or cancellation throws.
        try { core.Navigate(url); await tcs.Task.WaitAsync(TimeSpan.FromSeconds(30), ct); }
        finally { try { core.NavigationCompleted -= Handler; } catch { } if (ReferenceEquals(_pendingNav, tcs)) _pendingNav = null; }
        // The settle delay gives page scripts time to fill in the rehydration data that the probes
        // read.
        await Task.Delay(settleMs, ct);
        // Sign-out can happen during the settle delay, so staleness is checked again before the
        // caller reads the page.
        ThrowIfStale();
    }

    /// Reload the TikTok home page in the hidden browser.
    public async Task ReloadAsync()
    {
        // Reload does nothing if the browser was never started or was torn down; it does not start
        // one.
        if (_wv?.CoreWebView2 is null) return;
        await EnterAsync();
        try { await NavigateHomeAsync(); }
        finally { _gate.Release(); }
    }

    private async Task<string> EvalAsync(string js, int timeoutMs, CancellationToken ct)
    {
        await EnsureAsync();
        ct.ThrowIfCancellationRequested();
        var core = _wv?.CoreWebView2 ?? throw new ObjectDisposedException(nameof(TikTokPageHost), "The hidden browser is not running.");
        var id = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one script reply is awaited at a time. Every caller holds _gate, so a new call
        // simply replaces the previous waiter and id.
        _pendingId = id; _pending = tcs;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        try
        {
            // Every postMessage( call in the script is rewritten to prefix the reply with "<id>|",
            // so OnMessage can match the reply to this waiter. Scripts must call
            // window.chrome.webview.postMessage( spelled exactly this way, or their reply carries
            // no tag and is dropped.
            await core.ExecuteScriptAsync(js.Replace("window.chrome.webview.postMessage(", "window.chrome.webview.postMessage('" + id + "|'+")).AsTask().WaitAsync(cts.Token);
            return await tcs.Task.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The browser may still answer a script we stopped waiting for; let that straggler land on this waiter so it
            // can't be mistaken for the next script's reply.
            try { await tcs.Task.WaitAsync(AbandonedReplyWait, CancellationToken.None); }
            catch { }
            throw;
        }
    }

    // The abandoned-reply grace is also how long we hold the gate for a stopped caller's straggler, so it must stay short —
    // sign-out / profile switch queue behind it.
    private static readonly TimeSpan AbandonedReplyWait = TimeSpan.FromSeconds(4);

    /// Fetch a URL (GET) from inside TikTok, with cookies included. Returns response body or "".
    public async Task<string> FetchAsync(string url, CancellationToken ct = default)
    {
        await EnterAsync(ct);
        try
        {
            await EnsureAsync();
            return await FetchNoGateAsync(url, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// In-page GET of a /api/drama/* endpoint using the TikTok web client's parameter set. When storeRegion in
    /// <paramref name="query"/> is <see cref="ITikTokPage.AutoStoreRegion"/>, the page resolves it from the logged-in account,
    /// falling back to the page's region.
    public async Task<string> DramaApiAsync(string path, IReadOnlyDictionary<string, string> query, CancellationToken ct = default)
    {
        // The stopwatch starts before the gate, so the logged wait-gate figure is time spent
        // queued behind other callers.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        await EnterAsync(ct);
        TimingLog($"DramaApi  {path}  wait-gate={sw.ElapsedMilliseconds}ms");
        try
        {
            await EnsureAsync();
            var javaScript = DramaApiJs(path, query);
            // Two attempts in all. An empty reply, an ERR| reply or a per-script timeout leads to
            // one home reload, then one retry.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    var result = await EvalAsync(javaScript, 25000, ct);
                    if (result.Length > 0 && !result.StartsWith("ERR|", StringComparison.Ordinal)) return result;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                }

                if (attempt == 0) await NavigateHomeAsync();  // hidden page may have been discarded — reload and retry once
            }
            // After both attempts fail, "" is returned rather than an exception.
            return "";
        }
        finally
        {
            _gate.Release();
        }
    }

    /// Per-call timing diagnostics. DEBUG builds only — release builds are a no-op the compiler removes entirely.
    [System.Diagnostics.Conditional("DEBUG")]
    internal static void TimingLog(string line) { }

    /// Builds the in-page script for a drama API GET; errors come back prefixed with "ERR|".
    private static string DramaApiJs(string path, IReadOnlyDictionary<string, string> query)
    {
        // The path and query are embedded as a JS string literal and as JSON, so their quotes and
        // backslashes can't break the script.
        var pathJs = JsStr(path);
        var queryJson = JsonSerializer.Serialize(query);
        return $$$"""
            (function(){try{
                function scope(){var d=window.__UNIVERSAL_DATA_FOR_REHYDRATION__; var sc=d&&d.__DEFAULT_SCOPE__;
                    if(!sc){try{var j=JSON.parse(document.getElementById('__UNIVERSAL_DATA_FOR_REHYDRATION__').textContent); sc=j&&j.__DEFAULT_SCOPE__;}catch(e){}} return sc;}
                var s=scope(); var ac=(s&&s['webapp.app-context'])||{};
                var vf=''; var m=document.cookie.match(/s_v_web_id=([^;]+)/); if(m)vf=m[1];
                var q={{{queryJson}}};
                if(q.storeRegion==='auto'){
                    var sr=window.__tdStoreRegion||'';
                    if(!sr){ sr=(ac.user&&ac.user.storeRegion)||'';
                        if(!sr){ try{ var mm=document.documentElement.innerHTML.match(/"storeRegion":"([A-Z]{2})"/); if(mm) sr=mm[1]; }catch(e){} }
                        if(sr) window.__tdStoreRegion=sr; }
                    q.storeRegion=sr||ac.region||'US';
                }
                var p={WebIdLastTime:ac.webIdCreatedTime||'',aid:'1180',app_language:'en',app_name:'tiktok_web',
                    browser_language:'en-US',browser_name:'Mozilla',browser_online:'true',browser_platform:'Win32',
                    browser_version:(navigator.userAgent||'').replace(/^Mozilla\//,''),channel:'tiktok_web',cookie_enabled:'true',
                    coverFormat:'0',data_collection_enabled:'true',device_id:ac.wid||'',device_platform:'web_pc',focus_state:'true',
                    from_page:'',history_len:'2',is_fullscreen:'false',is_page_visible:'true',language:'en',odinId:ac.odinId||'',
                    os:'windows',priority_region:'',referer:'',region:ac.region||'US',root_referer:'',
                    screen_height:'1080',screen_width:'1920',tz_name:(Intl.DateTimeFormat().resolvedOptions().timeZone)||'America/New_York',
                    user_is_login:'true',verifyFp:vf,webcast_language:'en'};
                for(var k in q) p[k]=q[k];
                var qs=Object.keys(p).map(function(k){return encodeURIComponent(k)+'='+encodeURIComponent(p[k]);}).join('&');
                fetch('https://www.tiktok.com'+{{{pathJs}}}+'?'+qs,{headers:{'accept':'application/json, text/plain, */*'},credentials:'include'})
                    .then(function(r){return r.text();})
                    .then(function(t){window.chrome.webview.postMessage(t);})
                    .catch(function(e){window.chrome.webview.postMessage('ERR|'+e);});
            }catch(e){window.chrome.webview.postMessage('ERR|'+e);}})();
            """;
    }

    /// One in-page fetch + its own settle/retry, gate untouched — for callers that already hold the gate.
    private async Task<string> FetchNoGateAsync(string url, CancellationToken ct)
    {
        // This has the same two-try and reload shape as DramaApiAsync, but any non-blank body
        // counts as success, because FetchJs reports errors as "".
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var result = await EvalAsync(FetchJs(url), 25000, ct);
                if (!string.IsNullOrWhiteSpace(result)) return result;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }

            if (attempt == 0) await NavigateHomeAsync();  // hidden page may have been discarded — reload and retry once
        }
        return "";
    }

    /// Navigate the hidden browser to a TikTok video URL and read the drama id from the final URL
    /// (`/shortdrama/episode/<id>`) or from the page's data. Returns (null, url) when no drama is found.
    public async Task<(string? DramaId, string FinalUrl)> NavResolveVideoAsync(string url, CancellationToken ct = default)
    {
        // A URL outside the allow-list is refused before the gate is taken, so nothing is
        // navigated.
        if (!TikTokUrls.IsAllowedPage(url)) return (null, url);
        await EnterAsync(ct);
        try
        {
            await EnsureAsync();
            try
            {
                await NavigateAsync(url, 2800, ct);
                // Source is read after redirects settle, so a short share link yields its resolved
                // episode URL.
                var final = _wv!.CoreWebView2.Source ?? url;
                var m = Regex.Match(final, @"/shortdrama/episode/(\d+)");
                if (m.Success) return (m.Groups[1].Value, final);
                // When the final URL is not an episode URL, the page data is searched for a
                // non-zero dramaID.
                var (direct, _) = ParseVideoScope(await EvalAsync(VideoScopeJs, 9000, ct));
                return (direct, final);
            }
            finally
            {
                // The browser always returns home, even on failure, so later scripts run on a
                // known page.
                try { await NavigateHomeAsync(); } catch { }
            }
        }
        catch { return (null, url); }
        finally { _gate.Release(); }
    }

    /// Extracts a video's drama id: first directly via item/detail (no page navigation), parsing any dramaID-keyed node
    /// out of its JSON; falls back to the slower page-navigation path only when that direct fetch returns nothing.
    public async Task<string?> VideoToDramaIdAsync(string videoId, string? fullUrl, CancellationToken ct = default)
    {
        // An id that fails validation is never put into a request.
        if (!DownloadJob.IsValidId(videoId)) return null;

        await EnterAsync(ct);
        try
        {
            await EnsureAsync();
            if (Resolver.ExtractDramaId(await FetchNoGateAsync(Resolver.ItemDetailUrl(videoId), ct)) is { } viaApi) return viaApi;
        }
        catch (ObjectDisposedException) { return null; }
        catch { }
        finally { _gate.Release(); }

        // When fullUrl is not allowed, a video URL built from the id is used instead; "@x" fills
        // the handle segment.
        var navUrl = fullUrl != null && TikTokUrls.IsAllowedPage(fullUrl) ? fullUrl : $"https://www.tiktok.com/@x/video/{videoId}";
        var (navDrama, _) = await NavResolveVideoAsync(navUrl, ct);
        return navDrama;
    }

    /// Scan a profile's drama feed (newest→oldest) and return every drama found. Paged via TikTok's own
    /// /api/drama/user/drama_list endpoint, with cursor + hasMore termination and cycle protection so it can neither
    /// hammer it nor loop forever. The optional <paramref name="log"/> gets a running "N drama(s) so far" status.
    public async Task<List<CartDrama>> ScanProfileAsync(string handle, IProgress<string>? log = null, CancellationToken ct = default)
    {
        var dramas = new List<CartDrama>();
        await EnterAsync(ct);
        try
        {
            await EnsureAsync();
            try
            {
                var profileUrl = "https://www.tiktok.com/@" + Uri.EscapeDataString(handle);
                await NavigateAsync(profileUrl, 3500, ct);
                var secUid = ParseSecUid(await EvalAsync(ProfileSecUidJs, 8000, ct));
                if (string.IsNullOrEmpty(secUid)) return dramas;

                var seen = new HashSet<string>();
                var cursor = "0"; // drama_list is newest→oldest by default
                var throttles = 0;
                // At most 400 pages, at 20 per request, which is about 8000 dramas before the scan
                // stops.
                for (var page = 0; page < 400 && !ct.IsCancellationRequested; page++)
                {
                    var body = await FetchDramaPageAsync(secUid, cursor, ct);
                    if (string.IsNullOrWhiteSpace(body))
                    {
                        // More than 15 empty pages across the whole scan ends it. Each empty page
                        // already went through the backoff in FetchDramaPageAsync.
                        if (++throttles > 15) break;
                        body = await RecoverDramaPageAsync(profileUrl, secUid, cursor, dramas.Count, log, ct);
                    }
                    if (string.IsNullOrWhiteSpace(body)) break;
                    var (raw, hasMore, next) = SearchService.ParseDramaList(body, seen, dramas);
                    log?.Report($"Scanning @{handle} — {dramas.Count} drama(s) so far…");
                    // The loop stops on an empty page, no more pages, a missing cursor, or a
                    // cursor that did not move. The last one keeps a repeating cursor from
                    // looping.
                    if (raw == 0 || !hasMore || string.IsNullOrEmpty(next) || next == cursor) break;
                    cursor = next;
                    // A short pause between pages paces the requests.
                    await Task.Delay(250, ct);
                }
            }
            finally
            {
                try { await NavigateHomeAsync(); } catch { }
            }
        }
        catch { }
        finally { _gate.Release(); }
        return dramas;
    }

    /// Capture the logged-in account from the hidden session: uniqueId, nickname and avatar from TikTok's rendered
    /// app-context, with the account-info endpoint as a fallback, then nickname and avatar refined from the user's
    /// profile page. Returns null when nothing is found.
    public async Task<TikTokProfile?> CaptureProfileAsync(CancellationToken ct = default)
    {
        await EnterAsync(ct);
        try
        {
            await EnsureAsync();
            var home = await EvalAsync(HomeProbeJs, 12000, ct);
            var me = ParseProfile(home);
            // Without a uniqueId there is no profile page to refine from, so the probe result is
            // returned as it is.
            if (me is null || me.UniqueId.Length == 0) return me;
            try
            {
                var profileUrl = "https://www.tiktok.com/@" + Uri.EscapeDataString(me.UniqueId);
                await NavigateAsync(profileUrl, 2500, ct);
                var page = ParseProfile(await EvalAsync(ProfilePageJs, 8000, ct));
                if (page is not null)
                {
                    // Profile-page values replace the home-probe values only when they are
                    // non-empty.
                    if (page.Nickname.Length > 0) me.Nickname = page.Nickname;
                    if (page.AvatarUrl.Length > 0) me.AvatarUrl = page.AvatarUrl;
                }
            }
            catch { }
            finally { try { await NavigateHomeAsync(); } catch { } }
            return me;
        }
        catch
        {
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static TikTokProfile? ParseProfile(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var r = doc.RootElement;
            var p = new TikTokProfile
            {
                Nickname = r.TryGetProperty("nickname", out var nn) ? nn.GetString() ?? "" : "",
                UniqueId = r.TryGetProperty("uniqueId", out var ui) ? ui.GetString() ?? "" : "",
                AvatarUrl = r.TryGetProperty("avatar", out var av) ? av.GetString() ?? "" : "",
            };
            // A profile counts as found if it has a nickname or a uniqueId; the avatar alone is
            // not enough.
            return p.Nickname.Length > 0 || p.UniqueId.Length > 0 ? p : null;
        }
        catch
        {
            return null;
        }
    }

    private const string HomeProbeJs = """
        (async function(){try{
                var d=window.__UNIVERSAL_DATA_FOR_REHYDRATION__; var s=d&&d.__DEFAULT_SCOPE__;
                var cu=(s&&s['webapp.app-context']&&s['webapp.app-context'].user)||{};
                var nick=cu.nickName||cu.nickname||''; var uid=cu.uniqueId||'';
                var avatar=cu.avatarLarger||cu.avatarUrl||cu.avatarThumb||cu.avatarUri||'';
                if(!uid||!nick){
                    var acct=await fetch('/passport/web/account/info/?aid=1988&app_name=tiktok_web',{credentials:'include'}).then(function(r){return r.json();}).catch(function(){return null;});
                    if(acct&&acct.data){ if(!uid)uid=acct.data.username||''; if(!nick)nick=acct.data.screen_name||''; if(!avatar)avatar=acct.data.avatar_url||''; }
                }
                window.chrome.webview.postMessage(JSON.stringify({nickname:nick,uniqueId:uid,avatar:avatar}));
            }catch(e){window.chrome.webview.postMessage('');}})();
        """;

    private const string ProfilePageJs = """
        (function(){try{
                var d=window.__UNIVERSAL_DATA_FOR_REHYDRATION__; var s=d&&d.__DEFAULT_SCOPE__;
                if(!s){try{var j=JSON.parse(document.getElementById('__UNIVERSAL_DATA_FOR_REHYDRATION__').textContent); s=j&&j.__DEFAULT_SCOPE__;}catch(e){}}
                function first(v){return Array.isArray(v)?(v[0]||''):(v||'');}
                var nick='',uid='',av='';
                var ud=s&&s['webapp.user-detail']&&s['webapp.user-detail'].userInfo&&s['webapp.user-detail'].userInfo.user;
                if(ud){nick=ud.nickname||ud.nickName||'';uid=ud.uniqueId||'';av=first(ud.avatarLarger||ud.avatarMedium||ud.avatarThumb||ud.avatarUri);}
                if(!nick||!av){
                    var cu=(s&&s['webapp.app-context']&&s['webapp.app-context'].user)||{};
                    if(!nick)nick=cu.nickName||cu.nickname||'';
                    if(!uid)uid=cu.uniqueId||'';
                    if(!av)av=first(cu.avatarLarger||cu.avatarUrl||cu.avatarThumb||cu.avatarUri);
                }
                window.chrome.webview.postMessage(JSON.stringify({nickname:nick,uniqueId:uid,avatar:av}));
            }catch(e){window.chrome.webview.postMessage('');}})();
        """;

    private const string VideoScopeJs = """
        (function(){try{
                function scope(){var d=window.__UNIVERSAL_DATA_FOR_REHYDRATION__; var sc=d&&d.__DEFAULT_SCOPE__;
                    if(!sc){try{var j=JSON.parse(document.getElementById('__UNIVERSAL_DATA_FOR_REHYDRATION__').textContent); sc=j&&j.__DEFAULT_SCOPE__;}catch(e){}}
                    return sc;}
                var s=scope(); var vd=s&&s['webapp.video-detail'];
                var out={dramaID:'',statusMsg:(vd&&vd.statusMsg)||''};
                function walk(o,dep){if(!o||typeof o!=='object'||dep>12)return;
                    for(var k in o){var v=o[k];
                        if((k==='dramaID'||k==='dramaId')&&v&&String(v)!=='0'){out.dramaID=String(v);return;}
                        if(v&&typeof v==='object'){walk(v,dep+1); if(out.dramaID)return;}}}
                walk(vd,0);                 // prefer the video-detail node…
                if(!out.dramaID)walk(s,0);  // …then the whole scope (covers short-drama / PineDrama page shapes)
                window.chrome.webview.postMessage(JSON.stringify(out));
            }catch(e){window.chrome.webview.postMessage('');}})();
        """;

    private const string ProfileSecUidJs = """
        (function(){try{
                function scope(){var d=window.__UNIVERSAL_DATA_FOR_REHYDRATION__; var sc=d&&d.__DEFAULT_SCOPE__;
                    if(!sc){try{var j=JSON.parse(document.getElementById('__UNIVERSAL_DATA_FOR_REHYDRATION__').textContent); sc=j&&j.__DEFAULT_SCOPE__;}catch(e){}}
                    return sc;}
                var s=scope();
                var u=s&&s['webapp.user-detail']&&s['webapp.user-detail'].userInfo&&s['webapp.user-detail'].userInfo.user;
                window.chrome.webview.postMessage(JSON.stringify({secUid:(u&&u.secUid)||'',uniqueId:(u&&u.uniqueId)||''}));
            }catch(e){window.chrome.webview.postMessage('');}})();
        """;

    private async Task<string> FetchDramaPageAsync(string secUid, string cursor, CancellationToken ct)
    {
        // Five tries per page, with waits that grow to 12.2s in total before the page counts as
        // empty.
        int[] backoffMs = [0, 1200, 2400, 3600, 5000];
        foreach (var delay in backoffMs)
        {
            if (delay > 0) await Task.Delay(delay, ct);
            var body = "";
            try { body = await EvalAsync(DramaListJs(secUid, cursor), 25000, ct); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { body = ""; }
            if (!string.IsNullOrWhiteSpace(body)) return body;
        }
        return "";
    }

    /// When TikTok rate-limits a scan, rather than end it early: report, back off longer, re-navigate home and to the
    /// profile, and retry the same page.
    private async Task<string> RecoverDramaPageAsync(string profileUrl, string secUid, string cursor, int soFar, IProgress<string>? log, CancellationToken ct)
    {
        // Each failed recovery round waits longer: 8s, then 20s, then 40s. Each wait is followed
        // by a full FetchDramaPageAsync backoff, so the worst case is about 68s plus 3 x 12.2s
        // plus navigation time.
        foreach (var backoffMs in new[] { 8000, 20_000, 40_000 })
        {
            try
            {
                log?.Report($"TikTok is rate-limiting — waiting {backoffMs / 1000}s, then continuing ({soFar} dramas so far)…");
                await Task.Delay(backoffMs, ct);
                await NavigateHomeAsync(ct);
                await Task.Delay(1200, ct);
                await NavigateAsync(profileUrl, 4000, ct);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation here returns "" so the scan loop ends normally.
                return "";
            }
            catch (ObjectDisposedException)
            {
                throw; // a sign-out ends the scan
            }
            catch
            {
            }

            var body = await FetchDramaPageAsync(secUid, cursor, ct);
            if (!string.IsNullOrWhiteSpace(body)) return body;
        }
        return "";
    }

    private static string DramaListJs(string secUid, string cursor)
    {
        var s = JsStr(secUid);
        var c = JsStr(cursor);
        return $$$"""
            (function(){try{
                function scope(){var d=window.__UNIVERSAL_DATA_FOR_REHYDRATION__; var sc=d&&d.__DEFAULT_SCOPE__;
                    if(!sc){try{var j=JSON.parse(document.getElementById('__UNIVERSAL_DATA_FOR_REHYDRATION__').textContent); sc=j&&j.__DEFAULT_SCOPE__;}catch(e){}} return sc;}
                var s=scope(); var ac=(s&&s['webapp.app-context'])||{};
                var vf=''; var m=document.cookie.match(/s_v_web_id=([^;]+)/); if(m)vf=m[1];
                var bv=encodeURIComponent((navigator.userAgent||'').replace(/^Mozilla\//,''));
                var tz=encodeURIComponent((Intl.DateTimeFormat().resolvedOptions().timeZone)||'America/New_York');
                var p=['WebIdLastTime='+(ac.webIdCreatedTime||''),'aid=1180','app_language=en','app_name=tiktok_web',
                    'browser_language=en-US','browser_name=Mozilla','browser_online=true','browser_platform=Win32',
                    'browser_version='+bv,'channel=tiktok_web','cookie_enabled=true','count=20','coverFormat=2',
                    'cursor='+encodeURIComponent({{{c}}}),'data_collection_enabled=true','device_id='+(ac.wid||''),
                    'device_platform=web_pc','focus_state=true','from_page=user','history_len=2','is_fullscreen=false',
                    'is_page_visible=true','language=en','odinId='+(ac.odinId||''),'os=windows','priority_region=','referer=',
                    'region='+(ac.region||'US'),'root_referer=','screen_height=1080','screen_width=1920',
                    'secUid='+encodeURIComponent({{{s}}}),'tz_name='+tz,'user_is_login=true','verifyFp='+vf,
                    'webcast_language=en'].join('&');
                fetch('https://www.tiktok.com/api/drama/user/drama_list/?'+p,{headers:{'accept':'application/json, text/plain, */*'},credentials:'include'})
                    .then(function(r){return r.text();}).then(function(t){window.chrome.webview.postMessage(t);})
                    .catch(function(){window.chrome.webview.postMessage('');});
            }catch(e){window.chrome.webview.postMessage('');}})();
            """;
    }

    /// <summary>
    /// Only backslash and double quote are escaped. The result is meant to go inside a
    /// double-quoted JS literal.
    /// </summary>
    private static string JsStr(string s) => "\"" + s.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"";

    private static (string? DramaId, string? StatusMsg) ParseVideoScope(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var did = doc.RootElement.TryGetProperty("dramaID", out var d) ? d.GetString() : null;
            var msg = doc.RootElement.TryGetProperty("statusMsg", out var s) ? s.GetString() : null;
            return (string.IsNullOrEmpty(did) ? null : did, msg);
        }
        catch { return (null, null); }
    }

    private static string? ParseSecUid(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var s = doc.RootElement.TryGetProperty("secUid", out var v) ? v.GetString() : null;
            return string.IsNullOrEmpty(s) ? null : s;
        }
        catch { return null; }
    }

    private static string FetchJs(string url) =>
        "(function(){try{fetch(" + Js(url) + ",{headers:{'accept':'application/json, text/plain, */*'},credentials:'include'})" +
        ".then(r=>r.text()).then(t=>window.chrome.webview.postMessage(t)).catch(function(){window.chrome.webview.postMessage('');});}catch(e){window.chrome.webview.postMessage('');}})();";

    private static string Js(string s) => "\"" + s.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"";

    private void OnMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from pages outside the allow-list are dropped before their content is read.
        if (!TikTokUrls.IsAllowedPage(e.Source)) return; // only the pages we navigate ourselves may reply
        var raw = "";
        try { raw = e.TryGetWebMessageAsString() ?? ""; } catch { return; }

        // Replies are tagged "<id>|" at the front (the js-id protocol). A message with no/unknown tag is a reply to a waiter
        // that already gave up (timed out or was cancelled) — it must not be handed to the next waiter, or that waiter resolves
        // to the wrong script's answer. Never fall back to "whatever is pending".
        var sep = raw.IndexOf('|');
        // The tag must be non-empty and equal the current _pendingId. Anything else is a straggler
        // from an abandoned script, so it is ignored rather than handed to whoever waits now.
        if (sep <= 0 || _pendingId is null || !raw.AsSpan(0, sep).SequenceEqual(_pendingId)) return;

        // The waiter is completed once. TrySetResult ignores a second reply carrying the same id.
        var waiter = _pending; if (waiter is null) return;
        waiter.TrySetResult(raw[(sep + 1)..]);
    }

    /// <summary>
    /// A single slot: every public operation takes the gate, so navigation and scripts from
    /// different callers never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
}
