/*
 * Runs a looping pulse only while animations are on and this dot and all its ancestors are
 * visible, starting or stopping it as those visibilities change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DaltaNex.App.Controls.Account;

public sealed partial class AccountLiveDot : UserControl
{
	private bool _running;
	private readonly System.Collections.Generic.List<(UIElement element, long token)> _watched = [];

	public AccountLiveDot()
	{
		InitializeComponent();
		Loaded += (_, _) =>
		{
			// Walks from this control up to the root, registering a visibility callback on each
			// UIElement; the tokens are kept so Unloaded can unregister them.
			for (DependencyObject? d = this; d != null; d = VisualTreeHelper.GetParent(d))
				if (d is UIElement e) _watched.Add((e, e.RegisterPropertyChangedCallback(
					UIElement.VisibilityProperty, (_, _) => Follow())));
			Follow();
		};
		Unloaded += (_, _) =>
		{
			foreach (var (element, token) in _watched)
				element.UnregisterPropertyChangedCallback(UIElement.VisibilityProperty, token);
			_watched.Clear();
			_running = false;
			Pulse.Stop();
		};
	}

	private void Follow()
	{
		// The animation is "Forever": the platform never stops it of its own accord.
		var on = AccountPopup.AnimationsOn
			&& System.Linq.Enumerable.All(_watched, watched => watched.element.Visibility == Visibility.Visible);
		// _running keeps a callback that doesn't change the outcome from restarting the
		// storyboard.
		if (on == _running) return;
		_running = on;
		if (on) Pulse.Begin(); else Pulse.Stop();
	}
}
