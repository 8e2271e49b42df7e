/*
 * Runs the Avalonia app with a classic desktop lifetime, after registering the Inter font, the
 * app's own font collection and trace logging.
 */
using System;
using Avalonia;
using CyraVan.App.Theme;

namespace CyraVan.App;

static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .ConfigureFonts(fonts => fonts.AddFontCollection(UiFonts.Collection))
        .LogToTrace();
}
