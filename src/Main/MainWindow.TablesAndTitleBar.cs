/*
 * Saves and applies named tables, which are snapshots of the ladder windows' layouts kept in
 * settings, and also runs the custom title bar and some small latency-row helpers. SaveTableAsync
 * pulls each open ladder window's live layout into the settings slots, deep-copies those slots
 * through JSON and stores them as a Workspace. UseTable copies a workspace back into the settings
 * slots and reapplies the layouts to the open windows in slot order. The title bar handlers drag,
 * maximise, minimise, close and sign out. Brushes for the latency rows come from theme resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CyraVan.App.Infrastructure;
using CyraVan.App.Ladder;
using CyraVan.App.Provider.Mm;
using CyraVan.App.Text;

namespace CyraVan.App.Main;

public partial class MainWindow : Window
{
    // ---------- TABELAS ----------
    // Estado completo (todas as janelas, com o layout de cada uma).

    private async Task SaveTableAsync()
    {
        // Lê o layout ao vivo de cada janela e guarda essa forma como LadderSlot.
        var windows = LadderWindow.All.OrderBy(l => l.Slot).ToList();
        // SaveLayout runs first so that the settings slots hold the shape each window has right
        // now before they are copied.
        foreach (var l in windows) l.SaveLayout();
        // With no open windows every stored slot is taken; otherwise only the open windows' slots
        // are taken, and a slot index past the end of the list gives null.
        var slots = windows.Count > 0
            ? windows.Select(l => l.Slot >= _settings.LadderSlots.Count ? null : _settings.LadderSlots[l.Slot]).ToList()
            : _settings.LadderSlots.ToList();
        // The JSON round trip makes a deep copy, so clearing stakes below and later edits to the
        // live slots never reach the saved table.
        var snap = System.Text.Json.JsonSerializer.Deserialize<List<LadderSlot?>>(System.Text.Json.JsonSerializer.Serialize(slots)) ?? [];
        foreach (var col in snap.Where(s => s?.Columns != null).SelectMany(s => s!.Columns!))
        {
            // Stake is cleared on every column of the copy, so a saved table carries no stake
            // values.
            col.Stake = null;
        }

        string title = Loc.I.Pick("Guardar mesa", "Guardar mesa", "Save table", "Sačuvaj sto");
        // An empty list also passes All, so the user is told to open a ladder instead of saving
        // nothing.
        if (snap.All(s => s == null))
        {
            await Settings.Dialogs.Confirm(this, title, Loc.I.Pick(
                "Abre (e arruma) pelo menos uma ladder primeiro.",
                "Abre (y ordena) al menos una ladder primero.",
                "Open (and arrange) at least one ladder first.",
                "Prvo otvori (i rasporedi) bar jednu lestvicu."), "OK");
            return;
        }
        // With two tables already saved and English chosen, the suggested name is "Table 3".
        string suggested = $"{Loc.I.Pick("Mesa", "Mesa", "Table", "Sto")} {_settings.Workspaces.Count + 1}";
        string? name = (await Settings.Dialogs.Prompt(this, title,
            Loc.I.Pick("Nome da mesa:", "Nombre de la mesa:", "Table name:", "Ime stola:"), suggested))?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // Longer names are cut to their first 40 characters rather than rejected.
        if (name.Length > 40) name = name[..40];

        // Names match ignoring case in the current culture, so "table 1" would replace "Table 1"
        // once the user confirms.
        var existing = _settings.Workspaces.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null && !await Settings.Dialogs.Confirm(this, title, Loc.I.Pick(
            "Substituir a mesa \"" + existing.Name + "\"?",
            "¿Sustituir la mesa \"" + existing.Name + "\"?",
            "Replace the table \"" + existing.Name + "\"?",
            "Zameniti sto \"" + existing.Name + "\"?"),
            Loc.I.Pick("Substituir", "Sustituir", "Replace", "Zameni"), Loc.I["Cancel"])) return;

        // The old entry is removed and the new one is appended, so a replaced table moves to the
        // end of the list.
        if (existing != null) _settings.Workspaces.Remove(existing);

        _settings.Workspaces.Add(new Workspace { Name = name, SavedAt = DateTimeOffset.Now, Slots = snap });
        _settings.Save();
        Log.Info("TABLE", $"guardada '{name}': {snap.Count} janela(s)");
    }

    // Aplica um estado: nada é fechado, nada se destrói.
    // As janelas abertas mudam de mercado/cor/layout ao vivo; os slots sem janela acolhem a mesa para quando abrires.
    private void UseTable(Workspace table)
    {
        // A deep copy, so the settings slots never share objects with the stored workspace.
        var slots = System.Text.Json.JsonSerializer.Deserialize<List<LadderSlot?>>(System.Text.Json.JsonSerializer.Serialize(table.Slots)) ?? [];
        var windows = LadderWindow.All.OrderBy(l => l.Slot).ToList();
        // Slots de destino, por ordem: primeiro os slots actuais das janelas abertas, depois os slots livres
        // (em ordem) para acomodar a mesa quando guardou mais janelas do que as que estão abertas agora.
        var order = windows.Select(l => l.Slot).ToList();
        // Example: with windows in slots 2 and 5 and a table of four slots, the destinations are
        // 2, 5, 0, 1.
        var free = Enumerable.Range(0, 64).Where(s => !order.Contains(s)).ToList();
        for (int i = 0; i < slots.Count; i++)
        {
            int dest = i < order.Count ? order[i] : free[i - order.Count];
            while (_settings.LadderSlots.Count <= dest) _settings.LadderSlots.Add(null);
            _settings.LadderSlots[dest] = slots[i];
        }

        // Only the first min(open windows, saved slots) windows change live, and a null saved slot
        // leaves its window unchanged.
        for (int i = 0; i < windows.Count && i < slots.Count; i++)
        {
            if (slots[i] != null) windows[i].ApplyLayout(slots[i]!);
        }

        _settings.Save();
        Log.Info("TABLE", $"a usar '{table.Name}': {Math.Min(windows.Count, slots.Count)} janela(s) aberta(s) mudadas, {slots.Count} no layout");
    }

    // ---------- BARRA ----------

    private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Dragging needs a single left click, so the second click of a double click reaches
        // DoubleTapped, which toggles maximise.
        if (point.Properties.IsLeftButtonPressed && e.ClickCount == 1) BeginMoveDrag(e);
    }

    private void TitleBar_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        Maximise_Click(sender, e);
    }

    private void Minimise_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Maximise_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // The icon shows Restore while maximised and Maximize otherwise, and it is skipped while
        // MaximiseIcon is still null.
        if (change.Property == WindowStateProperty && MaximiseIcon != null)
        {
            MaximiseIcon.Data = WindowState == WindowState.Maximized ? CyraVan.App.Theme.WcIcons.Restore : CyraVan.App.Theme.WcIcons.Maximize;
        }
    }
    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private async void SignOut_Click(object? sender, RoutedEventArgs e)
    {
        Log.Info("LOGIN", "sessão terminada");
        _signingOut = true;
        if (_session != null)
        {
            try
            {
                await _session.Client.LogoutAsync();
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, and sign-out carries on even when logout
                // fails.
                Log.Info("LOGIN", "logout falhou: " + ex.GetType().Name);
            }
        }
        // Ladder windows are closed before the main window.
        LadderWindow.CloseAll();
        // Closing raises SignedOut (Closed handler), which brings the login back.
        Close();
    }

    // ---------- CATÁLOGO AO VIVO ----------

    private TimeSpan AccountRefreshInterval() => TimeSpan.FromMinutes(Math.Clamp(_settings.CatalogRefreshMinutes, 1, 15));

    private void Latency_Tick(object? sender, EventArgs e) => RenderLatency();

    /// <summary>
    /// Looks up the key in the current theme variant and gives null when the key is missing or is
    /// not a brush.
    /// </summary>
    private IBrush? RowBrush(string k, ref RowInline a) =>
        this.TryFindResource(k, ActualThemeVariant, out var r) ? r as IBrush : null;

    /// <summary>
    /// Each row adds a label run and a millisecond value run, with three spaces before every row
    /// except the first; the value is coloured by its latency grade.
    /// </summary>
    private void AddRow(string label, double? v, bool heavy, ref RowInline a)
    {
        if (a.runs.Count > 0) a.runs.Add(new Avalonia.Controls.Documents.Run("   "));
        a.runs.Add(new Avalonia.Controls.Documents.Run(label + " ") { Foreground = RowBrush("Bp.Text", ref a) });
        a.runs.Add(new Avalonia.Controls.Documents.Run(Latency.Ms(v)) { Foreground = RowBrush(Latency.GradeBrushKey(Latency.Grade(v, heavy)), ref a) });
    }

    /// <summary>
    /// Does the same themed lookup as RowBrush, without the row argument.
    /// </summary>
    private IBrush? Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var r) ? r as IBrush : null;
}
