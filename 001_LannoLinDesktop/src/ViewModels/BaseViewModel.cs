/*
 * Gives view models WPF change notification: SetProperty compares old and new values with the
 * type's default equality, and only on a real change stores the value and raises PropertyChanged
 * under the calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LannoLin.Desktop.ViewModels;

public abstract class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An empty or null name tells bindings that every property changed;
    /// InvoiceDesignViewModel.Apply uses this to refresh all its values at once.
    /// </summary>
    protected void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Returns false when the value is unchanged, so callers can skip dependent work.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
