// Stand-in for the Windows Community Toolkit's Segmented, SegmentedItem and SettingsCard controls
// (CommunityToolkit.WinUI.Controls.Segmented / .SettingsControls), which no package registry here
// serves: plain WinUI controls with only the members the app uses. Segmented is a horizontal,
// single-choice ListView; SettingsCard is a card with a header and a description on the left and
// its content on the right.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace CommunityToolkit.WinUI.Controls;

/// <summary>A row of choices, one picked at a time.</summary>
public class Segmented : ListView
{
    private const string Row = "<ItemsPanelTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">"
                             + "<StackPanel Orientation=\"Horizontal\" Spacing=\"4\" /></ItemsPanelTemplate>";

    /// <summary>An empty row.</summary>
    public Segmented()
    {
        SelectionMode = ListViewSelectionMode.Single;
        ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(Row);
        ScrollViewer.SetHorizontalScrollMode(this, ScrollMode.Disabled);
        ScrollViewer.SetVerticalScrollMode(this, ScrollMode.Disabled);
    }

    /// <inheritdoc/>
    protected override DependencyObject GetContainerForItemOverride() => new SegmentedItem();

    /// <inheritdoc/>
    protected override bool IsItemItsOwnContainerOverride(object item) => item is SegmentedItem;
}

/// <summary>One choice of a <see cref="Segmented"/>.</summary>
public class SegmentedItem : ListViewItem
{
    /// <summary>A choice sized to its content.</summary>
    public SegmentedItem()
    {
        MinWidth = 0;
        CornerRadius = new CornerRadius(4);
    }
}

/// <summary>A settings row: a header and a description, and its control at the right.</summary>
public class SettingsCard : ContentControl
{
    private const string Card =
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"ContentControl\">"
        + "<Grid Padding=\"16,12\" MinHeight=\"64\" ColumnSpacing=\"16\" CornerRadius=\"4\" BorderThickness=\"1\""
        + " Background=\"{ThemeResource CardBackgroundFillColorDefaultBrush}\" BorderBrush=\"{ThemeResource CardStrokeColorDefaultBrush}\">"
        + "<Grid.ColumnDefinitions><ColumnDefinition Width=\"*\" /><ColumnDefinition Width=\"Auto\" /></Grid.ColumnDefinitions>"
        + "<StackPanel VerticalAlignment=\"Center\" Spacing=\"2\">"
        + "<TextBlock x:Name=\"HeaderText\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TextWrapping=\"Wrap\" />"
        + "<TextBlock x:Name=\"DescriptionText\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TextWrapping=\"Wrap\" FontSize=\"12\""
        + " Foreground=\"{ThemeResource TextFillColorSecondaryBrush}\" />"
        + "</StackPanel>"
        + "<ContentPresenter Grid.Column=\"1\" VerticalAlignment=\"Center\" Content=\"{TemplateBinding Content}\" />"
        + "</Grid></ControlTemplate>";

    /// <summary>The header's property.</summary>
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(SettingsCard),
        new PropertyMetadata(null, (d, _) => ((SettingsCard)d).ShowTexts()));

    /// <summary>The description's property.</summary>
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(nameof(Description), typeof(object), typeof(SettingsCard),
        new PropertyMetadata(null, (d, _) => ((SettingsCard)d).ShowTexts()));

    /// <summary>An empty card.</summary>
    public SettingsCard()
    {
        Template = (ControlTemplate)XamlReader.Load(Card);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>What the card is about.</summary>
    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

    /// <summary>The line under the header.</summary>
    public object? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }

    /// <inheritdoc/>
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ShowTexts();
    }

    private void ShowTexts()
    {
        if (GetTemplateChild("HeaderText") is TextBlock header)
        {
            header.Text = Header?.ToString() ?? "";
            header.Visibility = header.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        if (GetTemplateChild("DescriptionText") is TextBlock description)
        {
            description.Text = Description?.ToString() ?? "";
            description.Visibility = description.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
