using Microsoft.UI.Xaml.Controls;
using DaltaNex.Presentation.Discover;

namespace DaltaNex.App.Pages;

/// <summary>Latest — the newest Dramas, shown as Cards.</summary>
public sealed partial class LatestPage : Page
{
    private readonly LatestViewModel _latest = App.Current.Latest;

    public LatestPage()
    {
        InitializeComponent();
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;

        // Subscribing before the first Show means no change between construction and display is
        // missed.
        _latest.PropertyChanged += OnLatestChanged;
        Show();
    }

    /// <summary>The page comes on screen — start the Cards once.</summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) => _ = _latest.ActivateAsync();

    /// <summary>A change in the view model — only the caption, or the whole feed.</summary>
    private void OnLatestChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A Message change only updates the caption. Any other property, including a null or empty
        // name, reloads the Feed as well.
        if (e.PropertyName == nameof(LatestViewModel.Message)) Grid.Message = _latest.Message;
        else Show();
    }

    /// <summary>Show the Cards and the caption.</summary>
    private void Show()
    {
        // The Feed comes first so the caption is set against the grid it describes.
        Grid.Feed = _latest.Feed;
        Grid.Message = _latest.Message;
    }

    /// <summary>The caption's button.</summary>
    private void Grid_MessageAction(object sender, System.EventArgs e) => _ = _latest.RunMessageActionAsync();
}
