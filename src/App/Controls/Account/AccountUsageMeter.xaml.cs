using Microsoft.UI.Xaml.Automation;

namespace DaltaNex.App.Controls.Account;

/// <summary>Today's free dramas as a row of segments, the used ones lit.</summary>
public sealed partial class AccountUsageMeter : UserControl
{
    private int _segments;
    private int _used;

    public AccountUsageMeter()
    {
        InitializeComponent();
        AutomationProperties.SetAccessibilityView(Row, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    }

    /// <summary>How many segments: the free dramas a day.</summary>
    public int Segments { get => _segments; set { _segments = Math.Max(0, value); Draw(); } }

    /// <summary>How many are lit: those used today.</summary>
    public int Used { get => _used; set { _used = Math.Max(0, value); Draw(); } }

    /// <summary>Each segment's width.</summary>
    public double SegmentWidth { get; set; } = 14;

    /// <summary>Each segment's height.</summary>
    public double SegmentHeight { get; set; } = 4;

    /// <summary>The gap between segments.</summary>
    public double Spacing { get; set; } = 3;

    /// <summary>What a screen reader says: the meter's name and its reading.</summary>
    public void Describe(string name, string value)
    {
        AutomationProperties.SetName(this, name);
        AutomationProperties.SetItemStatus(this, value);
    }

    private void Draw()
    {
        Row.Spacing = Spacing;
        while (Row.Children.Count > _segments) Row.Children.RemoveAt(Row.Children.Count - 1);
        while (Row.Children.Count < _segments) Row.Children.Add(new AccountMeterSegment { Width = SegmentWidth, Height = SegmentHeight, Radius = SegmentHeight / 2 });
        for (var i = 0; i < Row.Children.Count; i++) ((AccountMeterSegment)Row.Children[i]).IsUsed = i < _used;
    }
}
