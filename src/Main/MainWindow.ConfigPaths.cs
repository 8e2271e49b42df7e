/*
 * Resolves a per-user configuration folder for each operating system and builds the theme-override
 * and constructor file paths from it, plus a lookup of display strings for action keys. Every path
 * helper calls AppConfigRoot again, so the root folder is created on demand before any path is
 * returned. The file helpers only build paths and never create the files.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using ShapePath = Avalonia.Controls.Shapes.Path;
using ShapeLine = Avalonia.Controls.Shapes.Line;
using ShapeRect = Avalonia.Controls.Shapes.Rectangle;
using CyraVan.App;

namespace CyraVan.App.Main;

public partial class MainWindow : Window
{
    #region ---------- Data models ----------
    /// <summary>
    /// Pairs a profile identifier with its display name; both start as empty strings, so neither is
    /// null on a new instance.
    /// </summary>
    public sealed class ProfileOpt { public string ProfileId { get; set; } = ""; public string DisplayName { get; set; } = ""; }
    #endregion

    #region ---------- Config paths ----------
    static string AppConfigRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows the folder sits under the roaming application-data folder.
            var d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeltaTor", "CyraVan");
            // CreateDirectory does nothing when the folder already exists, so repeated calls leave
            // it unchanged.
            Directory.CreateDirectory(d); return d;
        }
        if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var d = System.IO.Path.Combine(home, "Library", "Application Support", "MeltaTor", "CyraVan");
            Directory.CreateDirectory(d); return d;
        }
        {
            // On other systems a non-blank XDG_CONFIG_HOME is used; otherwise the vendor and app
            // folders go directly under the home directory.
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var baseDir = !string.IsNullOrWhiteSpace(xdg) ? xdg : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var d = System.IO.Path.Combine(baseDir, "MeltaTor", "CyraVan");
            Directory.CreateDirectory(d); return d;
        }
    }
    /// <summary>
    /// Also ensures the themeOverride subfolder exists before its path is returned.
    /// </summary>
    static string ThemeOverrideDir() { var d = System.IO.Path.Combine(AppConfigRoot(), "themeOverride"); Directory.CreateDirectory(d); return d; }
    static string ThemeOverrideFile() => System.IO.Path.Combine(ThemeOverrideDir(), "theme_override.xml");
    static string ConstructorConfigPath() => System.IO.Path.Combine(AppConfigRoot(), "constructor.config.json");
    static string ConstructorOverlayPath() => System.IO.Path.Combine(AppConfigRoot(), "constructor.overlay.json");
    #endregion

    #region ---------- Small helpers ----------
    /// <summary>
    /// Maps the listed action keys to fixed strings, such as "Add" to "+"; any other key, such as
    /// "Save", is returned unchanged.
    /// </summary>
    string Raw(string key) => key switch
    {
        "Add" => "+",
        "Refresh" => "",
        "Delete" => "",
        "Edit" => "",
        "Close" => "",
        "Toggle" => "",
        "Stop" => "",
        _ => key
    };
    #endregion
}
