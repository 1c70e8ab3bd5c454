using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DaltaNex.Presentation;

/// <summary>A view model's change notice: <see cref="PropertyChanged"/> raised by property name.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    /// <summary>Raised after a property changed, with its name.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores <paramref name="value"/> and raises the change when it differs; true when it did.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }

    /// <summary>Raises the change of each named property.</summary>
    protected void Raise(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
