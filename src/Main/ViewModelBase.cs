using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Controls.Documents;

namespace CyraVan.App.Main;

/// Base of the navigator's view models: raises PropertyChanged for bound views.
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// Stores the value and raises the change; false when it was already that value.
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(propertyName!);
        return true;
    }
}

/// A command that runs an action with its parameter; always enabled.
public sealed class RelayCommand(Action<object?> execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute(parameter);
}

/// The navigator's day filter.
public enum DayFilter { All, Today, Tomorrow, Futures }

/// The navigator's tabs, in the order of the tab bar.
public enum NavTab { Markets, Games, Leagues, Live, Favorites, FavoriteMarkets }

/// The runs of one line of the latency readout while it is being built.
public struct RowInline
{
    public InlineCollection runs;
}
