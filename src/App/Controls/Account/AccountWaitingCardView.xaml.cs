using Microsoft.UI.Xaml.Automation;
using DaltaNex.Presentation.Licensing;

namespace DaltaNex.App.Controls.Account;

/// <summary>A checkout being waited for: what it waits for, with its way back to the checkout and its way out.</summary>
public sealed partial class AccountWaitingCardView : UserControl
{
    private string? _said;

    public AccountWaitingCardView() => InitializeComponent();

    /// <summary>Stop waiting was pressed.</summary>
    public event EventHandler? CancelRequested;

    /// <summary>Open checkout again was pressed.</summary>
    public event EventHandler? ReopenRequested;

    /// <summary>Shows the wait; null hides the card.</summary>
    public void Show(AccountWaiting? waiting)
    {
        Visibility = waiting is null ? Visibility.Collapsed : Visibility.Visible;
        if (waiting is null)
        {
            _said = null;
            return;
        }
        TitleText.Text = waiting.Title;
        DetailText.Text = waiting.Detail;
        ReopenButton.Content = waiting.ReopenLabel;
        CancelButton.Content = waiting.CancelLabel;
        AutomationProperties.SetName(this, waiting.Title);
        // Said once when the wait starts, not on every step it reports.
        if (_said != waiting.Title) AccountAnnouncer.Say(TitleText, waiting.Title + ". " + waiting.Detail, "Waiting");
        _said = waiting.Title;
    }

    private void Reopen_Click(object sender, RoutedEventArgs e) => ReopenRequested?.Invoke(this, EventArgs.Empty);

    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke(this, EventArgs.Empty);
}
