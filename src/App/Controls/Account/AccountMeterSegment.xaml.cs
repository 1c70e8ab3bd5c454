/*
 * One meter cell drawn as two shapes, On and Off; setting IsUsed shows one and collapses the
 * other, and Radius rounds both alike.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DaltaNex.App.Controls.Account;

public sealed partial class AccountMeterSegment : UserControl
{
	public AccountMeterSegment()
	{
		InitializeComponent();
	}

	public bool IsUsed
	{
		get => On.Visibility == Visibility.Visible;
		set { On.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			Off.Visibility = value ? Visibility.Collapsed : Visibility.Visible; }
	}

	public double Radius { set { On.CornerRadius = new(value); Off.CornerRadius = new(value); } }
}
