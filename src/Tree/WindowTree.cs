using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using CyraVan.App.Provider.Mm;

namespace CyraVan.App.Tree;

/// <summary>What a window opened from the settings is for.</summary>
public enum WindowRole { LoggedOut }

/// <summary>A window kept in the settings: its role and id.</summary>
public sealed class WindowSettings
{
    public WindowRole Role { get; set; }
    public string Id { get; set; } = "";
}

/// <summary>The windows the app opened from its settings, while they stay open.</summary>
public sealed class WindowTree
{
    readonly List<Window> _windows = new();

    public IEnumerable<Window> Windows => _windows;
    public bool IsOpen => _windows.Count > 0;

    /// <summary>Opens the window the settings describe at (left, top); the login for <see cref="WindowRole.LoggedOut"/>.</summary>
    public void OpenFromSettings(WindowSettings s, int left, int top, int count, string displayName, MmSession? session, App app)
    {
        if (s.Role != WindowRole.LoggedOut) return;
        for (var i = 0; i < count; i++)
        {
            var login = app.NewLogin();
            if (left != 0 || top != 0) login.Position = new PixelPoint(left, top);
            _windows.Add(login);
            login.Closed += (_, _) => _windows.Remove(login);
            login.Show();
        }
    }
}
