/*
 * Base for bindable objects. SetProperty stores a new value and raises PropertyChanged with the
 * caller's property name. When the type's default comparer finds the old and new values equal, it
 * returns false and raises nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ConciliacionCfdiSAT.ViewModels.Base;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
