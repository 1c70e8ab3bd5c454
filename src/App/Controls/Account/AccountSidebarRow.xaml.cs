/*
 * Shows the account row. Show takes an AccountRowModel and sets either the avatar or the person
 * glyph, the title and marks, and either the detail text or the meter, then starts the avatar
 * picture and picks the visual states. The constructor shows the signed-out model, so the row is
 * filled before any caller runs. Selection, pointer hover and the model's detail accent all go
 * through UpdateStates, which picks the states again on each change. A click raises Opened, and
 * the avatar image comes through the caller's LoadPicture, with only the latest URL's result
 * painted.
 */
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;
using Windows.System;

using DaltaNex.Presentation.Account;

namespace DaltaNex.App.Controls.Account;

/// <summary>
/// The account row in the command bar: avatar, title and either a detail line or
/// the usage meter. The hover is painted as a fill behind the row.
/// </summary>
public sealed partial class AccountSidebarRow : UserControl
{
    private AccountRowModel _row = AccountRowModel.SignedOut;
    private bool _hover;
    private bool _selected;
    /// <summary>
    /// The URL last asked for. It is checked against each new request to skip repeats, and against
    /// each finished load to drop stale pictures.
    /// </summary>
    private string? _picture;

    public AccountSidebarRow()
    {
        InitializeComponent();
        Show(_row);
    }

    public event EventHandler? Opened;

    /// <summary>
    /// The avatar picture source: a URL in, the file it landed in out; null is no
    /// picture.
    /// </summary>
    public Func<string, Task<string?>>? LoadPicture { get; set; }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            _selected = value;
            UpdateStates();
        }
    }

    public void Show(AccountRowModel row)
    {
        _row = row;
        Avatar.Visibility = row.SignedIn ? Visibility.Visible : Visibility.Collapsed;
        PersonGlyph.Visibility = row.SignedIn ? Visibility.Collapsed : Visibility.Visible;
        Initials.Text = row.Initials;

        TitleText.Text = row.Title;
        Tick.Visibility = row.ShowsTick ? Visibility.Visible : Visibility.Collapsed;
        AttentionMark.Visibility = row.ShowsAttentionMark ? Visibility.Visible : Visibility.Collapsed;

        // Detail and meter share one line, and the meter line carries the detail text as its
        // label, so only one of the two is visible.
        DetailText.Visibility = row.ShowsMeter ? Visibility.Collapsed : Visibility.Visible;
        DetailText.Text = row.Detail;

        MeterLine.Visibility = row.ShowsMeter ? Visibility.Visible : Visibility.Collapsed;
        MeterText.Text = row.Detail;
        Meter.Segments = row.FreeLimit;
        Meter.Used = row.MeterUsed;

        AutomationProperties.SetName(RowButton, row.AccessibleName);
        AutomationProperties.SetHelpText(RowButton, "Opens your account");
        ToolTipService.SetToolTip(RowButton, row.ToolTip);

        ShowPicture(row.SignedIn ? row.AvatarUrl : null);
        UpdateStates();
    }

    private async void ShowPicture(string? url)
    {
        // For the same URL as last time, leave the shown picture, or a load still in flight,
        // alone.
        if (url == _picture)
        {
            return;
        }
        _picture = url;
        // Hide the previous picture at once, so a changed avatar never keeps showing the old one
        // while loading or after a failed load.
        Picture.Visibility = Visibility.Collapsed;
        if (url is null || LoadPicture is null)
        {
            return;
        }
        var path = await LoadPicture(url);
        // A later Show may have changed _picture during the await. For example, with URL A and
        // then B, A's load finishing last is dropped here.
        if (path is null || url != _picture)
        {
            return;
        }
        Picture.Fill = new Microsoft.UI.Xaml.Media.ImageBrush
        {
            ImageSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path)),
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill
        };
        Picture.Visibility = Visibility.Visible;
    }

    private void UpdateStates()
    {
        // Selection outranks hover: a selected row under the pointer stays RowSelected.
        VisualStateManager.GoToState(this, _selected ? "RowSelected" : _hover ? "RowHover" : "RowNormal", false);
        VisualStateManager.GoToState(this, _row.DetailIsAccent ? "DetailAccent" : "DetailMuted", false);
    }

    private void Row_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        Opened?.Invoke(this, EventArgs.Empty);
    }

    private void Row_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _hover = true;
        UpdateStates();
    }

    private void Row_PointerLeft(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _hover = false;
        UpdateStates();
    }
}
