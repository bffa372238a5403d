/*
 * Gives view models a PropertyChanged event and a Set helper that stores a value and notifies
 * bound views only when the value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talnozo;

/// <summary>
/// Base of the view models: raises PropertyChanged for bound views.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public void Changed([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Default equality decides, so assigning an equal value returns false and raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; Changed(name); return true;
    }
}
