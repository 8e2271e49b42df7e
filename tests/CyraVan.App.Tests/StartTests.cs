/*
 * Headless checks that the app's login window shows the language choices PT, ES, EN and SR in that
 * order, and that a main window opened on reset settings is in demo mode with an England row in
 * its catalogue.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CyraVan.App.Main;
using Xunit;

namespace CyraVan.App.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void App_starts_and_shows_the_login_with_the_languages()
    {
        var app = Assert.IsType<App>(Application.Current);
        var login = app.NewLogin();
        login.Show();
        var languages = login.FindControl<StackPanel>("LanguagePanel")!;
        // Compares each radio button's Content in panel order, so a reordering fails too.
        Assert.Equal(new[] { "PT", "ES", "EN", "SR" }, languages.Children.OfType<RadioButton>().Select(r => r.Content));
        login.Close();
    }

    [AvaloniaFact]
    public void Main_window_in_demo_mode_lists_the_demo_catalogue()
    {
        TestApp.FreshSettings();
        var main = new MainWindow();
        main.Show();
        var nav = Assert.IsType<NavigatorViewModel>(main.DataContext);
        // Reset settings leave no signed-in session, so the navigator must be in demo mode.
        Assert.True(nav.IsDemo);
        Assert.Contains(nav.Rows, r => r.Title == "England");
    }
}
