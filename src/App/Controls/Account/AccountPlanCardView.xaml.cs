/*
 * Shows one account plan option as a card. Show copies the option's text into the card, reveals
 * one of two buy buttons depending on whether the plan is featured, and sets a matching visual
 * state; clicking a buy button raises BuyRequested with the stored option's Id.
 */
using DaltaNex.Presentation.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Core;

namespace DaltaNex.App.Controls.Account;

public sealed partial class AccountPlanCardView : UserControl
{
    /// <summary>
    /// Raised with the shown option's Id, and never before Show has stored an option.
    /// </summary>
    public event EventHandler<string>? BuyRequested;
    private AccountPlanOption? _option;
    void Buy_Click(object sender, RoutedEventArgs e) { if (_option is { } o) BuyRequested?.Invoke(this, o.Id); }
    /// <summary>
    /// On load, the Featured or Plain state is reapplied from the stored option, falling back to
    /// Plain if Show has not run yet.
    /// </summary>
    public AccountPlanCardView() { InitializeComponent(); PriceText.FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["TdDisplayFont"]; Loaded += (_, _) => VisualStateManager.GoToState(this, _option?.Featured == true ? "Featured" : "Plain", useTransitions: false); }
    public void Show(AccountPlanOption option)
    {
        _option = option;
        TitleText.Text = option.Title;
        Badge.Visibility = option.Badge is null ? Visibility.Collapsed : Visibility.Visible;
        BadgeText.Text = option.Badge ?? "";
        PriceText.Text = option.Price;
        // A space is put in front of the period, so "month" becomes " month"; an empty period
        // leaves the text empty.
        PeriodText.Text = option.Period.Length > 0 ? " " + option.Period : "";
        DetailText.Text = option.Detail;
        DetailText.Visibility = option.Detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Only the visible button gets the label, enabled flag and accessible name; the hidden one
        // keeps whatever it had before.
        var button = option.Featured ? PrimaryBuy : SecondaryBuy;
        PrimaryBuy.Visibility = option.Featured ? Visibility.Visible : Visibility.Collapsed;
        SecondaryBuy.Visibility = option.Featured ? Visibility.Collapsed : Visibility.Visible;
        button.Content = option.BuyLabel;
        button.IsEnabled = option.CanBuy;
        AutomationProperties.SetName(button, option.BuyName);
        ToolTipService.SetToolTip(button, "Opens secure checkout in your browser");
        AutomationProperties.SetName(CardFrame, option.Title + " plan");
        VisualStateManager.GoToState(this, option.Featured ? "Featured" : "Plain", useTransitions: false);
    }

    void Card_PointerEntered(object sender, PointerRoutedEventArgs e) => VisualStateManager.GoToState(this, "Hover", useTransitions: false);
    void Card_PointerLeft(object sender, PointerRoutedEventArgs e) => VisualStateManager.GoToState(this, "Rest", useTransitions: false);
}
