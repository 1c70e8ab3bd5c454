using CommunityToolkit.WinUI.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace DaltaNex.App.Controls;

// The toolkit's segmented control shown as selectable pills; assistive
// technology sees it as a list of items.
public sealed class PillGroup : Segmented
{
    /// <summary>
    /// Replaces the default peer so the control is reported with the List control type and the
    /// PillGroup class name.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new PillGroupAutomationPeer(this);

    private sealed class PillGroupAutomationPeer : ListViewBaseAutomationPeer
    {
        public PillGroupAutomationPeer(PillGroup owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.List;
        protected override string GetClassNameCore() => nameof(PillGroup);
        /// <summary>
        /// Each item gets a data item peer, so pills are exposed as list items.
        /// </summary>
        protected override ItemAutomationPeer OnCreateItemAutomationPeer(object item) => new ListViewItemDataAutomationPeer(item, this);
    }
}
