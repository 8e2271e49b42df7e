using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CyraVan.App.Infrastructure;
using CyraVan.App.Login;
using CyraVan.App.Main;
using CyraVan.App.Text;
using CyraVan.App.Theme;
using CyraVan.App.Tree;

namespace CyraVan.App;

/// <summary>O arranque: opções, língua, tema, vigia da interface, e o login (ou o modo de snapshots).</summary>
public partial class App : Application
{
    /// <summary>As opções mudaram e foram aplicadas (tema e língua já postos).</summary>
    public static event Action? SettingsApplied;

    public AppSettings Settings { get; private set; } = new();

    /// <summary>As janelas abertas a partir das opções.</summary>
    public WindowTree Tree { get; } = new();

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Settings = AppSettings.Load();
        Loc.I.Language = Settings.Language;
        ThemeManager.Apply(Settings);
        UiWatchdog.Start();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && !Snapshot.TryStart(desktop, Settings))
            desktop.MainWindow = NewLogin();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Uma janela de login; ao entrar abre a principal, e ao sair dela volta ao login.</summary>
    public LoginWindow NewLogin()
    {
        var login = new LoginWindow(Settings);
        login.SignedIn += session =>
        {
            var main = new MainWindow(session);
            main.SignedOut += () => SetMain(NewLogin());
            SetMain(main);
            login.Close();
        };
        return login;
    }

    void SetMain(Avalonia.Controls.Window w)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = w;
        w.Show();
    }

    public static void ApplyTheme()
    {
        if (Current is App app) ThemeManager.Apply(app.Settings);
    }

    public static void ApplySettings()
    {
        if (Current is not App app) return;
        ThemeManager.Apply(app.Settings);
        Loc.I.Language = app.Settings.Language;
        SettingsApplied?.Invoke();
    }

    public void Shutdown()
    {
        if (ApplicationLifetime is IControlledApplicationLifetime lifetime) lifetime.Shutdown();
    }
}
