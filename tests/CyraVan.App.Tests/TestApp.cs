using Avalonia;
using Avalonia.Headless;
using CyraVan.App.Infrastructure;
using CyraVan.App.Theme;

[assembly: AvaloniaTestApplication(typeof(CyraVan.App.Tests.TestApp))]
// One app, one settings object, one exchange account state: the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CyraVan.App.Tests;

/// The real App on the headless platform, drawing with Skia so windows can be rendered. Settings and
/// logs go to a folder of this run, never the user's.
public static class TestApp
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "cyravan-tests-" + Environment.ProcessId);

    /// The app's one settings object, back to its defaults (it is shared by every window).
    public static AppSettings FreshSettings()
    {
        var settings = ((App)Application.Current!).Settings;
        settings.CopyFrom(new AppSettings());
        settings.ConfirmExit = false;
        return settings;
    }

    /// The app's settings as they stand.
    public static AppSettings Settings() => ((App)Application.Current!).Settings;

    /// The checkout's root (where CyraVan.sln is).
    public static string RepoRoot { get; } = FindRoot();

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "CyraVan.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// Lets the UI thread run until the condition holds (at most 20 s).
    public static async Task Until(Func<bool> condition)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!condition() && sw.Elapsed < TimeSpan.FromSeconds(20)) await Task.Delay(50);
    }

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
