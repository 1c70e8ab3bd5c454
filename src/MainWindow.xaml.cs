using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using DaltaNex.Models;
using DaltaNex.Services;
using DaltaNex.Services.Licensing;
using DaltaNex.Views;

namespace DaltaNex
{
    public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>Which of the Download tab's two panels is showing.</summary>
        private enum DownloadView { Empty, Results }

        /// <summary>Top-level tabs, shown in the left navigation rail.</summary>
        private enum View { Browse, Download, Queue, Library, Settings }

        /// <summary>How the library list is ordered.</summary>
        private enum SortMode { Newest, Oldest, MostViews, MostEpisodes, AZ }

        private readonly Resolver _resolver = new();
        private readonly SearchService _search = new();
        private readonly LinkResolver _links = new();
        private readonly DownloadEngine _engine = new();
        private readonly ObservableCollection<CartDrama> _cart = new();
        private readonly ObservableCollection<LibrarySeries> _library = new();
        private List<LibrarySeries> _scanned = new();
        private SortMode _sort = SortMode.Newest;
        private bool _selectMode;
        private bool _loadingSettings = true;
        private bool _settingSkin;
        // True when the current search results came from pasted links (so an
        // empty results area means "not found", not "nothing searched yet").
        private bool _resultsFromPaste;
        // Licence state last seen (drives "the licence just came back" → resume).
        private bool _wasLicensed;
        // Licence-card signature, so a re-check doesn't wipe a result
        // message that's still on screen.
        private string _licState = "";
        // Busy count for the activate / deactivate / re-activate actions.
        private int _licActions;
        // Drama names the gate refused since the last notice (drained on the UI
        // thread; names for the notice by name, the full GateResult for the reason).
        private readonly List<string> _blockedNames = new();
        private GateResult _blockedLast;
        private bool _blockedPending;
        // Set while the sliders are being adjusted together, so their change
        // events don't re-enter the coupling.
        private bool _couplingSliders;

        public MainWindow()
        {
            InitializeComponent();
            SkinManager.ApplyResources(SkinManager.Parse(AppSettings.Current.Skin));
            // Persisted download folder.
            if (!string.IsNullOrWhiteSpace(AppSettings.Current.DownloadRoot))
                _engine.OutputRoot = AppSettings.Current.DownloadRoot;
            // Persisted parallelism, kept within 16 in-flight: series x episodes.
            _engine.MaxConcurrent = Math.Clamp(AppSettings.Current.MaxConcurrent, 1, 8);
            // The engine limits are set before any queue is restored in Loaded, so resumed jobs
            // already run under the saved parallelism.
            _engine.MaxSeries = Math.Clamp(AppSettings.Current.MaxSeries, 1, 8);
            // These are the same numbers the coupling enforces. Series 8 with episodes 8 would be
            // 64, so episodes drops to 16 / 8 = 2. Series 3 with episodes 8 becomes 3 x 5 = 15.
            if (_engine.MaxSeries * _engine.MaxConcurrent > 16)
                _engine.MaxConcurrent = Math.Max(1, 16 / _engine.MaxSeries);

            CartList.ItemsSource = _cart;
            QueueList.ItemsSource = _engine.Groups;
            LibraryList.ItemsSource = _library;

            BrowsePanel.Init(_resolver, _engine, OpenDetail,
                () => NavQueueBtn.IsChecked = true);

            // Ask the online licensing server before every queued download.
            _engine.DownloadGate = id => LicenseService.Instance.CheckDownloadAsync(id);
            _engine.DramaBlocked += OnDramaBlocked;
            LicenseService.Instance.StatusChanged += OnLicenceChanged;

            // An emptied cart always falls back to the empty panel. Results are only shown again
            // through ShowDownload or ShowResultsOrEmpty.
            _cart.CollectionChanged += (_, _) => { if (_cart.Count == 0) ShowResultsOrEmpty(); };
            _engine.Groups.CollectionChanged += (_, _) => UpdateQueueEmpty();

            // Give the background page a visible parent HWND at window level so
            // visiting Browse is an instant reveal, not a cross-process first display.
            WebSearchService.Instance.Attach(WebHost);

            Closing += (_, _) =>
            {
                // The remaining jobs are written on close. On the next start, MaybeResumeQueue
                // reads them back as paused jobs, not running ones.
                QueueStore.Save(_engine.Jobs);
            };
            Loaded += (_, _) =>
            {
                SkinManager.Apply(SkinManager.Current, this);
                // Start comes before the first OnLicenceChanged, so the card reads the state the
                // service has started with. _wasLicensed is still false here, so a licence already
                // present at startup triggers ResumeLicenceBlocked once.
                LicenseService.Instance.Start();   // one online licence check
                OnLicenceChanged();
                CookieStore.CleanupOldProfiles();   // drop leftover old-account caches
                RefreshTools();
                RefreshAccount();
                NavBrowseBtn.IsChecked = true;   // open on Browse
                ShowResultsOrEmpty();
                UpdateQueueEmpty();
                // Prewarm for a logged-in user, so the first search is quick
                // and the profile is up to date.
                WarmUpAsync(afterBrowse: true);
                // The saved queue is restored as paused, so nothing downloads until the user
                // chooses Resume. That choice runs after the licence check has started.
                MaybeResumeQueue();
                // This is cleared last, so control setup during Loaded doesn't save settings.
                _loadingSettings = false;
            };
        }

        // ------------------------------ Resume ------------------------------

        private void MaybeResumeQueue()
        {
            var saved = QueueStore.Load();
            if (saved.Count == 0)
            {
                ResumeBanner.Visibility = Visibility.Collapsed;
                return;
            }
            // Jobs are restored paused, not started. ResumeAll starts them, and RemovePaused
            // together with QueueStore.Clear drops them.
            foreach (var s in saved) _engine.RestorePaused(s.ToJob());
            // The banner counts distinct series by DramaId, so several episodes of one drama count
            // as one series.
            int series = saved.Select(s => s.DramaId).Distinct().Count();
            ResumeText.Text = $"{saved.Count} episode(s) from {series} series are waiting from last time — review below.";
            ResumeBanner.Visibility = Visibility.Visible;
            NavQueueBtn.IsChecked = true;   // bring them into view
        }

        private void ResumeAll_Click(object sender, RoutedEventArgs e)
        {
            _engine.ResumeAll();
            ResumeBanner.Visibility = Visibility.Collapsed;
        }

        private void DiscardResume_Click(object sender, RoutedEventArgs e)
        {
            _engine.RemovePaused();
            // The store is cleared as well as the engine. Without this, the close handler would
            // save an empty list anyway, but a crash before then would bring the discarded jobs
            // back on the next start.
            QueueStore.Clear();
            ResumeBanner.Visibility = Visibility.Collapsed;
        }

        // ------------------------------ Views -------------------------------

        private void ShowDownload(DownloadView v, bool downloadAllBar = false)
        {
            CartEmpty.Visibility = v == DownloadView.Empty ? Visibility.Visible : Visibility.Collapsed;
            ResultsArea.Visibility = v == DownloadView.Results ? Visibility.Visible : Visibility.Collapsed;
            DownloadAllBar.Visibility = v == DownloadView.Results && downloadAllBar
                ? Visibility.Visible : Visibility.Collapsed;
            ClearCartBtn.Visibility = v == DownloadView.Results ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowResultsOrEmpty()
        {
            if (_cart.Count > 0) ShowDownload(DownloadView.Results, _resultsFromPaste);
            else ShowDownload(DownloadView.Empty);
        }

        /// <summary>
        /// Prewarm the shared search/capture window so the first in-app search
        /// pays nothing, and refresh the stored profile. Only while logged in.
        /// Reloads the page, then captures the profile and, if one came back,
        /// saves it and refreshes the account views. Best-effort.
        /// <paramref name="afterBrowse"/> first waits (capped at 30 s) for the
        /// Browse initial load so this reload can't get in its way.
        /// </summary>
        private async void WarmUpAsync(bool afterBrowse = false)
        {
            if (!CookieStore.IsLoggedIn()) return;
            try
            {
                if (afterBrowse)
                    await Task.WhenAny(BrowsePanel.InitialLoad, Task.Delay(System.TimeSpan.FromSeconds(30)));
                // Reload first, THEN capture the profile on the just-settled session.
                await WebSearchService.Instance.ReloadAsync();
                var cap = await WebSearchService.Instance.CaptureProfileAsync();
                // A null capture leaves the stored profile and the sidebar as they were.
                if (cap is not null)
                {
                    ProfileStore.Save(cap);
                    RefreshAccount();
                    // Settings is redrawn only if it is on screen, because SetView redraws it
                    // whenever that tab is opened.
                    if (SettingsPanel.Visibility == Visibility.Visible) RefreshSettings();
                }
            }
            catch { }
        }

        private void UpdateQueueEmpty()
        {
            int n = _engine.Groups.Count;
            QueueEmpty.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
            QueueCount.Text = n.ToString();
        }

        private void NavBrowse_Checked(object sender, RoutedEventArgs e) => SetView(View.Browse);
        private void NavDownload_Checked(object sender, RoutedEventArgs e) => SetView(View.Download);
        private void NavQueue_Checked(object sender, RoutedEventArgs e) => SetView(View.Queue);
        private void NavLibrary_Checked(object sender, RoutedEventArgs e) => SetView(View.Library);
        private void NavSettings_Checked(object sender, RoutedEventArgs e) => SetView(View.Settings);

        /// <summary>Clicking the account header in the sidebar opens the Account
        /// tab (to manage or switch the account).</summary>
        private void AccountHeader_Click(object sender, RoutedEventArgs e) =>
            NavSettingsBtn.IsChecked = true;

        // ---------------------------- Licensing ----------------------------

        /// <summary>The licence status changed (check finished, or a plan action
        /// ran) — refresh the chip and the Account card.</summary>
        private void OnLicenceChanged()
        {
            var s = LicenseService.Instance.Status;
            PlanChipText.Text = LicenseText.Chip(s);
            PlanChipUpgrade.Visibility = s.Checked && !s.Licensed ? Visibility.Visible : Visibility.Collapsed;
            PlanChipIcon.Symbol = s.Licensed ? Wpf.Ui.Controls.SymbolRegular.Star24
                                             : Wpf.Ui.Controls.SymbolRegular.LockClosed24;
            PlanChip.ToolTip = LicenseText.Summary(s);
            AutomationProperties.SetName(PlanChip, LicenseText.ChipName(s));
            RefreshLicenceCard();

            // The licence just came back → resume what the licence held back.
            if (s.Licensed && !_wasLicensed)
                _engine.ResumeLicenceBlocked();
            // It just went away → forget what was granted under it.
            if (!s.Licensed && _wasLicensed)
                _engine.ForgetLicensedEntitlements();
            // This must be updated after both edge checks, or the transitions above would never be
            // seen.
            _wasLicensed = s.Licensed;
        }

        /// <summary>Draw the Account card from the current licence status.</summary>
        void RefreshLicenceCard()
        {
            var s = LicenseService.Instance.Status;
            // Every status field shown on the card is part of the signature. Any change clears a
            // stale result line, while a re-check with the same status keeps it.
            string sig = $"{s.Licensed}|{s.Reason}|{s.Plan}|{s.HasKey}|{s.KeyMasked}|{s.Offline}|{s.PrevSubPlan}";
            if (sig != _licState)
            {
                // While an action is running (_licActions > 0), its busy or result text is left
                // alone. An empty signature means the first draw, where there is nothing to clear.
                if (_licActions == 0 && _licState.Length > 0) LicActionText.Text = "";
                _licState = sig;
            }

            LicPlanTitle.Text = s.Licensed ? s.PlanName : s.Checked ? "Free plan" : "Checking…";
            LicPlanLine.Text = s.Licensed ? LicenseText.Summary(s) + " · unlimited dramas on this PC."
                             : s.Checked ? LicenseText.FreeLine(s)
                             : "";
            LicKeyText.Text = s.HasKey ? s.KeyMasked : "None";
            LicPcText.Text = DeviceIdentity.DeviceLabel;

            // Buttons — shown only when each is useful. "Change plan" (not
            // "Upgrade") reads right when you're already on a plan.
            LicUpgradeBtn.Visibility = s.Licensed && s.Plan is "life" or "life3"
                ? Visibility.Collapsed : Visibility.Visible;
            LicUpgradeBtn.Content = s.Licensed ? "Change plan" : "Upgrade";
            // This is visible for an active month or year subscription, or for an expired key,
            // which can still be managed to renew.
            LicManageBtn.Visibility = (s.Licensed && s.Plan is "month" or "year")
                || (!s.Licensed && s.HasKey && s.Reason == "expired")
                ? Visibility.Visible : Visibility.Collapsed;   // manage your subscription
            LicDeactivateBtn.Visibility = s.HasKey && s.Licensed && !s.Offline
                ? Visibility.Visible : Visibility.Collapsed;   // release this PC
            // Re-activate is offered only for the binding reasons listed, not for expiry or
            // revocation.
            LicReactivateBtn.Visibility = s.HasKey && !s.Licensed
                && s.Reason is "device_moved" or "needs_reactivate" or "not_bound_here"
                ? Visibility.Visible : Visibility.Collapsed;   // use my key again

            // The old-subscription reminder. The label says what the button will do.
            LicOldSubBtn.Visibility = s.PrevSubPlan is not null
                ? Visibility.Visible : Visibility.Collapsed;
            {
                bool hide = s.PrevSubPlan is not null
                    && PurchaseService.PreviousLinkNotIncluded;
                // The button label matches what the click handler will do when there is no key or
                // the previous link isn't included.
                LicOldSubBtn.Content = hide || !s.HasKey ? "Hide reminder" : "Cancel old subscription";
            }

            // The card notice, if the status has one.
            string? notice = LicenseText.CardNotice(s,
                previousLinkNotIncluded:
                    s.PrevSubPlan is not null && PurchaseService.PreviousLinkNotIncluded);
            LicNoticeText.Text = notice ?? "";
            LicNotice.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Run a licence action behind the shared busy flag, and apply
        /// its result line over the re-check's regenerated one.</summary>
        async Task LicActionAsync(Control button, string busyText, Func<Task<string>> action)
        {
            // A counter, not a bool, because two actions can overlap (for example Manage and
            // Re-activate). The card clears the result line only when all of them have finished.
            _licActions++;
            button.IsEnabled = false;
            LicActionText.Text = busyText;
            // If the action throws, the busy text stays, and the exception still surfaces to the
            // async void caller after the finally.
            try { LicActionText.Text = await action(); }
            finally
            {
                _licActions--;
                button.IsEnabled = true;
                // This redraws after the count drops, so the signature check can't wipe the result
                // line just written.
                RefreshLicenceCard();
            }
        }

        private void PlanChip_Click(object sender, RoutedEventArgs e)
        {
            // Licensed → the chip is just "your plan"; open the Account card
            // instead of the purchase window. Otherwise it is the way to buy.
            if (LicenseService.Instance.Status.Licensed)
                NavSettingsBtn.IsChecked = true;
            else
                UpgradeWindow.ShowFor(this);
        }

        private void LicUpgrade_Click(object sender, RoutedEventArgs e) =>
            UpgradeWindow.ShowFor(this);

        private void LicEnterKey_Click(object sender, RoutedEventArgs e) =>
            UpgradeWindow.ShowFor(this, activateKey: true);

        private async void LicManage_Click(object sender, RoutedEventArgs e) =>
            await LicActionAsync(LicManageBtn, "Opening billing…", async () =>
                LicenseText.Billing(await PurchaseService.OpenBillingAsync()));

        /// <summary>Hide the old-subscription reminder when its billing link isn't
        /// available here; otherwise open billing for the previous subscription.</summary>
        private async void LicOldSub_Click(object sender, RoutedEventArgs e)
        {
            if (PurchaseService.PreviousLinkUnavailableHere) { PurchaseService.HidePreviousReminder(); return; }
            await LicActionAsync(LicOldSubBtn, "Sending the billing link…", async () =>
                LicenseText.Billing(await PurchaseService.OpenBillingForPreviousAsync(), previous: true));
        }

        private async void LicReactivate_Click(object sender, RoutedEventArgs e)
        {
            await LicActionAsync(LicReactivateBtn, "Re-activating…", async () =>
            {
                var r = await LicenseService.Instance.ReactivateAsync();
                return r.Ok ? "Re-activated — unlimited downloads on this PC."
                            : LicenseText.Reason(r.Reason);
            });
        }

        /// <summary>
        /// Release this PC's binding so the key activates somewhere else — the
        /// first-install device, a replaced PC, or a move to a different one.
        /// </summary>
        private async void LicDeactivate_Click(object sender, RoutedEventArgs e)
        {
            // Cooldown since the last move: say when instead of offering
            // a button that can only answer "cooldown".
            if (LicenseService.Instance.Status.CooldownUntil is { } until && until > DateTime.UtcNow)
            {
                LicActionText.Text = $"This key was moved recently — it can move again on {until.ToLocalTime():MMM d, h:mm tt}.";
                return;
            }

            var ask = MessageBox.Show(this,
                "Release this PC?\n\n" +
                "You can then activate the same key on another PC right away. After that " +
                "move, the key can't move again for 7 days. This PC goes back to the free plan.",
                "Deactivate this PC", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ask != MessageBoxResult.Yes) return;

            await LicActionAsync(LicDeactivateBtn, "Releasing this PC…", async () =>
            {
                var r = await LicenseService.Instance.DeactivateAsync();
                if (r.Ok)
                    return "Released — you can activate this key on another PC now." +
                           (r.CooldownUntil is { } next
                                ? $" Once it's active there, it can't move again until {next.ToLocalTime():MMM d, h:mm tt}."
                                : "");
                if (r.Reason == "cooldown" && r.CooldownUntil is { } until)
                    return $"This key was moved recently — it can move again on {until.ToLocalTime():MMM d, h:mm tt}.";
                // These reasons mean the server no longer binds the key to this PC, so the message
                // reports it as already released here.
                if (r.Reason is "not_found" or "not_bound_here" or "revoked")
                    return "This PC no longer held that key — it has been removed here.";
                return LicenseText.Reason(r.Reason);
            });
        }

        /// <summary>
        /// Gate refused a drama (<see cref="DownloadEngine.DramaBlocked"/>).
        /// Tally it; once a short burst of refusals has settled, coalesce into a
        /// single notice — rather than one per episode.
        /// </summary>
        void OnDramaBlocked(string dramaId, string name, GateResult result)
        {
            // Every refused episode is added. Distinct below reduces them to one name per drama.
            _blockedNames.Add(name);
            _blockedLast = result;

            // Notices typically come in a burst. Debounce on the UI thread,
            // then say it once via DownloadPermission.
            if (_blockedPending) return;
            _blockedPending = true;
            Dispatcher.BeginInvoke(async () =>
            {
                // 400 ms is the settling window. Refusals that arrive during the delay are still
                // included because the list is read after it.
                await Task.Delay(400);
                var names = _blockedNames.Distinct().ToList();
                var last = _blockedLast;
                _blockedNames.Clear();
                // The list is cleared and the flag reset together on the UI thread, so a refusal
                // after this point starts a new notice.
                _blockedPending = false;
                if (last is not null) DownloadPermission.Explain(this, names, last);
            });
        }

        private void SetView(View v)
        {
            BrowsePanel.Visibility = v == View.Browse ? Visibility.Visible : Visibility.Collapsed;
            DownloadPanel.Visibility = v == View.Download ? Visibility.Visible : Visibility.Collapsed;
            QueuePanel.Visibility = v == View.Queue ? Visibility.Visible : Visibility.Collapsed;
            LibraryPanel.Visibility = v == View.Library ? Visibility.Visible : Visibility.Collapsed;
            SettingsPanel.Visibility = v == View.Settings ? Visibility.Visible : Visibility.Collapsed;
            if (v == View.Browse) BrowsePanel.OnShown();
            else if (v == View.Queue) RefreshTools();
            else if (v == View.Library) RefreshLibrary();
            else if (v == View.Settings) RefreshSettings();
        }

        private void RefreshAccount()
        {
            if (CookieStore.IsLoggedIn())
            {
                var p = ProfileStore.Load();
                SidebarName.Text = string.IsNullOrEmpty(p?.Nickname) ? "TikTok account" : p!.Nickname;
                SidebarHandle.Text = string.IsNullOrEmpty(p?.UniqueId) ? "Signed in" : "@" + p!.UniqueId;
                SidebarAvatar.Fill = MakeAvatar(p?.AvatarUrl);
            }
            else
            {
                SidebarName.Text = "Not signed in";
                SidebarHandle.Text = "Tap to sign in";
                SidebarAvatar.Fill = (Brush)FindResource("LogoGrad");
            }
        }

        private void RefreshTools()
        {
            if (ToolLocator.Ready)
            {
                ToolsBanner.Visibility = Visibility.Collapsed;
                return;
            }
            ToolsBanner.Visibility = Visibility.Visible;
            var missing = new List<string>();
            if (!ToolLocator.HasYtDlp) missing.Add("yt-dlp");
            if (!ToolLocator.HasFfmpeg) missing.Add("ffmpeg");
            ToolsStatusText.Text = "Missing " + string.Join(" + ", missing) + " — needed to download.";
        }

        private async void GetTools_Click(object sender, RoutedEventArgs e)
        {
            GetToolsBtn.IsEnabled = false;
            var progress = new Progress<string>(s => ToolsStatusText.Text = s);
            try
            {
                await ToolBootstrapper.EnsureAsync(progress);
            }
            catch (Exception ex)
            {
                ToolsStatusText.Text = "Couldn't fetch tools: " + ex.Message;
            }
            finally
            {
                GetToolsBtn.IsEnabled = true;
                RefreshTools();
            }
        }

        private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter starts the search; Shift+Enter is left to the box.
            if (e.Key == System.Windows.Input.Key.Enter &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                Go_Click(sender, e);
            }
        }

        /// <summary>Search, or paste one or more dramas (short No. and/or link) into the cart.</summary>
        private async void Go_Click(object sender, RoutedEventArgs e)
        {
            string text = InputBox.Text?.Trim() ?? "";
            if (text.Length == 0) return;
            if (!CookieStore.IsLoggedIn())
            {
                CartStatus.Text = "Log in to TikTok first — see Settings ▸ Account.";
                return;
            }

            GoBtn.IsEnabled = false;
            // Progress<T> posts to the UI thread asynchronously, so a late report could land after
            // a result message is written. This flag makes those reports no-ops.
            bool resolving = true;   // only let progress reports write the status while this request is live
            try
            {
                var progress = new Progress<string>(s =>
                {
                    if (resolving) CartStatus.Text = s;
                });

                // A link resolves where it sits — on the Download tab.
                if (LinkResolver.HasLink(text))
                {
                    ShowDownload(DownloadView.Results);
                    CartStatus.Text = "Resolving link…";
                }

                // Links are opened; anything else (a No. or a title) is searched.
                var res = await _links.ExpandAsync(text, progress);
                resolving = false;

                if (res.Dramas.Count == 0)
                {
                    // Links were given but nothing opened → say so, don't "search".
                    if (res.AnyLink)
                    {
                        // The "not TikTok" wording is used only when every failure was a foreign
                        // host. Any real resolve failure gets the generic message.
                        CartStatus.Text = res.NotTikTok > 0 && res.Failed == 0
                            ? NotTikTokText(res)
                            : "Couldn't find a drama from that link — is it a short-drama link?";
                        ShowResultsOrEmpty();
                    }
                    else
                    {
                        await SearchAsync(text);
                    }
                    return;
                }

                // Exactly one drama (and no profile link) → show it right away
                // in the big detail card.
                if (res.Dramas.Count == 1 && !res.AnyProfile)
                {
                    CartStatus.Text = res.NotTikTok > 0 ? NotTikTokText(res) : "";
                    ShowResultsOrEmpty();
                    OpenDetail(res.Dramas[0]);
                    return;
                }

                // Otherwise (several dramas) → one drama-card cart, then Download all.
                await AddDramasAsync(res.Dramas);
                if (res.NotTikTok > 0)
                    CartStatus.Text += " " + NotTikTokText(res);   // this request's tally, not a stale one
            }
            catch (Exception ex)
            {
                // A malformed pasted link or an unexpected resolver/search failure
                // would otherwise escape the async-void click handler and crash the app.
                App.Log("Go", ex);
                resolving = false;
                CartStatus.Text = "Couldn't read that — check the link or title and try again.";
                ShowResultsOrEmpty();
            }
            finally
            {
                resolving = false;
                GoBtn.IsEnabled = true;
            }
        }

        /// <summary>Which links did not open as dramas, in words the person can act on.</summary>
        private static string NotTikTokText(LinkResolver.ExpandResult res) =>
            res.NotTikTok == 1
                ? "Only TikTok and PineDrama links work here — “" + res.NotTikTokHost + "” isn't one, so it wasn't opened."
                : $"Only TikTok and PineDrama links work here — {res.NotTikTok} links (e.g. “{res.NotTikTokHost}”) weren't, so they weren't opened.";

        // ------------------------------ Editing ----------------------------

        /// <summary>
        /// Open the big detail window for a drama (from a card click, or when a
        /// pasted link resolved to a single drama).
        /// </summary>
        private void OpenDetail(CartDrama d)
        {
            var w = new DramaDetailWindow(d, _resolver, _engine, ShowRelated) { Owner = this };
            w.ShowDialog();
        }

        /// <summary>
        /// From a detail page's Related row: jump to Browse and show that drama's
        /// related dramas.
        /// </summary>
        private void ShowRelated(CartDrama d)
        {
            NavBrowseBtn.IsChecked = true;
            BrowsePanel.ShowRelated(d);
        }

        /// <summary>Resolve each drama's episode list where needed and show them in the list.</summary>
        private async Task AddDramasAsync(List<CartDrama> dramas)
        {
            // This is set before loading, so an emptied cart during loading reads as "not found".
            // It is reset below if nothing loaded.
            _resultsFromPaste = true;
            _cart.Clear();
            ShowDownload(DownloadView.Results, downloadAllBar: true);
            DownloadAllBtn.IsEnabled = false;

            int added = 0, failed = 0;
            for (int i = 0; i < dramas.Count; i++)
            {
                var d = dramas[i];
                CartStatus.Text = $"Loading [{i + 1}/{dramas.Count}]…";
                if (NeedsEnrich(d))
                {
                    try
                    {
                        // The placeholder is replaced with a new CartDrama built from the resolved
                        // data, so fields the resolver doesn't fill are not carried over from the
                        // placeholder.
                        var full = await _resolver.ResolveAsync(d.DramaId);
                        d = new CartDrama
                        {
                            DramaId = full.DramaId, Name = full.Name, NumVideos = full.NumVideos,
                            NumWatched = full.NumWatched, Language = full.Language, CreateTime = full.CreateTime,
                            Description = full.Description, CoverUrl = full.CoverUrl,
                            IsLimitedFree = full.IsLimitedFree, Episodes = full.Episodes
                        };
                    }
                    catch
                    {
                        // A failed series never reaches _cart, so "Download all" can't queue an
                        // empty series from it.
                        failed++;       // couldn't resolve — skip so Download all never queues an empty series
                        continue;
                    }
                }
                _cart.Add(d);
                added++;
            }

            CartStatus.Text = added == 0
                ? "Couldn't load those links."
                : $"{added} series — review below, then Download all.";
            DownloadAllText.Text = failed > 0 ? $"{added} series ready · {failed} couldn't load" : $"{added} series ready to queue";
            DownloadAllBtn.IsEnabled = added > 0;
            // With nothing added, the view falls back to the empty panel and _resultsFromPaste no
            // longer claims a paste result.
            if (added == 0) { _resultsFromPaste = false; ShowResultsOrEmpty(); }
        }

        /// <summary>True if this drama is a bare placeholder (only a No. and episode count) and needs a full resolve.</summary>
        private static bool NeedsEnrich(CartDrama d) =>
            string.IsNullOrEmpty(d.CoverUrl) && (d.NumVideos == 0 || d.Name.StartsWith("Drama ", StringComparison.Ordinal));

        private async Task SearchAsync(string query)
        {
            _resultsFromPaste = false;
            _cart.Clear();
            ShowDownload(DownloadView.Results, downloadAllBar: false);
            CartStatus.Text = "Searching…";
            try
            {
                var found = await _search.SearchAsync(query);
                foreach (var d in found)
                    if (_cart.All(c => c.DramaId != d.DramaId)) _cart.Add(d);
                // "No dramas found." is chosen by the raw result count, while the found count
                // shows the deduplicated cart.
                CartStatus.Text = found.Count == 0 ? "No dramas found." : $"{_cart.Count} found.";
            }
            catch (SearchService.NotLoggedInException)
            {
                // The page couldn't produce a listing now — worded as a
                // connection / load issue.
                CartStatus.Text = "Couldn't reach TikTok search — check your connection, then try again.";
            }
            catch (Exception ex)
            {
                CartStatus.Text = "Search error: " + ex.Message;
            }
        }

        /// <summary>Queue every drama: resolve its episodes if needed, then queue every not-yet-queued episode.</summary>
        private async void DownloadAll_Click(object sender, RoutedEventArgs e)
        {
            if (!CookieStore.IsLoggedIn())
            {
                CartStatus.Text = "Log in to TikTok first — see Settings ▸ Account.";
                return;
            }
            if (!ToolLocator.Ready)
            {
                CartStatus.Text = "Get the downloader tools first (Queue tab).";
                return;
            }

            DownloadAllBtn.IsEnabled = false;
            // This is a snapshot, because _cart can change while each await runs.
            var cards = _cart.ToList();
            var ready = new List<CartDrama>();
            var couldNot = new List<string>();
            for (int i = 0; i < cards.Count; i++)
            {
                DownloadAllText.Text = $"Loading {i + 1}/{cards.Count}: {cards[i].Name}…";
                // LoadEpisodesAsync returns null on success. Any string is a failure reason, and
                // that series is kept out of the plan check.
                if (await LoadEpisodesAsync(cards[i]) is null) ready.Add(cards[i]);
                else couldNot.Add(cards[i].Name);
            }

            // A series that couldn't be loaded has no episode list to queue — count
            // it as a failure, so it is never reported as queued.
            string loadNote = couldNot.Count == 0 ? "" : $" · {couldNot.Count} couldn't load";
            if (ready.Count == 0)
            {
                DownloadAllBtn.IsEnabled = true;
                DownloadAllText.Text = "Nothing queued — those series couldn't be loaded.";
                CartStatus.Text = "Couldn't load " + NameList(couldNot) + ". Nothing was queued — try again in a moment.";
                return;
            }

            DownloadAllText.Text = "Checking your plan…";
            // The plan check runs only on series that loaded, so a refused notice never names a
            // series that couldn't be loaded anyway.
            var permitted = await DownloadPermission.FilterAsync(this, ready, x => x.DramaId, x => x.Name);
            if (permitted.Count == 0)
            {
                DownloadAllBtn.IsEnabled = true;
                DownloadAllText.Text = "Nothing queued — see the message." + loadNote;
                return;
            }

            int totalEps = 0, seriesQueued = 0;
            foreach (var d in permitted)
            {
                // A series counts as queued only if at least one new episode of it went into the
                // queue in this pass.
                int before = totalEps;
                foreach (var ep in d.Episodes)
                    if (!_engine.IsQueued(ep.Id, "best"))
                    {
                        EnqueueEpisode(d, ep, "best", "");
                        totalEps++;
                    }
                if (totalEps > before) seriesQueued++;
            }
            DownloadAllBtn.IsEnabled = true;
            if (totalEps == 0)
            {
                DownloadAllText.Text = "Already in your queue" + loadNote;
                CartStatus.Text = "Every episode of those series is already in your queue.";
                return;
            }
            DownloadAllText.Text = $"{seriesQueued} series queued" + loadNote;
            CartStatus.Text = $"Queued {totalEps} episode(s) from {seriesQueued} series." +
                (couldNot.Count > 0 ? " Couldn't load " + NameList(couldNot) + "." : "");
            NavQueueBtn.IsChecked = true;   // jump to the Queue tab to watch progress
        }

        /// <summary>Up to three names, then "X, Y, Z and N more" — for messages that must not be unbounded.</summary>
        private static string NameList(IReadOnlyList<string> names)
        {
            // The result is bounded: with 5 names it gives the first three quoted, then " and 2
            // more".
            if (names.Count <= 3) return string.Join(", ", names.Select(n => "“" + n + "”"));
            return string.Join(", ", names.Take(3).Select(n => "“" + n + "”")) + $" and {names.Count - 3} more";
        }

        /// <summary>Resolve a drama's episode list if it's a bare placeholder. Null = success; otherwise the reason.</summary>
        private async Task<string?> LoadEpisodesAsync(CartDrama d)
        {
            if (!d.IsResolved)
            {
                try
                {
                    var full = await _resolver.ResolveAsync(d.DramaId);
                    // The episode list is assigned on the shown card itself. Counts and the cover
                    // are filled in only where the card had none, so values already shown stay
                    // put.
                    d.Episodes = full.Episodes;
                    if (d.NumVideos == 0) d.NumVideos = full.NumVideos;
                    if (d.NumWatched == 0) d.NumWatched = full.NumWatched;
                    if (string.IsNullOrEmpty(d.CoverUrl)) d.CoverUrl = full.CoverUrl;
                }
                catch (Exception ex) { return ex.Message; }
            }
            // A resolve that returns zero episodes counts as a failure, so callers never queue
            // nothing while reporting success.
            return d.Episodes.Count > 0 ? null : "no episodes were found";
        }

        private void Card_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is CartDrama d) OpenDetail(d);
        }

        private async void QuickAdd_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not CartDrama d) return;
            if (!CookieStore.IsLoggedIn())
            {
                CartStatus.Text = "Log in to TikTok first — see Settings ▸ Account.";
                return;
            }
            if (!ToolLocator.Ready)
            {
                CartStatus.Text = "Get the downloader tools first (Queue tab).";
                return;
            }
            CartStatus.Text = $"Loading “{d.Name}”…";
            string? err = await LoadEpisodesAsync(d);
            if (err is not null)
            {
                // TrimEnd avoids a doubled full stop when the reason already ends in one.
                CartStatus.Text = $"Couldn't load “{d.Name}”: {err.TrimEnd('.')}. Nothing was queued.";
                return;
            }
            CartStatus.Text = "Checking your plan…";
            var permitted = await DownloadPermission.FilterAsync(this, new[] { d }, x => x.DramaId, x => x.Name);
            if (permitted.Count == 0) { CartStatus.Text = $"“{d.Name}” wasn't queued."; return; }
            CartStatus.Text = $"Queuing “{d.Name}”…";
            int eps = 0, queued = 0;
            foreach (var ep in d.Episodes)
            {
                // Already-queued episodes are counted separately so the message can tell "already
                // queued" from a series with no episodes.
                if (_engine.IsQueued(ep.Id, "best")) queued++;
                else { EnqueueEpisode(d, ep, "best", ""); eps++; }
            }
            CartStatus.Text = eps == 0
                ? (queued > 0 ? $"“{d.Name}” already queued." : "Nothing to queue.")
                : $"Queued {eps} episode(s) from “{d.Name}” — see the Queue tab.";
        }

        /// <summary>Add one episode to the download queue at the given quality + subtitle languages.</summary>
        private void EnqueueEpisode(CartDrama d, Episode ep, string quality, string subLangs) =>
            _engine.Enqueue(new DownloadJob
            {
                DramaId = d.DramaId,
                DramaName = d.Name,
                Number = ep.Number,
                EpisodeId = ep.Id,
                Desc = ep.Desc,
                Quality = quality,
                Codec = AppSettings.Current.PreferredCodec,
                SubLangs = subLangs,
                CoverUrl = d.CoverUrl,
                DramaNumVideos = d.NumVideos,
                DramaNumWatched = d.NumWatched,
                DramaLanguage = d.Language,
                DramaCreateTime = d.CreateTime
            });

        private void ClearCart_Click(object sender, RoutedEventArgs e)
        {
            _cart.Clear();
            _resultsFromPaste = false;   // the empty state now means "nothing searched yet"
            CartStatus.Text = "";
            ShowDownload(DownloadView.Empty);
        }

        /// <summary>Cancel downloads and empty the whole queue (Queue tab, top-right).</summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e) => _engine.ClearAll();

        // ------------------------------ Queue -------------------------------

        private void CancelGroup_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is DownloadGroup g) _engine.CancelGroup(g);
        }

        private void RetryGroup_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is DownloadGroup g) _engine.RetryGroup(g);
        }

        private void OpenGroup_Click(object sender, RoutedEventArgs e)
        {
            // Click on the series title opens this drama's folder.
            if ((sender as FrameworkElement)?.DataContext is DownloadGroup g) OpenFolder(g.OutputPath);
        }

        // ------------------------------ Library ------------------------------

        /// <summary>Re-scan the output folder and rebuild the library list and summary.</summary>
        private void RefreshLibrary()
        {
            // _scanned holds the full scan. ApplySort only re-orders it into _library, so changing
            // the sort doesn't rescan the disk.
            _scanned = LibraryService.Scan(_engine.OutputRoot);
            ApplySort();
            // The summary counts every series actually present on scan.
            long total = _scanned.Sum(s => s.TotalBytes);
            int files = _scanned.Sum(s => s.DownloadedCount);
            LibrarySummary.Text = _scanned.Count == 0 ? ""
                : $"{_scanned.Count} series · {files} files · {LibrarySeries.FormatSize(total)}";
            LibraryEmpty.Visibility = _scanned.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSelectCount();
        }

        /// <summary>Order the list by the current sort mode (re-orders the collection in place).</summary>
        private void ApplySort()
        {
            IOrderedEnumerable<LibrarySeries> sorted = _sort switch
            {
                SortMode.Newest => _scanned.OrderByDescending(s => s.CreateTime),
                SortMode.Oldest => _scanned.OrderBy(s => s.CreateTime),
                SortMode.MostViews => _scanned.OrderByDescending(s => s.NumWatched),
                SortMode.MostEpisodes => _scanned.OrderByDescending(s => s.TotalEpisodes),
                _ => _scanned.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            };
            // The observable collection is refilled, not replaced, so the ItemsSource binding set
            // in the constructor stays valid.
            _library.Clear();
            foreach (var s in sorted) _library.Add(s);
        }

        private void SortCycle_Click(object sender, RoutedEventArgs e)
        {
            // This wraps through the five SortMode values in declaration order. After AZ (4) comes
            // Newest (0).
            _sort = (SortMode)(((int)_sort + 1) % 5);
            SortBtn.Content = "Sort: " + _sort switch
            {
                SortMode.Newest => "Newest",
                SortMode.Oldest => "Oldest",
                SortMode.MostViews => "Most views",
                SortMode.MostEpisodes => "Most episodes",
                _ => "A–Z"
            };
            ApplySort();
        }

        private void OpenRoot_Click(object sender, RoutedEventArgs e)
        {
            // Create the folder if it doesn't exist yet so Explorer always comes up.
            try { Directory.CreateDirectory(_engine.OutputRoot); } catch { }
            OpenFolder(_engine.OutputRoot);
        }

        private void LibraryOpen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is LibrarySeries s) OpenFolder(s.FolderPath);
        }

        private void Play_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not LibrarySeries s) return;
            if (s.PlayPath is null) { MessageBox.Show("No playable file found.", "Play"); return; }
            LibraryService.Play(s);
        }

        private void Merge_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not LibrarySeries s) return;
            if (!ToolLocator.HasFfmpeg) { LibrarySummary.Text = "ffmpeg not found - add it in the Queue tab."; return; }
            QueueLibraryTask(s, JobKind.Merge,
                (log, pct, ct) => LibraryService.MergeAsync(s, log, ct, progress: pct));
            LibrarySummary.Text = $"Merging {s.Name} - follow it in the Queue tab (cancel it there).";
        }

        /// <summary>Any click on a (non-selecting) series card opens its popup, where
        /// every action lives. In select mode the card click toggles membership.</summary>
        private void LibraryCard_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not LibrarySeries s) return;
            if (_selectMode) { s.IsSelected = !s.IsSelected; UpdateSelectCount(); return; }
            OpenSeriesPopup(s);
        }

        private void OpenSeries_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is LibrarySeries s) OpenSeriesPopup(s);
        }

        private void OpenSeriesPopup(LibrarySeries s)
        {
            var w = new LibrarySeriesWindow(s, _engine, _resolver) { Owner = this };
            w.ShowDialog();
            // Deleting/converting from the popup changes the list's state — refresh.
            RefreshLibrary();
        }

        /// <summary>Update/repair a series in place.</summary>
        private async void Repair_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not LibrarySeries s) return;
            await RepairSeriesAsync(s);
        }

        private async Task RepairSeriesAsync(LibrarySeries s)
        {
            if (!CookieStore.IsLoggedIn()) { LibrarySummary.Text = "Log in to TikTok first — see Settings ▸ Account."; return; }
            if (!ToolLocator.Ready) { LibrarySummary.Text = "Get the downloader tools first (Queue tab)."; return; }

            var progress = new Progress<string>(m => LibrarySummary.Text = m);
            try
            {
                var r = await LibraryRepair.RunAsync(s, _resolver, _engine, progress);
                LibrarySummary.Text = r.Message;
            }
            catch (Exception ex)
            {
                LibrarySummary.Text = "Update failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Move a series folder to the Recycle Bin after an explicit confirmation.
        /// Refreshes the list.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not LibrarySeries s) return;
            var ask = MessageBox.Show(
                $"Move “{s.Name}” to the Recycle Bin?",
                "Delete series", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ask != MessageBoxResult.Yes) return;
            if (LibraryService.Delete(s)) RefreshLibrary();
            else MessageBox.Show("Couldn't delete the folder (a file may be open or playing).", "Delete");
        }

        /// <summary>Convert a series to H.264 — makes H.264 copies in an H264 subfolder
        /// next to the originals (kept, so this roughly doubles the series' size).</summary>
        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not LibrarySeries s) return;
            if (!ToolLocator.HasFfmpeg) { LibrarySummary.Text = "ffmpeg not found - add it in the Queue tab."; return; }
            var ask = MessageBox.Show(
                $"Convert {s.Name} to H.264? Makes H.264 copies in an H264 subfolder; your " +
                "originals are kept, so this roughly doubles the space this series uses.",
                "Convert to H.264", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ask != MessageBoxResult.Yes) return;
            QueueLibraryTask(s, JobKind.Convert,
                (log, pct, ct) => LibraryService.ConvertToH264Async(s, "quality", "auto", log, ct, pct));
            LibrarySummary.Text = $"Converting {s.Name} - follow it in the Queue tab (cancel it there).";
        }

        // ------------------------------- Select ------------------------------

        /// <summary>Queue a Merge/Convert as a library job (Queue tab groups, %, View log,
        /// Cancel, Retry), run by the download engine alongside downloads.</summary>
        private void QueueLibraryTask(LibrarySeries s, JobKind kind, Func<IProgress<string>, IProgress<double>, CancellationToken, Task<string>> work)
        {
            _engine.EnqueueLibraryTask(new DownloadJob
            {
                DramaId = s.DramaId.Length > 0 ? s.DramaId : s.FolderPath,
                DramaName = s.Name,
                Number = 0,
                EpisodeId = kind.ToString(),   // one row key per task kind
                Kind = kind,
                CoverUrl = s.CoverPath
            }, work);
        }

        /// <summary>Show/hide the per-card checkboxes and the bulk action bar.</summary>
        private void ToggleSelect_Click(object sender, RoutedEventArgs e)
        {
            if (_selectMode) ExitSelectMode();
            else EnterSelectMode();
        }

        private void EnterSelectMode()
        {
            _selectMode = true;
            LibraryList.Tag = true;                       // template switches to checkbox + unbounded width
            SelectBar.Visibility = Visibility.Visible;
            SelectToggleBtn.Content = "Done";
            UpdateSelectCount();
        }

        private void ExitSelectMode()
        {
            _selectMode = false;
            LibraryList.Tag = false;
            SelectBar.Visibility = Visibility.Collapsed;
            SelectToggleBtn.Content = "Select";
            // Clearing IsSelected also unchecks the bound checkboxes. The count isn't updated here
            // because the bar is hidden.
            foreach (var s in _library) s.IsSelected = false;  // also unchecks (bound)
        }

        /// <summary>Right-click a series card → "Select" (enters select mode if needed and selects it).</summary>
        private void CtxSelect_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not LibrarySeries s) return;
            if (!_selectMode) EnterSelectMode();
            s.IsSelected = true;
            UpdateSelectCount();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var s in _library) s.IsSelected = true; UpdateSelectCount(); }
        private void SelectClear_Click(object sender, RoutedEventArgs e) { foreach (var s in _library) s.IsSelected = false; UpdateSelectCount(); }

        private void UpdateSelectCount()
        {
            int n = _library.Count(s => s.IsSelected);
            SelectCount.Text = n == 1 ? "1 selected" : $"{n} selected";
        }

        private void BulkDelete_Click(object sender, RoutedEventArgs e)
        {
            var sel = _library.Where(s => s.IsSelected).ToList();
            if (sel.Count == 0) { LibrarySummary.Text = "Nothing selected."; return; }
            if (MessageBox.Show($"Move {sel.Count} series to the Recycle Bin?", "Delete series",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            int ok = 0;
            foreach (var s in sel) if (LibraryService.Delete(s)) ok++;
            // Rescanning rebuilds the LibrarySeries objects, which drops both the deleted series
            // and the old selection flags.
            RefreshLibrary();   // re-scan so deleted ones drop out and the selection resets
            LibrarySummary.Text = ok == sel.Count ? $"Deleted {ok} series." : $"Deleted {ok} of {sel.Count} series.";
        }

        private void BulkMerge_Click(object sender, RoutedEventArgs e)
        {
            var sel = _library.Where(x => x.IsSelected).ToList();
            if (sel.Count == 0) { LibrarySummary.Text = "Nothing selected."; return; }
            if (!ToolLocator.HasFfmpeg) { LibrarySummary.Text = "ffmpeg not found - add it in the Queue tab."; return; }
            foreach (var s in sel)
                QueueLibraryTask(s, JobKind.Merge,
                    (log, pct, ct) => LibraryService.MergeAsync(s, log, ct, progress: pct));
            // Select mode is left after queueing, and the merges continue in the engine.
            ExitSelectMode();
            LibrarySummary.Text = $"Queued {sel.Count} merge(s) - follow them in the Queue tab.";
        }

        private async void BulkRepair_Click(object sender, RoutedEventArgs e)
        {
            var sel = _library.Where(x => x.IsSelected).ToList();
            if (sel.Count == 0) { LibrarySummary.Text = "Nothing selected."; return; }
            if (!CookieStore.IsLoggedIn()) { LibrarySummary.Text = "Log in to TikTok first — see Settings ▸ Account."; return; }
            if (!ToolLocator.Ready) { LibrarySummary.Text = "Get the downloader tools first (Queue tab)."; return; }
            // Sequential: one series at a time.
            int requeued = 0;
            // Repairs are awaited one after another, so each one's resolver calls and re-queueing
            // finish before the next starts. An exception stops the loop and is shown, as a single
            // repair shows it.
            for (int i = 0; i < sel.Count; i++)
            {
                // n is copied per iteration so each progress callback shows its own index, not the
                // loop variable's final value.
                int n = i + 1;
                var p = new Progress<string>(m => LibrarySummary.Text = $"[{n}/{sel.Count}] {m}");
                try { requeued += (await LibraryRepair.RunAsync(sel[i], _resolver, _engine, p)).Requeued; }
                catch (Exception ex) { LibrarySummary.Text = $"[{n}/{sel.Count}] Update failed: {ex.Message}"; return; }
            }
            LibrarySummary.Text = requeued > 0
                ? $"Re-queued {requeued} episode(s) across {sel.Count} series — see the Queue tab."
                : $"Checked {sel.Count} series — nothing missing.";
        }

        // ------------------------------ Settings -----------------------------

        private void RefreshSettings()
        {
            bool li = CookieStore.IsLoggedIn();
            AccountLoggedIn.Visibility = li ? Visibility.Visible : Visibility.Collapsed;
            AccountLoggedOut.Visibility = li ? Visibility.Collapsed : Visibility.Visible;
            if (li)
            {
                var p = ProfileStore.Load();
                ProfileName.Text = string.IsNullOrEmpty(p?.Nickname) ? "TikTok account" : p!.Nickname;
                ProfileHandle.Text = string.IsNullOrEmpty(p?.UniqueId) ? "Signed in" : "@" + p!.UniqueId;
                AvatarEllipse.Fill = MakeAvatar(p?.AvatarUrl);
            }

            // Setting IsChecked raises Skin_Changed. The flag stops that from re-applying and
            // saving the skin.
            _settingSkin = true;
            SkinDark.IsChecked = SkinManager.Current == Skin.Dark;
            SkinLight.IsChecked = SkinManager.Current == Skin.Light;
            _settingSkin = false;

            // The flag makes the slider and combo handlers ignore these programmatic changes. The
            // coupling below still updates the engine but doesn't save.
            _loadingSettings = true;
            // Series sets the ceiling, Episodes the floor — and together never
            // more than 16 downloads in flight.
            SeriesSlider.Value = _engine.MaxSeries;
            EpisodesSlider.Value = _engine.MaxConcurrent;
            // The series value is treated as the driver here, so a saved episode value above 16 /
            // series is lowered to fit.
            ApplyParallelCoupling(seriesDrove: true);
            SelectByTag(DefaultQualityBox, AppSettings.Current.PreferredQuality);
            SelectByTag(DefaultCodecBox, AppSettings.Current.PreferredCodec);
            _loadingSettings = false;
            EpisodesValue.Text = _engine.MaxConcurrent.ToString();
            SeriesValue.Text = _engine.MaxSeries.ToString();

            DownloadFolderText.Text = _engine.OutputRoot;
            CacheText.Text = "Preview clips & logs — " + LibrarySeries.FormatSize(Maintenance.CacheBytes());

            // Async because the library can be thousands of files deep — off the UI thread.
            RefreshLibraryStorageAsync();

            AboutVersionText.Text = "TikTok ShortDrama Downloader " + LicenseService.AppVersion;
            NoticesBtn.Visibility = File.Exists(ThirdPartyNoticesPath)
                ? Visibility.Visible : Visibility.Collapsed;
            RefreshAccount();
        }

        private static string ThirdPartyNoticesPath =>
            Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");

        private void Notices_Click(object sender, RoutedEventArgs e)
        {
            string path = ThirdPartyNoticesPath;
            if (!File.Exists(path)) { NoticesBtn.Visibility = Visibility.Collapsed; return; }
            // Hand the document to the OS text editor. A failed launch must never
            // raise out of the handler.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch
            {
                // Shell verb couldn't run — fall back to notepad on the same file.
                try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true }); }
                catch { /* nothing can show it — the button simply does nothing */ }
            }
        }

        private static void SelectByTag(ComboBox box, string? tag)
        {
            foreach (var o in box.Items)
                if (o is ComboBoxItem c && c.Tag as string == tag) { box.SelectedItem = c; return; }
            if (box.Items.Count > 0) box.SelectedIndex = 0;
        }

        // Saving the quality / codec preferences.
        private void DefaultQuality_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingSettings) return;
            if (DefaultQualityBox.SelectedItem is ComboBoxItem c && c.Tag is string t)
            {
                AppSettings.Current.PreferredQuality = t;
                AppSettings.Save();
            }
        }

        private void DefaultCodec_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingSettings) return;
            if (DefaultCodecBox.SelectedItem is ComboBoxItem c && c.Tag is string t)
            {
                AppSettings.Current.PreferredCodec = t;
                AppSettings.Save();
            }
        }

        /// <summary>Total size of the downloads — scanned off the UI thread.</summary>
        private async void RefreshLibraryStorageAsync()
        {
            LibraryStorageText.Text = "Calculating…";
            try
            {
                // OutputRoot is read before Task.Run, so the background scan uses the folder that
                // was current when Settings opened.
                string root = _engine.OutputRoot;   // captured on the UI thread
                var libs = await Task.Run(() => LibraryService.Scan(root));
                long total = libs.Sum(s => s.TotalBytes);
                int files = libs.Sum(s => s.DownloadedCount);
                LibraryStorageText.Text = libs.Count == 0
                    ? "No downloads yet."
                    : $"{libs.Count} series · {files} files · {LibrarySeries.FormatSize(total)}";
            }
            catch { LibraryStorageText.Text = "—"; }
        }

        // Dark/light toggle (Appearance).

        private void Skin_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingSkin) return;   // Radio setup, not a user choice
            var choice = SkinLight.IsChecked == true ? Skin.Light : Skin.Dark;
            SkinManager.Apply(choice, this);
            // Queue rows use code-built brushes — recolour them.
            foreach (var g in _engine.Groups) g.RefreshColors();
            AppSettings.Current.Skin = choice == Skin.Light ? "Light" : "Dark";
            AppSettings.Save();
        }

        private Brush MakeAvatar(string? url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(url);
                    // OnLoad decodes the whole image at load, and DecodePixelWidth keeps that
                    // decoded bitmap small.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 160;   // small: shown in the sidebar and Settings
                    bmp.EndInit();
                    return new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
                }
                catch { }
            }
            return (Brush)FindResource("LogoGrad");
        }

        private void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            new LoginWindow { Owner = this }.ShowDialog();
            RefreshSettings();
            RefreshAccount();
            WarmUpAsync();   // refresh the profile for the new session
        }

        private async void Switch_Click(object sender, RoutedEventArgs e)
        {
            bool cleared = await Maintenance.LogoutAsync();
            RefreshSettings();
            RefreshAccount();
            // The login window is shown only after a full clear, so a new account can't sign in
            // over the leftover session.
            if (!cleared)
            {
                MessageBox.Show(
                    "Couldn't fully clear the previous session. Restart the app, then switch account.",
                    "Switch account", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            new LoginWindow { Owner = this }.ShowDialog();
            RefreshSettings();
            RefreshAccount();
            WarmUpAsync();
        }

        private async void Logout_Click(object sender, RoutedEventArgs e)
        {
            bool cleared = await Maintenance.LogoutAsync();
            RefreshSettings();
            RefreshAccount();
            if (!cleared)
                MessageBox.Show(
                    "Signed out, but the browser profile is still in use, so the old session may linger. Restart the app to finish clearing it.",
                    "Log out", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void EpisodesSlider_Changed(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loadingSettings || _couplingSliders) return;
            ApplyParallelCoupling(false);
        }

        private void SeriesSlider_Changed(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loadingSettings || _couplingSliders) return;
            ApplyParallelCoupling(true);
        }

        /// <summary>
        /// Keep series x episodes at most 16 in flight, by capping the slider
        /// that was not moved (the last mover keeps its value).
        /// </summary>
        private void ApplyParallelCoupling(bool seriesDrove)
        {
            // Setting Maximum or Value below raises the slider change events again. This flag and
            // the guard in both handlers stop that from recursing back into the coupling.
            if (_couplingSliders) return;
            _couplingSliders = true;
            try
            {
                if (seriesDrove)
                {
                    // Integer division sets the cap. With 3 series, 16 / 3 = 5, so the Episodes
                    // slider tops out at 5 and 3 x 5 = 15 stays within 16. With 1 series, 16 / 1 =
                    // 16 is clamped to 8. Max(1, …) guards against a zero reading before the
                    // slider settles.
                    int cap = Math.Clamp(16 / Math.Max(1, (int)SeriesSlider.Value), 1, 8);
                    EpisodesSlider.Maximum = cap;
                    if (EpisodesSlider.Value > cap) EpisodesSlider.Value = cap;
                }
                else
                {
                    // This mirrors the series case. With 6 episodes, 16 / 6 = 2, so the Series
                    // slider is limited to 2 (2 x 6 = 12). The moved slider keeps its value, and
                    // only the other one is lowered.
                    int cap = Math.Clamp(16 / Math.Max(1, (int)EpisodesSlider.Value), 1, 8);
                    SeriesSlider.Maximum = cap;
                    if (SeriesSlider.Value > cap) SeriesSlider.Value = cap;
                }

                // Slider values are doubles and can sit between ticks. Rounding and a floor of 1
                // keep the engine from receiving 0 or a fractional limit.
                int series = Math.Max(1, (int)Math.Round(SeriesSlider.Value));
                int eps = Math.Max(1, (int)Math.Round(EpisodesSlider.Value));
                _engine.MaxSeries = series;
                _engine.MaxConcurrent = eps;
                SeriesValue.Text = series.ToString();
                EpisodesValue.Text = eps.ToString();
                EpisodesHint.Text = $"Episodes at once inside EACH series — {series} x {eps} = {series * eps} downloads at once " +
                                    $"(max {16}).";
                // RefreshSettings runs this with _loadingSettings set, so opening Settings pushes
                // the values into the engine and hint text without rewriting the saved settings.
                if (!_loadingSettings)
                {
                    AppSettings.Current.MaxSeries = series;
                    AppSettings.Current.MaxConcurrent = eps;
                    AppSettings.Save();
                }
            }
            finally { _couplingSliders = false; }
        }

        private void SetFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog
            {
                Title = "Choose the download folder",
                InitialDirectory = Directory.Exists(_engine.OutputRoot) ? _engine.OutputRoot : ""
            };
            if (dlg.ShowDialog() == true)
            {
                _engine.OutputRoot = dlg.FolderName;
                AppSettings.Current.DownloadRoot = dlg.FolderName;
                AppSettings.Save();
                RefreshSettings();
            }
        }

        private void ClearCache_Click(object sender, RoutedEventArgs e)
        {
            Maintenance.ClearCache();
            RefreshSettings();
        }

        private async void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    "Reset TikTok ShortDrama Downloader to default?\n\nThis signs you out and clears cache and settings. Your downloaded videos are kept.",
                    "Reset to default", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            await Maintenance.ResetToDefaultAsync();
            // The engine isn't reloaded from the reset settings. Its fields are set here directly,
            // and 2 x 4 = 8 stays within the 16 limit.
            _engine.OutputRoot = DownloadEngine.DefaultOutputRoot;
            _engine.MaxConcurrent = 4;
            _engine.MaxSeries = 2;
            RefreshSettings();
            RefreshTools();   // deleted custom tools → show the Get tools banner again
        }

        private static void OpenFolder(string? path)
        {
            // A missing or null path opens nothing. The path is quoted so folders with spaces
            // reach Explorer as one argument.
            if (path is not null && Directory.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
    }
}
