using Avalonia;
using Avalonia.Headless;
using CyraVan.App.Theme;

[assembly: AvaloniaTestApplication(typeof(CyraVan.App.Tests.TestApp))]

namespace CyraVan.App.Tests;

/// The real App on the headless platform, drawing with Skia so windows can be rendered. Settings and
/// logs go to a folder of this run, never the user's.
public static class TestApp
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "cyravan-tests-" + Environment.ProcessId);

    public static AppBuilder BuildAvaloniaApp()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .ConfigureFonts(fonts => fonts.AddFontCollection(UiFonts.Collection));
    }
}
