/*
 * Base class for the workbench view models. Set writes a field and raises PropertyChanged only
 * when the default comparer sees a change, and Raise announces a name directly for computed or
 * privately set properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zennevio.Workbench;

/// <summary>
/// INotifyPropertyChanged with a tiny set-and-raise helper.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter that calls Set announces
    /// itself.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
