using System.Windows.Input;

namespace CyraVan.App.Main;

/// A selectable chip: its key, label, state and the command that selects it.
public sealed record ChipItem(string Key, string Label, bool IsSelected, bool IsEnabled, ICommand Select);
