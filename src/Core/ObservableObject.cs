using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CyneNia.Core;

/// <summary>Base for bindable objects: raises PropertyChanged only when a value really changes.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>A copy of this object's fields that none of this object's listeners hear.</summary>
    protected object CopyWithoutListeners()
    {
        var copy = (ObservableObject)MemberwiseClone();
        copy.PropertyChanged = null;
        return copy;
    }

    protected void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
