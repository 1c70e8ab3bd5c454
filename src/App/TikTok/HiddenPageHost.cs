using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace DaltaNex.App.TikTok;

/// <summary>
/// A <see cref="Grid"/> that is never part of the application's own UI — the WebView2 a TikTok page runs
/// in lives in one.
///
/// <para>Its automation peer reports no children and is neither a control nor a content element, so the
/// page inside it stays out of the accessibility tree.</para>
/// </summary>
public sealed class HiddenPageHost : Grid
{
    protected override AutomationPeer OnCreateAutomationPeer() => new NothingInsidePeer(this);

    private sealed class NothingInsidePeer(HiddenPageHost owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override IList<AutomationPeer> GetChildrenCore()
            => new List<AutomationPeer>();

        /// <summary>
        /// Excluded from both the control and content views, so screen readers skip the host itself
        /// too.
        /// </summary>
        protected override bool IsControlElementCore() => false;

        protected override bool IsContentElementCore() => false;

        protected override string GetClassNameCore() => nameof(HiddenPageHost);
    }
}
