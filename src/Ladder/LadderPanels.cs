using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CyraVan.App.Provider.Mm;
using CyraVan.App.Text;

namespace CyraVan.App.Ladder;

// Os três painéis das teclas (banca, posições, P/L), a edição das colunas e os itens de vista do
// menu. Cada painel é um flyout simples sobre a ladder, feito do que o programa já tem: a conta e
// as ofertas da última leitura.
public sealed partial class LadderWindow
{
    /// <summary>Every offer of the account from the last poll, all markets: what the panels read.</summary>
    private List<MmOffer> _allOffers = new();
    private Flyout? _panel;
    private ShortcutAction? _panelShown;

    /// <summary>While on, the grid headers take drags: an edge sets a width, a header the order.</summary>
    public bool EditingColumns { get; private set; }

    /// <summary>Columns: edit, or lock what was edited (kept with the settings).</summary>
    private void EditColumns()
    {
        EditingColumns = !EditingColumns;
        if (!EditingColumns) _settings.Save();
        var key = Shortcuts.GestureOf(_profile, ShortcutAction.ColumnWidths);
        Notice(EditingColumns
            ? Loc.I.Pick($"Colunas: arrasta as bordas para a largura e os títulos para a ordem; {key} tranca.",
                $"Columnas: arrastra los bordes para el ancho y los títulos para el orden; {key} bloquea.",
                $"Columns: drag the edges for widths and the headers for the order; {key} locks.",
                $"Kolone: prevuci ivice za širinu i naslove za redosled; {key} zaključava.")
            : Loc.I.Pick("Colunas trancadas.", "Columnas bloqueadas.", "Columns locked.", "Kolone zaključane."));
        Repaint();
    }

    /// <summary>The body menu's view items: the bets footer and the columns shown (Odds always is).</summary>
    private void ViewItems(ContextMenu menu)
    {
        Item(menu, Loc.I.Pick("Apostas", "Apuestas", "Bets", "Opklade"), () =>
        {
            bool on = !_panes.All(p => p.BetsOn);
            foreach (var p in _panes) p.BetsOn = on;
            Relayout();
        }, _panes.Count > 0 && _panes.All(p => p.BetsOn));
        var columns = new MenuItem { Header = Loc.I.Pick("Colunas", "Columnas", "Columns", "Kolone") };
        foreach (var col in LadderStyle.DefaultColumns.Where(c => c != LadderColumn.Odds))
        {
            var item = new MenuItem { Header = (CurrentLook.Hidden.Contains(col) ? "     " : "✓  ") + LadderText.ColumnLabel(col) };
            item.Click += (_, _) =>
            {
                if (!CurrentLook.Hidden.Remove(col)) CurrentLook.Hidden.Add(col);
                LadderStyle.RaiseChanged();
            };
            columns.Items.Add(item);
        }
        var edit = new MenuItem { Header = Shortcuts.Label(ShortcutAction.ColumnWidths) };
        edit.Click += (_, _) => EditColumns();
        columns.Items.Add(edit);
        menu.Items.Add(columns);
    }

    // --- the panels ---

    /// <summary>
    /// A market's matched book, outcome by outcome: what it pays if each runner wins. With the
    /// runners unknown (no ladder open on it), those bet on, plus one more: none of them wins.
    /// </summary>
    internal static List<decimal> Outcomes(IReadOnlyCollection<MmOffer> offers, IReadOnlyCollection<string>? runners)
    {
        var pays = PnL.IfWins(runners ?? offers.Select(o => o.RunnerId).Distinct().ToList(), offers).Values.ToList();
        if (runners == null) pays.Add(offers.Where(o => o.Matched > 0).Sum(o => o.IsBack ? -o.Matched : o.Matched));
        return pays;
    }

    /// <summary>Hedged: every outcome pays the same, to the cent.</summary>
    internal static bool IsHedged(IReadOnlyCollection<decimal> outcomes) => outcomes.Max() - outcomes.Min() < 0.01m;

    /// <summary>The open ladder on a market, this one first.</summary>
    private LadderWindow? LadderOn(string marketId) =>
        new[] { this }.Concat(Ladders).FirstOrDefault(l => l._marketId == marketId && l._panes.Count > 0);

    private string MarketLabel(string marketId) =>
        LadderOn(marketId) is { } l ? $"{l.EventName} - {l.MarketName}"
        : _markets.FirstOrDefault(m => m.Id == marketId).Name is { } name ? $"{EventName} - {name}" : "#" + marketId;

    /// <summary>The markets with matched offers, each with its outcomes.</summary>
    private List<(string Market, List<MmOffer> Offers, List<decimal> Outcomes)> Positions() =>
        _allOffers.Where(o => o.Matched > 0).GroupBy(o => o.MarketId).Select(g =>
        {
            var offers = g.ToList();
            return (g.Key, offers, Outcomes(offers, LadderOn(g.Key)?._panes.Select(p => p.Id).ToList()));
        }).ToList();

    /// <summary>A panel's key: shows it, or hides it when it is the one showing.</summary>
    private async Task TogglePanelAsync(ShortcutAction which)
    {
        bool again = _panel?.IsOpen == true && _panelShown == which;
        _panel?.Hide();
        if (again || IsPreview) return;
        var c = CurrentLook.Colors();
        var rows = new StackPanel { Spacing = 3, MinWidth = 240 };
        string Money(decimal v) => LadderText.Cents(v, _settings);
        void Line(string left, string right = "", Color? tone = null, bool bold = false)
        {
            var weight = bold ? FontWeight.SemiBold : FontWeight.Normal;
            var row = new DockPanel();
            var figure = new TextBlock { Text = right, FontWeight = weight, Margin = new Thickness(16, 0, 0, 0),
                Foreground = new SolidColorBrush(tone ?? c.TitleText) };
            DockPanel.SetDock(figure, Dock.Right);
            row.Children.Add(figure);
            row.Children.Add(new TextBlock { Text = left, FontWeight = weight, Foreground = new SolidColorBrush(c.TitleText),
                TextTrimming = TextTrimming.CharacterEllipsis });
            rows.Children.Add(row);
        }
        Color Tone(decimal v) => LadderText.Shade(v, _settings, c.Win, c.Lose, c.TitleText);
        var positions = Positions();
        string none = Loc.I.Pick("Sem apostas casadas.", "Sin apuestas casadas.", "No matched bets.", "Nema uparenih opklada.");

        switch (which)
        {
            case ShortcutAction.Bankroll:
                Line(Loc.I.Pick("Banca", "Banca", "Bankroll", "Banka"), bold: true);
                if (_source is MmLadderSource live)
                {
                    if (await live.Client.TryFundsAsync() is { } f)
                    {
                        Line(Loc.I.Pick("Saldo", "Saldo", "Balance", "Stanje"), Money(f.Balance));
                        Line(Loc.I.Pick("Exposição", "Exposición", "Exposure", "Izloženost"), Money(-f.Exposure), Tone(-f.Exposure));
                        if (f.Free is { } free) Line(Loc.I.Pick("Livre", "Libre", "Free", "Slobodno"), Money(free));
                    }
                    else Line(Loc.I.Pick("A conta não respondeu.", "La cuenta no respondió.", "The account did not answer.", "Nalog nije odgovorio."));
                }
                else
                {
                    // Sem conta na demo: a exposição é o pior caso das apostas casadas de cada mercado.
                    Line(Loc.I.Pick("Saldo", "Saldo", "Balance", "Stanje"), "DEMO");
                    var exposure = positions.Sum(m => Math.Max(0, -m.Outcomes.Min()));
                    Line(Loc.I.Pick("Exposição", "Exposición", "Exposure", "Izloženost"), Money(-exposure), Tone(-exposure));
                }
                break;
            case ShortcutAction.PositionsPanel:
                Line(Loc.I.Pick("Posições", "Posiciones", "Positions", "Pozicije"), bold: true);
                if (positions.Count == 0) Line(none);
                foreach (var (market, offers, outcomes) in positions)
                {
                    int open = _allOffers.Count(o => o.MarketId == market && o.IsUnmatched);
                    Line(MarketLabel(market), IsHedged(outcomes)
                        ? Loc.I.Pick("com hedge ", "con hedge ", "hedged ", "sa hedžom ") + Money(outcomes[0])
                        : Loc.I.Pick("sem hedge ", "sin hedge ", "unhedged ", "bez hedža ") + $"{Money(outcomes.Min())} / {Money(outcomes.Max())}",
                        IsHedged(outcomes) ? Tone(outcomes[0]) : c.TitleText);
                    if (open > 0) Line("   " + Loc.I.Pick("por casar: ", "sin casar: ", "unmatched: ", "neuparene: ") + open);
                }
                break;
            default:
                // Por mercado, o que fechar agora deixa onde há uma ladder com os preços; sem ela, o
                // que já está garantido. Por dia, a soma dos mercados cuja última aposta foi nesse dia.
                Line("P/L", bold: true);
                if (positions.Count == 0) Line(none);
                var valued = positions.Select(m => (m.Market,
                    Day: m.Offers.Max(o => o.CreatedAt ?? DateTime.UtcNow).ToLocalTime().Date,
                    Value: LadderOn(m.Market) is { } l ? l.CashOutValue() : m.Outcomes.Min()));
                foreach (var day in valued.GroupBy(v => v.Day).OrderByDescending(g => g.Key))
                {
                    var total = day.Sum(v => v.Value);
                    Line(day.Key.ToString("d", LadderText.MoneyCulture), Money(total), Tone(total), bold: true);
                    foreach (var v in day) Line("   " + MarketLabel(v.Market), Money(v.Value), Tone(v.Value));
                }
                break;
        }
        _panel = new Flyout
        {
            Placement = PlacementMode.Center,
            Content = new Border { Background = new SolidColorBrush(c.WindowBg), Padding = new Thickness(12, 10), Child = rows },
        };
        _panelShown = which;
        _panel.ShowAt(_body);
    }
}
