/*
 * Signs in with a test account through a new exchange client and builds the main window from the
 * returned session. It then checks that the header shows the account's currency and the latency
 * button, and that the sign-out button raises SignedOut once and hides the window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CyraVan.App.Main;
using CyraVan.App.Provider.Mm;
using Xunit;

namespace CyraVan.App.Tests;

/// The main window signed in to the exchange stand-in.
public class MainWindowTests
{
    static async Task<MainWindow> SignedIn(string user, string pass)
    {
        TestApp.FreshSettings();
        // The outcome of the sign-in is not checked, so each test depends on its account name and
        // password signing in.
        var result = await new MmClient("exchange.example", "EN", null).SignInAsync(user, pass, null, null);
        var main = new MainWindow(result.Session!);
        main.Show();
        return main;
    }

    [AvaloniaFact]
    public async Task Header_shows_the_funds_of_the_account()
    {
        var main = await SignedIn("gbp", "gbp123");
        var available = main.FindControl<TextBlock>("AvailableText")!;
        await TestApp.Until(() => available.IsVisible);
        Assert.Contains("GBP", main.FindControl<TextBlock>("BalanceText")!.Text);
        // The available figure is made of inline Runs, so its text is joined Run by Run, and any
        // other inline adds nothing.
        Assert.Contains("GBP", string.Concat(available.Inlines!.Select(i => (i as Avalonia.Controls.Documents.Run)?.Text)));
        Assert.True(main.FindControl<Button>("LatencyButton")!.IsVisible);
        main.Close();
    }

    [AvaloniaFact]
    public async Task Sign_out_closes_the_window_and_hands_back_to_the_login()
    {
        var main = await SignedIn("demo", "demo123");
        var signedOut = 0;
        main.SignedOut += () => signedOut++;
        // The button is found by its localised caption, so it matches in whatever language the
        // fresh settings select. Single fails if two buttons carry that caption.
        var button = main.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, Text.Loc.I.SignOut));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestApp.Until(() => signedOut > 0);
        // Asserting exactly 1 after waiting for more than 0 shows the event fired once by this
        // point.
        Assert.Equal(1, signedOut);
        Assert.False(main.IsVisible);
    }
}
