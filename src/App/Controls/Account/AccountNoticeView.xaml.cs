/*
 * Shows a success or problem bar with a matching icon and automation name, and announces it
 * through AccountAnnouncer when its spoken text changes, problems as important.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace DaltaNex.App.Controls.Account;

public sealed partial class AccountNoticeView : UserControl
{
	private string _said = "";

	public AccountNoticeView()
	{
		InitializeComponent();
		Loaded += (_, _) => VisualStateManager.GoToState(this, Success ? "SuccessLook" : "ProblemLook", false);
	}

	public bool Success { get; set; }

	public void Show(string text)
	{
		Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
		NoticeText.Text = text ?? "";
		Icon.Glyph = Success ? "\uE930" : "\uE783";
		// Problems get a prefix so the spoken name carries the kind; with empty text the line
		// below turns the name into "", which collapses the bar and says nothing.
		var name = Success ? text ?? "" : "Problem: " + text;
		AutomationProperties.SetName(this, name);
		VisualStateManager.GoToState(this, Success ? "SuccessLook" : "ProblemLook", false);
		// Announce it only when the text has actually changed, so
		// a redraw of the same bar doesn't speak again.
		var s = string.IsNullOrEmpty(text) ? "" : name;
		if (s.Length > 0 && s != _said) AccountAnnouncer.Say(NoticeText, s, "Notice", !Success);
		_said = s;
	}
}
