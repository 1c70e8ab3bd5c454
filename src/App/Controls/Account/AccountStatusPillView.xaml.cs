using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace DaltaNex.App.Controls.Account;

/// <summary>The status pill: calm muted text, or the attention tone, which is a warning tint but not an error.</summary>
public sealed partial class AccountStatusPillView : UserControl
{
    private bool _attention;

    public AccountStatusPillView()
    {
        InitializeComponent();
        // A Show before load may not reach the visual state, so the stored tone is applied again
        // once loaded.
        Loaded += (_, _) => VisualStateManager.GoToState(this, _attention ? "Attention" : "Calm", false);
    }

    public void Show(string text, bool attention)
    {
        // Kept so the Loaded handler can restore the same tone.
        _attention = attention;
        PillText.Text = text;
        AutomationProperties.SetName(this, "Status: " + text);
        VisualStateManager.GoToState(this, attention ? "Attention" : "Calm", false);
    }
}
