using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
namespace DaltaNex.App.Controls.Account;

/// <summary>
/// Raises an accessibility announcement (``UIA_NotificationEventId``). The platform does not
/// announce focused content behind a closing popup when the keyboard leaves it, or
/// changed content behind one, so the result of such an action must be said explicitly.
/// </summary>
internal static class AccountAnnouncer
{
	public static void Say(FrameworkElement source, string? text, string activity, bool important = false)
	{
		// Nothing is said for blank text or when the element has no dispatcher queue, as happens
		// after it has left its thread.
		if (string.IsNullOrWhiteSpace(text) || source.DispatcherQueue is not { } queue) return;
		// Two passes at low priority: a content dialog's own close, queued for the same turn, runs
		// in between and hands the keyboard back. The dialog happens to do so on the first pass;
		// that is not behaviour to rely on, so look again.
		queue.TryEnqueue(DispatcherQueuePriority.Low, () => queue.TryEnqueue(DispatcherQueuePriority.Low, () =>
		{
			// By the second pass the element may have been closed or hidden; announcing from a
			// detached or collapsed element is skipped.
			if (source.XamlRoot is null || source.Visibility != Visibility.Visible) return;
			// The activity id is prefixed so that MostRecent replaces only an earlier announcement
			// of the same kind.
			FrameworkElementAutomationPeer.CreatePeerForElement(source)?.RaiseNotificationEvent(
				AutomationNotificationKind.Other,
				important ? AutomationNotificationProcessing.ImportantMostRecent : AutomationNotificationProcessing.MostRecent,
				text, "HongguoAccount" + activity);
		}));
	}
}
