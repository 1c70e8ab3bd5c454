using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;

using DaltaNex.Presentation.Licensing;

namespace DaltaNex.App.Controls.Account;

/// <summary>
/// A small title above a group, with a hairline under the group.
/// </summary>
[ContentProperty(Name = "Body")]
public sealed partial class AccountSectionView : UserControl
{
    /// <summary>
    /// Setting Body hands the element straight to the presenter, so the group shows whatever was
    /// set last, including null.
    /// </summary>
    public static readonly DependencyProperty BodyProperty =
        DependencyProperty.Register(nameof(Body), typeof(UIElement), typeof(AccountSectionView),
            new PropertyMetadata(null, (d, e) => ((AccountSectionView)d).BodyHost.Content = e.NewValue));

    public AccountSectionView() => InitializeComponent();

    public UIElement? Body
    {
        get => (UIElement?)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public void Show(AccountSectionSlot? slot)
    {
        // A null slot hides the whole section and leaves the label and rule as they were.
        Visibility = slot is null ? Visibility.Collapsed : Visibility.Visible;
        if (slot is null)
        {
            return;
        }
        LabelText.Text = slot.Label ?? "";
        AutomationProperties.SetName(LabelText, slot.Title ?? "");
        // The first section sits 18 above its label, later ones 20, so stacked sections keep a
        // steady rhythm.
        LabelText.Margin = new Thickness(0, slot.First ? 18 : 20, 0, 12);
        // Every section draws the hairline under its group, so adjacent groups show one rule
        // between them.
        Rule.Visibility = Visibility.Visible;
    }
}
