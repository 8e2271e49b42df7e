/*
 * Opens the settings window on one tab over fresh settings, then drives it as a user would. Tests
 * click toggles and combos found by their labels, answer prompt dialogs and press keys, then check
 * the live settings, the file read by AppSettings.Load, the clipboard and the application
 * resources. Edits reach the live settings at once. Save writes them to disk, and Cancel restores
 * what was there when the window opened, which is why most tests end by cancelling. The helpers
 * walk the window's Body children or visual tree and expect each labelled row to be a Grid with
 * its label first and its control second.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyraVan.App.Infrastructure;
using CyraVan.App.Ladder;
using CyraVan.App.Settings;
using CyraVan.App.Sound;
using CyraVan.BetFair.Api;
using Xunit;

namespace CyraVan.App.Tests;

/// The settings window as a user drives it: its tabs, dialogs and keys, in Portuguese (the default).
public class SettingsTests
{
    static SettingsWindow Open(string tab)
    {
        TestApp.FreshSettings();
        // Settings are reset and applied before opening, so theme and tooltip values start from
        // defaults and the cancel checks have a known baseline.
        App.ApplySettings();
        // A window left open by an earlier test is closed first, so Current is the one ShowSingle
        // opens.
        SettingsWindow.Current?.Close();
        var owner = new Window();
        owner.Show();
        SettingsWindow.ShowSingle(owner, tab);
        return SettingsWindow.Current!;
    }

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// A toggle is a Button whose content is a StackPanel holding its label, and First takes the
    /// earliest match.
    /// </summary>
    static Button Toggle(SettingsWindow w, string label) => w.Body.Children.OfType<Button>()
        .First(b => b.Content is StackPanel p && p.Children.OfType<TextBlock>().Any(t => t.Text == label));

    /// The control on the right of a labelled row.
    static Control Row(SettingsWindow w, string label) => w.Body.Children.OfType<Grid>()
        .First(g => g.Children[0] is TextBlock t && t.Text == label).Children[1];

    /// <summary>
    /// Buttons are matched on the start of their caption, so any text after the given start still
    /// matches.
    /// </summary>
    static Button Action(Control root, string text) => root.GetVisualDescendants().OfType<Button>()
        .First(b => (b.Content as string)?.StartsWith(text) == true);

    /// The dialog the window opened (Prompt, Confirm or the colour picker).
    static async Task<Window> Dialog(Window owner)
    {
        // Polls up to 100 × 10 ms, about one second, for the dialog. If none opens, Last throws on
        // the empty collection.
        for (int i = 0; i < 100 && owner.OwnedWindows.Count == 0; i++) await Task.Delay(10);
        return owner.OwnedWindows.Last();
    }

    static async Task Answer(Window owner, string text)
    {
        var dialog = await Dialog(owner);
        dialog.GetVisualDescendants().OfType<TextBox>().First().Text = text;
        Click(Action(dialog, "OK"));
        // Queued jobs are run so the dialog's answer is handled before the test goes on.
        Dispatcher.UIThread.RunJobs();
    }

    // --- guardar e cancelar ---

    [AvaloniaFact]
    public void Save_writes_settings_json()
    {
        var w = Open("Ladder");
        Click(Toggle(w, "Confirmar cada aposta"));
        Click(w.SaveButton);
        // Load reads the file, so this shows Save wrote to disk and did not only change the live
        // settings.
        Assert.True(AppSettings.Load().ConfirmBets);
    }

    [AvaloniaFact]
    public void Cancel_puts_back_what_was_there_when_the_window_opened()
    {
        var w = Open("Navigator");
        ((ComboBox)Row(w, "Ordenar jogos")).SelectedIndex = 2;
        Click(Toggle(w, "Mostrar volume"));
        // Edits apply before any save: index 2 of the sort combo is name order.
        Assert.Equal("name", TestApp.Settings().NavigatorSort);
        Click(w.CancelButton);
        // Cancel restores both the sort and the volume toggle to their opening values, time and
        // true.
        Assert.Equal(("time", true), (TestApp.Settings().NavigatorSort, TestApp.Settings().ShowVolume));
        // The file still holds time, so nothing was written.
        Assert.Equal("time", AppSettings.Load().NavigatorSort);
    }

    // --- perfis ---

    [AvaloniaFact]
    public void Profile_combo_switches_the_profile_being_edited()
    {
        var w = Open("Ladder");
        var settings = TestApp.Settings();
        // The profile is added before ShowTab so the profile combo is rebuilt with it at index 1.
        settings.Profiles.Add(new Profile { Name = "Ténis" });
        w.ShowTab("Ladder");
        // Index 1 edits the added profile, which is Profiles[0], while index 0 edits the main
        // settings object. So the first toggle lands on the profile and the second on the main
        // settings.
        w.ProfileCombo.SelectedIndex = 1;
        // RunJobs lets the selection change rebuild the body before the toggle is looked up again.
        Dispatcher.UIThread.RunJobs();
        Click(Toggle(w, "Confirmar cada aposta"));
        w.ProfileCombo.SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();
        Click(Toggle(w, "Avisar ao fechar sem hedge"));
        Assert.Equal((false, true), (settings.ConfirmBets, settings.Profiles[0].ConfirmBets));
        Assert.Equal((true, false), (settings.WarnCloseNotHedged, settings.Profiles[0].WarnCloseNotHedged));
        Click(w.CancelButton);
    }

    [AvaloniaFact]
    public async Task Profile_copied_as_code_comes_back_through_import()
    {
        var w = Open("Profiles");
        var settings = TestApp.Settings();
        // A stake of 7 shows that the export carries the values being edited.
        settings.LadderStake = 7;
        // The first item in the export flyout copies the profile to the clipboard as text.
        var copy = ((MenuFlyout)Action(w.Body, "Exportar").Flyout!).Items.OfType<MenuItem>().First();
        copy.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var code = await w.Clipboard!.TryGetTextAsync();
        // Only the prefix of the code is checked here. The import below checks what it carries.
        Assert.StartsWith("velvavo-profile:", code);
        Click(Action(w.Body, "Importar perfil"));
        await Answer(w, code!);
        var imported = Assert.Single(settings.Profiles);
        // The imported profile is named Principal 2 and keeps the stake of 7.
        Assert.Equal(("Principal 2", 7m), (imported.Name, imported.LadderStake));
        Click(w.CancelButton);
    }

    // --- atalhos ---

    static Button KeyBox(SettingsWindow w, ShortcutAction action) =>
        ((StackPanel)Row(w, Shortcuts.Label(action))).Children.OfType<Button>().First();

    [AvaloniaFact]
    public void Captured_key_is_found_by_the_shortcuts()
    {
        var w = Open("Shortcuts");
        Click(KeyBox(w, ShortcutAction.Hedge));
        // Ctrl is pressed first with no modifiers set, then K with Control. The capture has to
        // keep the chord Ctrl+K, not a lone Ctrl.
        w.KeyPressQwerty(PhysicalKey.ControlLeft, RawInputModifiers.None);
        w.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        w.KeyReleaseQwerty(PhysicalKey.ControlLeft, RawInputModifiers.Control);
        // Find reads the live settings, so the captured key was stored before any save.
        Assert.Equal(ShortcutAction.Hedge, Shortcuts.Find(TestApp.Settings(), Key.K, KeyModifiers.Control));
        Click(w.CancelButton);
    }

    [AvaloniaFact]
    public void Modifier_held_alone_is_captured_for_a_hold_action()
    {
        var w = Open("Shortcuts");
        Click(KeyBox(w, ShortcutAction.MassOrders));
        // Como no X11: o KeyDown do Shift ainda não traz o Shift nos modificadores.
        w.KeyPressQwerty(PhysicalKey.ShiftLeft, RawInputModifiers.None);
        // The release carries Shift, so a Shift pressed and released with nothing in between is
        // taken as Shift held alone.
        w.KeyReleaseQwerty(PhysicalKey.ShiftLeft, RawInputModifiers.Shift);
        Assert.True(Shortcuts.IsHeld(TestApp.Settings(), ShortcutAction.MassOrders, KeyModifiers.Shift, []));
        Click(w.CancelButton);
    }

    // --- sons ---

    [AvaloniaFact]
    public void Imported_sound_is_offered_and_chosen_for_an_event()
    {
        var wav = Path.Combine(TestApp.ConfigHome, "sino.wav");
        // Writes a minimal RIFF/WAVE header. Import returns the sound's key, which is file:
        // followed by the file name.
        File.WriteAllBytes(wav, "RIFF\0\0\0\0WAVE"u8.ToArray());
        Assert.Equal("file:sino.wav", SoundBoard.Import(wav));
        var w = Open("Sounds");
        // The first child of the row's panel is the sound combo for the fully matched event.
        var combo = (ComboBox)((StackPanel)Row(w, SoundBoard.EventLabel(OrderNews.FullyMatched))).Children[0];
        // Imported sounds are listed by file name without the extension.
        combo.SelectedIndex = combo.Items.IndexOf("sino");
        Assert.Equal("file:sino.wav", SoundBoard.ChoiceFor(TestApp.Settings(), OrderNews.FullyMatched));
        Click(w.CancelButton);
    }

    // --- visual ---

    [AvaloniaFact]
    public void Light_theme_is_applied_to_the_application_resources()
    {
        var w = Open("Visual");
        ((ComboBox)Row(w, "Tema")).SelectedIndex = 1;
        // Index 1 of the theme combo is the light theme, and the background resource changes at
        // once. Cancel below brings the dark value back.
        Assert.Equal(Color.Parse("#F6F6F7"), ((ISolidColorBrush)Application.Current!.Resources["Bp.Background"]!).Color);
        Click(w.CancelButton);
        Assert.Equal(Color.Parse("#0B0B0C"), ((ISolidColorBrush)Application.Current!.Resources["Bp.Background"]!).Color);
    }

    [AvaloniaFact]
    public void Tooltips_off_turns_them_off_in_every_window()
    {
        var w = Open("Visual");
        Click(Toggle(w, "Mostrar dicas por baixo do rato"));
        // A window created after the toggle also has tooltips off, so the setting reaches new
        // windows as well as open ones.
        var later = new Window();
        later.Show();
        Assert.Equal((false, false), (ToolTip.GetServiceEnabled(w), ToolTip.GetServiceEnabled(later)));
        Click(w.CancelButton);
        // Cancel turns tooltips back on, even in the later window.
        Assert.True(ToolTip.GetServiceEnabled(later));
    }

    // --- moeda ---

    /// Needs the exchange stand-in, which serves the ECB daily file for www.ecb.europa.eu.
    [AvaloniaFact]
    public async Task Rate_from_the_ecb_converts_amounts_into_the_chosen_currency()
    {
        var w = Open("Ladder");
        var settings = TestApp.Settings();
        // The account currency is static and shared across tests, so it is set here and reset in
        // finally.
        Currency.AccountCurrency = "EUR";
        try
        {
            var currency = (ComboBox)Row(w, "Moeda");
            currency.SelectedIndex = Currency.Choices.ToList().IndexOf("USD");
            // Polls up to 300 × 50 ms, about 15 seconds, for a rate to arrive after USD is chosen.
            for (int i = 0; i < 300 && Currency.Rate(settings) is null; i++) await Task.Delay(50);
            var rate = Assert.IsType<decimal>(Currency.Rate(settings));
            // Formatting 10 with the settings must equal formatting 10 × rate without them. For
            // example, a rate of 1.08 gives 10.8 either way.
            Assert.Equal(LadderText.Cents(10m * rate, null), LadderText.Cents(10m, settings));
            // The fetched rate is already in the settings file under USD, before any Save or
            // Cancel.
            Assert.Equal(rate, AppSettings.Load().FxRates["USD"]);
            Click(w.CancelButton);
        }
        finally { Currency.AccountCurrency = null; }
    }
}
