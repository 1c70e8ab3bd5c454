/*
 * Describes one episode for selection lists: fixed id, number and timestamp, plus a checkbox flag
 * that starts checked and notifies only when it actually flips.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DaltaNex.Models;

public sealed class Episode : INotifyPropertyChanged
{
    public int Number { get; init; }
    public string Id { get; init; } = "";
    public long CreateTime { get; init; }
    public string Desc { get; init; } = "";

    /// <summary>
    /// Two-digit padding means 7 reads "EP 07" while 123 stays "EP 123".
    /// </summary>
    public string Label => $"EP {Number:00}";

    /// <summary>Checkbox state only; starts checked.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnChanged(); } }
    }
    private bool _isSelected = true;
    public string DramaId { get; set; } = "";
    public string DramaName { get; set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
