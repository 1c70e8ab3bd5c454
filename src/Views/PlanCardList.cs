using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace DaltaNex.Views;

/// <summary>Thin ItemsControl subclass so Download/Offline dialogs can expose a stable
/// UIA class name ("PlanCardList") for smoke tests and screen readers.</summary>
public sealed class PlanCardList : ItemsControl
{
    /// <summary>
    /// Replaces the default peer so UI Automation sees this list by its own class name.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new PlanCardListPeer(this);

    private sealed class PlanCardListPeer : FrameworkElementAutomationPeer
    {
        public PlanCardListPeer(PlanCardList owner) : base(owner) { }

        /// <summary>
        /// Reported as a Group, since the list only holds cards.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Group;

        protected override string GetClassNameCore() => "PlanCardList";
    }
}
