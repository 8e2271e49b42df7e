/*
 * Drives the login window headlessly through sign-in cases: a plain account, a wrong password,
 * empty fields, an emailed code, an authenticator code and an unreachable domain. Attempt either
 * opens a new window with username and password typed in, or reuses a window already asking for a
 * code. It then listens for SignedIn, presses the matching button and polls until SignInButton is
 * enabled again, which marks the attempt as over. Each test first resets the shared settings, so a
 * remembered username or kept device carries over only within that test.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using CyraVan.App.Login;
using CyraVan.App.Provider.Mm;
using Xunit;

namespace CyraVan.App.Tests;

/// Signing in through the login window against the exchange stand-in (stubs/exchange, started by .ci/run).
public class SignInTests
{
    /// Types the fields, presses the button and waits for the attempt to end.
    internal static async Task<(LoginWindow Login, MmSession? Session)> Attempt(string user, string pass, string? code = null, LoginWindow? login = null)
    {
        // Stays null unless SignedIn fires before the wait below ends; the handler writes to this
        // local.
        MmSession? session = null;
        // On a reused window the fields are not retyped, so callers pass empty user and pass
        // there.
        if (login is null)
        {
            login = new LoginWindow(TestApp.Settings());
            login.Show();
            login.FindControl<TextBox>("UsernameBox")!.Text = user;
            login.FindControl<TextBox>("PasswordBox")!.Text = pass;
        }
        login.SignedIn += s => session = s;
        // Without a code this is the first step; with one, the code goes into CodeBox and Confirm
        // is pressed instead.
        if (code is null) Press(login, "SignInButton");
        else
        {
            login.FindControl<TextBox>("CodeBox")!.Text = code;
            Press(login, "ConfirmButton");
        }
        // Until stops after 20 s without throwing, so a hung attempt fails at the assertions that
        // follow, not here.
        await TestApp.Until(() => login.FindControl<Button>("SignInButton")!.IsEnabled);
        return (login, session);
    }

    /// <summary>
    /// Raises the routed Click event directly, so no pointer input is needed on the headless
    /// platform.
    /// </summary>
    static void Press(Window w, string name) => w.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Null text is read as "", so the tests can compare the status against "".
    /// </summary>
    static string Status(LoginWindow w) => w.FindControl<TextBlock>("StatusText")!.Text ?? "";

    /// <summary>
    /// A visible CodePanel means the window waits for a second-factor code.
    /// </summary>
    static bool CodeAsked(LoginWindow w) => w.FindControl<StackPanel>("CodePanel")!.IsVisible;

    [AvaloniaFact]
    public async Task Plain_account_signs_in()
    {
        TestApp.FreshSettings();
        var (_, session) = await Attempt("demo", "demo123");
        Assert.NotNull(session);
        Assert.Equal("EUR", session!.Currency);
        Assert.True(session.Balance > 0);
        Assert.Equal("demo", TestApp.Settings().RememberedUsername);
    }

    [AvaloniaFact]
    public async Task Wrong_password_shows_the_refusal_and_empty_fields_send_nothing()
    {
        TestApp.FreshSettings();
        var (login, session) = await Attempt("demo", "nope");
        Assert.Null(session);
        Assert.NotEqual("", Status(login));
        (login, _) = await Attempt("", "x");
        Assert.Equal(Text.Loc.I.NeedCredentials, Status(login));
    }

    [AvaloniaFact]
    public async Task Email_code_then_the_kept_device_token_skips_it()
    {
        TestApp.FreshSettings();
        var (login, session) = await Attempt("mail", "mail123");
        Assert.True(CodeAsked(login));
        // A made-up code is refused with BadCode, and the window stays on the code step for the
        // next call.
        await Attempt("", "", "000000", login);
        Assert.Equal(Text.Loc.I.BadCode, Status(login));
        // The code that was sent is the text after "code=" on the last mail.log line for
        // login=mail.
        var code = File.ReadLines(Path.Combine(TestApp.RepoRoot, "stubs/exchange/mail.log")).Last(l => l.Contains("login=mail")).Split("code=")[1].Trim();
        (_, session) = await Attempt("", "", code, login);
        Assert.NotNull(session);
        // The next sign-in on the same settings goes straight in.
        (login, session) = await Attempt("mail", "mail123");
        Assert.False(CodeAsked(login));
        Assert.NotNull(session);
    }

    [AvaloniaFact]
    public async Task Authenticator_code_signs_in()
    {
        TestApp.FreshSettings();
        var (login, _) = await Attempt("totp", "totp123");
        Assert.True(CodeAsked(login));
        // Runs the exchange's own program with the arguments "totp totp" and takes its output as
        // the current code.
        var totp = Process.Start(new ProcessStartInfo("dotnet", $"{Path.Combine(TestApp.RepoRoot, "stubs/exchange/bin/Release/net10.0/Exchange.dll")} totp totp") { RedirectStandardOutput = true })!;
        var code = (await totp.StandardOutput.ReadToEndAsync()).Trim();
        var (_, session) = await Attempt("", "", code, login);
        Assert.NotNull(session);
    }

    [AvaloniaFact]
    public async Task Unreachable_exchange_names_the_domain()
    {
        // The reserved .invalid top-level domain never resolves, so the attempt must fail and name
        // it.
        TestApp.FreshSettings().Domain = "exchange.invalid";
        var (login, session) = await Attempt("demo", "demo123");
        Assert.Null(session);
        Assert.Contains("exchange.invalid", Status(login));
    }
}
