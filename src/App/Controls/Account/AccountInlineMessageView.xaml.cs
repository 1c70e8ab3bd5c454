/*
 * Shows an optional hint or error line, collapsing itself when there is nothing to say, and
 * announces new text through AccountAnnouncer when its flags allow it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaltaNex.Presentation.Licensing;

namespace DaltaNex.App.Controls.Account;

public sealed partial class AccountInlineMessageView : UserControl
{
	private bool _error;
	private string _shown = "";

	public AccountInlineMessageView()
	{
		InitializeComponent();
		Loaded += (_, _) => VisualStateManager.GoToState(this, _error ? "Error" : "Hint", false);
	}

	public bool Announces { get; set; }

	public bool AnnouncesProblems { get; set; }

	public void Show(AccountInlineMessage? message)
	{
		Visibility = message is null || message.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		// Compare with what was shown, so the same message is not announced again.
		var before = _shown;
		// A null message resets this, so the same text shown again after it is announced anew.
		_shown = message?.Text ?? "";
		if (message is null) return;
		_error = message.IsError;
		MessageText.Text = message.Text;
		Root.ColumnSpacing = _error ? 6 : 0;
		VisualStateManager.GoToState(this, _error ? "Error" : "Hint", false);
		// && binds tighter than ||, so with only AnnouncesProblems set, just error text is spoken;
		// a repeat of the last text is never spoken.
		if (message.Text.Length > 0 && message.Text != before && (Announces || AnnouncesProblems && _error))
			AccountAnnouncer.Say(MessageText, message.Text, "Message", _error);
	}
}
