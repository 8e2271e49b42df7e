using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using CyraVan.App.Infrastructure;
using CyraVan.App.Provider.Mm;
using CyraVan.App.Settings;
using CyraVan.App.Sound;
using CyraVan.App.Text;
using CyraVan.BetFair.Api;

namespace CyraVan.App.Ladder;

// O lado das ordens: clicar para apostar e cancelar, a stake e o seu tipo, o hedge, o cash out,
// os sons de cada mudança e as teclas.
public sealed partial class LadderWindow
{
    /// <summary>The pane the pointer was last over: the runner the runner-wide keys act on.</summary>
    private RunnerPane? _hoverPane;
    private readonly HashSet<Key> _held = new();
    private bool _armedMass;

    // --- pure rules ---

    /// <summary>
    /// The stake an amount stands for at a price. S: the amount is the stake. L: a liability —
    /// a lay risks stake × (odds − 1), a back risks its stake. P: a profit — a back wins
    /// stake × (odds − 1), a lay wins its stake. M: profit on backs, liability on lays.
    /// For example 10 as P on a back at 3.00 is a stake of 5.
    /// </summary>
    internal static decimal StakeAt(StakeType type, bool back, decimal amount, decimal odds)
    {
        if (amount <= 0 || odds <= 1) return 0;
        bool liabilityOrProfit = type switch { StakeType.L => !back, StakeType.P => back, StakeType.M => true, _ => false };
        return Math.Round(liabilityOrProfit ? amount / (odds - 1) : amount, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// What changed in an offer since it was last seen (null: first sight), as the news that
    /// has a sound; null when nothing worth a sound changed.
    /// </summary>
    internal static OrderNews? NewsOf((decimal Matched, decimal Remaining, string Status)? was, MmOffer now)
    {
        if (now.Status == "failed") return was?.Status == "failed" ? null : OrderNews.Rejected;
        if (now.Matched > (was?.Matched ?? 0m))
            return now.IsUnmatched ? OrderNews.PartlyMatched : OrderNews.FullyMatched;
        if (was is not { } before) return now.IsDead ? null : OrderNews.Placed;
        // O resto por casar desapareceu sem casar mais: cancelada (ou anulada pela exchange).
        return before.Remaining > 0 && !now.IsUnmatched && now.Matched == before.Matched ? OrderNews.Cancelled : null;
    }

    /// <summary>Stakes are typed in the display currency; the exchange takes the account's.</summary>
    private decimal ToAccount(decimal shown) => Currency.Rate(_settings) is { } rate && rate > 0 ? shown / rate : shown;

    private Window DialogOwner => IsPreview ? TopLevel.GetTopLevel(_body) as Window ?? this : this;

    // --- offers in ---

    /// <summary>
    /// Takes in offers (all of them on a poll, some on a push or a reply), keeps this market's,
    /// and plays each kind of news once. The first poll only learns what is there.
    /// </summary>
    private void Merge(IEnumerable<MmOffer> offers, bool full, bool sound)
    {
        var all = offers.ToList();
        if (full) _allOffers = all;
        var here = all.Where(o => o.MarketId == _marketId).ToList();
        if (full)
            foreach (var gone in _offers.Keys.Except(here.Select(o => o.Id)).ToList()) _offers.Remove(gone);
        var news = new HashSet<OrderNews>();
        foreach (var o in here)
        {
            var was = _seen.TryGetValue(o.Id, out var seen) ? seen : ((decimal, decimal, string)?)null;
            if (NewsOf(was, o) is { } n) news.Add(n);
            _seen[o.Id] = (o.Matched, o.Remaining, o.Status);
            // A contagem do atraso ao vivo parte de quando a ordem foi vista (ou enviada) a primeira vez.
            if (o.IsPending) o.PendingSince ??= _offers.GetValueOrDefault(o.Id)?.PendingSince ?? DateTime.UtcNow;
            _offers[o.Id] = o;
        }
        if (sound && _primed && !IsPreview)
            foreach (var n in news) SoundBoard.Play(_settings, n);
        if (full) _primed = true;
    }

    // --- presses ---

    private void OnHeadPressed(RunnerPane p, string id, Control anchor)
    {
        switch (id)
        {
            case "name": BodyMenu(anchor); return;
            case "stake":
                KeysPane = p;
                p.Editing = false;
                break;
            case "xrunner":
                // A tecla de limpar: stake a zero e pronta a escrever.
                KeysPane = p;
                p.SetStake(0);
                p.StakeText = "";
                p.Editing = true;
                break;
            case "staketype": p.Type = (StakeType)(((int)p.Type + 1) % 4); break;
            case "bets":
                p.BetsOn = !p.BetsOn;
                Relayout();
                return;
            case "graph": ToggleGraph(); return;
        }
        Repaint();
    }

    private static (string Kind, int Index) CellOf(string id)
    {
        int colon = id.IndexOf(':');
        return colon < 0 ? (id, -1) : (id[..colon], int.Parse(id[(colon + 1)..], CultureInfo.InvariantCulture));
    }

    private void OnGridPressed(RunnerPane p, PriceGrid grid, string id, PointerPressedEventArgs e)
    {
        var pt = e.GetCurrentPoint(grid);
        if (pt.Properties.IsRightButtonPressed) { BodyMenu(grid); return; }
        if (!pt.Properties.IsLeftButtonPressed) return;
        if (KeysPane is { Editing: true } typing) { typing.Editing = false; Repaint(); }
        if (id == "scroll") { grid.ScrollTo(pt.Position.Y); return; }
        var (kind, idx) = CellOf(id);
        switch (kind)
        {
            case "col" or "edge": grid.BeginColumnDrag(kind, idx, pt.Position.X); break;
            case "b" or "l":
                bool mass = Shortcuts.IsHeld(_profile, ShortcutAction.MassOrders, e.KeyModifiers, _held);
                // O pincel: cada célula do mesmo lado por onde o arrasto passa dá uma ordem, ao largar.
                if (_profile.BrushWithoutKey || Shortcuts.IsHeld(_profile, ShortcutAction.OrderBrush, e.KeyModifiers, _held))
                {
                    grid.BeginStroke(kind, idx);
                    if (!_profile.PlaceOnRelease) _ = PlaceAtAsync(p, kind == "b", idx, false, confirm: true);
                }
                else if (_profile.PlaceOnRelease)
                {
                    grid.Arm(id);
                    _armedMass = mass;
                }
                else _ = PlaceAtAsync(p, kind == "b", idx, mass, confirm: true);
                break;
            case "mb" or "xb" or "ml" or "xl":
                _ = CancelAtAsync(p, kind.EndsWith('b'), Ticks.All[idx], e.ClickCount);
                break;
        }
    }

    private void OnGridReleased(RunnerPane p, string id)
    {
        var (kind, idx) = CellOf(id);
        if (kind is "b" or "l") _ = PlaceAtAsync(p, kind == "b", idx, _armedMass, confirm: true);
    }

    /// <summary>The end of a brush stroke: one order per cell passed, the pressed one already placed on press.</summary>
    private void OnStroke(RunnerPane p, bool back, List<int> cells)
    {
        if (!_profile.PlaceOnRelease) cells = cells.Skip(1).ToList();
        if (cells.Count > 0) _ = PlaceOrdersAsync(OrdersAt(p, back, cells), confirm: true);
    }

    // --- placing ---

    /// <summary>
    /// An order at the clicked price with the pane's stake, converted by its type. With the
    /// mass-orders key held, one order per tick from the clicked price away from the market.
    /// </summary>
    private Task PlaceAtAsync(RunnerPane p, bool back, int idx, bool mass, bool confirm) =>
        PlaceOrdersAsync(OrdersAt(p, back, MassTicks(back, idx, mass ? Math.Clamp(CurrentLook.MassTicks, 2, 10) : 1)), confirm);

    /// <summary>The ticks of a mass order: the clicked one and the next ones away from the market, as far as the ladder goes.</summary>
    internal static List<int> MassTicks(bool back, int idx, int count) =>
        // Um back mais alto e um lay mais baixo ficam mais longe de casar.
        Enumerable.Range(0, count).Select(k => idx + (back ? k : -k)).TakeWhile(at => at >= 0 && at < Ticks.All.Length).ToList();

    /// <summary>
    /// Adds to a brush stroke the cells from its last one to the one the pointer is over now,
    /// those a fast drag jumped over included; a cell passed twice counts once.
    /// </summary>
    internal static void Stroke(List<int> cells, int to)
    {
        int from = cells.Count > 0 ? cells[^1] : to;
        for (int i = from; ; i += Math.Sign(to - from))
        {
            if (!cells.Contains(i)) cells.Add(i);
            if (i == to) break;
        }
    }

    private List<(string Runner, bool Back, decimal Odds, decimal Stake)> OrdersAt(RunnerPane p, bool back, IEnumerable<int> ticks) =>
        ticks.Select(at => (p.Id, back, Ticks.All[at], StakeAt(p.Type, back, ToAccount(p.Stake), Ticks.All[at]))).ToList();

    private async Task PlaceOrdersAsync(IReadOnlyList<(string Runner, bool Back, decimal Odds, decimal Stake)> orders, bool confirm)
    {
        orders = orders.Where(o => o.Stake > 0).ToList();
        if (orders.Count == 0)
        {
            Notice(Loc.I.Pick("Sem stake: escreve um valor ou escolhe um preset.", "Sin stake: escribe un valor o elige un preset.",
                "No stake: type an amount or pick a preset.", "Nema uloga: upiši iznos ili izaberi prečicu."));
            return;
        }
        if (confirm && _profile.ConfirmBets)
        {
            string Line((string Runner, bool Back, decimal Odds, decimal Stake) o) =>
                $"{(o.Back ? "Back" : "Lay")} {_panes.FirstOrDefault(p => p.Id == o.Runner)?.Name ?? o.Runner}  " +
                $"{LadderText.Cents(o.Stake, _settings)} @ {LadderText.Odds(o.Odds)}";
            var place = Loc.I.Pick("Apostar", "Apostar", "Place", "Postavi");
            if (!await Dialogs.Confirm(DialogOwner, place, string.Join("\n", orders.Select(Line)), place, Loc.I["Cancel"])) return;
        }
        List<PlaceResult> results;
        var sent = DateTime.UtcNow;
        try
        {
            // keepInPlay desligado: o que está por casar não passa para o ao vivo.
            results = orders.Count == 1
                ? new() { await _source.PlaceAsync(_eventId, _marketId, orders[0].Runner, orders[0].Back, orders[0].Odds, orders[0].Stake, false) }
                : await _source.PlaceManyAsync(_eventId, _marketId, orders, false);
        }
        catch (Exception ex)
        {
            Log.Info("LADDER", $"ordem falhou: {ex.GetType().Name}");
            results = orders.Select(_ => new PlaceResult(false, null, ex.GetType().Name)).ToList();
        }
        foreach (var r in results.Where(r => r.Offer != null))
        {
            r.Offer!.PendingSince ??= sent;
            Merge(new[] { r.Offer! }, full: false, sound: r.Ok);
        }
        if (results.FirstOrDefault(r => !r.Ok) is { } refused)
        {
            if (!IsPreview) SoundBoard.Play(_settings, OrderNews.Rejected);
            Notice(MmClient.IsTooFast(refused.Error)
                ? Loc.I.Pick("Demasiado depressa: a exchange recusou a ordem. Tenta de novo.", "Demasiado rápido: el exchange rechazó la orden. Inténtalo de nuevo.",
                    "Too fast: the exchange refused the order. Try again.", "Prebrzo: berza je odbila nalog. Pokušaj ponovo.")
                : Loc.I.Pick("Recusada: ", "Rechazada: ", "Refused: ", "Odbijeno: ") + (refused.Error ?? "?"));
        }
        Recalc();
    }

    // --- cancelling ---

    private async Task CancelAsync(IEnumerable<MmOffer> offers)
    {
        var ids = offers.Where(o => o.IsUnmatched).Select(o => o.Id).Distinct().ToList();
        if (ids.Count == 0) return;
        try { Merge(await _source.CancelAsync(ids), full: false, sound: true); }
        catch (Exception ex)
        {
            Log.Info("LADDER", $"cancelar falhou: {ex.GetType().Name}");
            Notice(Loc.I.Pick("O cancelamento falhou.", "La cancelación falló.", "The cancel failed.", "Otkazivanje nije uspelo."));
        }
        Recalc();
    }

    /// <summary>
    /// A click on my unmatched stakes at a price. With CancelNewestOnClick a click cancels the
    /// newest and the second click of a double click the rest; without it a click cancels all.
    /// </summary>
    internal Task CancelAtAsync(RunnerPane p, bool back, decimal price, int clicks)
    {
        // Reversed first, so among offers with no time the last one taken in counts as newest.
        var here = p.Mine.Where(o => o.IsUnmatched && o.IsBack == back && o.Odds == price)
            .Reverse().OrderByDescending(o => o.CreatedAt ?? DateTime.MinValue).ToList();
        return CancelAsync(_profile.CancelNewestOnClick && clicks < 2 ? here.Take(1) : here);
    }

    // --- hedge and cash out ---

    /// <summary>
    /// The order that levels a runner's own matched book at the price on offer now; in a
    /// two-runner market with CrossMatchBinary, a bet on the other runner when that locks in more.
    /// </summary>
    internal (string Runner, bool Back, decimal Odds, decimal Stake)? HedgeOrder(RunnerPane p)
    {
        var diff = p.OwnWin - p.OwnLose;
        if (Math.Abs(diff) < 0.01m) return null;
        bool lay = diff > 0;
        (string Runner, bool Back, decimal Odds, decimal Stake)? best = null;
        var locked = decimal.MinValue;
        if ((lay ? p.Runner?.BestLay : p.Runner?.BestBack) is { } odds && odds > 1)
        {
            best = (p.Id, !lay, odds, Math.Round(Math.Abs(PnL.HedgeStake(p.OwnWin, p.OwnLose, odds)), 2));
            locked = PnL.CloseAt(p.OwnWin, p.OwnLose, odds);
        }
        // Num mercado binário, o lay num runner é o back no outro (e vice-versa).
        if (_profile.CrossMatchBinary && _panes.Count == 2 && _panes.First(x => x != p) is var other
            && (lay ? other.Runner?.BestBack : other.Runner?.BestLay) is { } q && q > 1 && p.OwnWin - diff / q > locked)
            best = (other.Id, lay, q, Math.Round(Math.Abs(diff / q), 2));
        return best is { Stake: >= 0.01m } ? best : null;
    }

    private async Task HedgeAsync(RunnerPane p)
    {
        if (_profile.CancelOnHedge) await CancelAsync(p.Mine);
        if (HedgeOrder(p) is { } order) await PlaceOrdersAsync(new[] { order }, confirm: true);
    }

    /// <summary>Closes the whole position: every runner hedged at the prices on offer.</summary>
    private async Task CashOutAsync()
    {
        if (_profile.CancelOnHedge) await CancelAsync(_panes.SelectMany(p => p.Mine));
        var orders = _panes.Select(HedgeOrder).Where(o => o != null).Select(o => o!.Value).ToList();
        if (orders.Count == 0)
        {
            Notice(Loc.I.Pick("Não há posição para fechar.", "No hay posición que cerrar.", "No position to close.", "Nema pozicije za zatvaranje."));
            return;
        }
        await PlaceOrdersAsync(orders, confirm: true);
    }

    /// <summary>
    /// What closing every runner's matched book now would lock in. Each runner's own book only
    /// depends on whether it wins, so levelled books add up. With CountClosingFee the close is
    /// priced where it can be done (the best opposite price, paying the spread); without it, at
    /// the last traded price. The exchange gives no commission rate, so the spread is the one
    /// fee a close pays that the pill can count.
    /// </summary>
    public decimal CashOutValue() => _panes.Sum(p =>
    {
        if (p.OwnWin == p.OwnLose) return p.OwnWin;
        bool lay = p.OwnWin > p.OwnLose;
        var odds = _profile.CountClosingFee || p.Runner?.Ltp is null
            ? lay ? p.Runner?.BestLay : p.Runner?.BestBack
            : p.Runner.Ltp;
        return odds is > 1m ? PnL.CloseAt(p.OwnWin, p.OwnLose, odds.Value) : Math.Min(p.OwnWin, p.OwnLose);
    });

    /// <summary>The market P/L if the runner wins, after the order the hovered cell would place.</summary>
    private decimal? WhatIfFor(RunnerPane p)
    {
        if (p.Grid?.HoveredCell is not { } cell) return null;
        var odds = Ticks.All[cell.Index];
        var win = StakeAt(p.Type, cell.Back, ToAccount(p.Stake), odds) * (odds - 1);
        return p.MarketIfWin + (cell.Back ? win : -win);
    }

    // --- keys ---

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        _held.Add(e.Key);
        if (e.Handled) return;
        if (KeysPane is { } kp && StakeKey(kp, e.Key))
        {
            e.Handled = true;
            Repaint();
            return;
        }
        if (Shortcuts.Find(_profile, e.Key, e.KeyModifiers) is { } action)
        {
            e.Handled = true;
            _ = RunAsync(action);
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        _held.Remove(e.Key);
    }

    /// <summary>
    /// Typing into the stake box. The first digit replaces the highlighted stake; Enter keeps
    /// what was typed, Escape also lets the keys go. The stake follows every keystroke.
    /// </summary>
    private bool StakeKey(RunnerPane p, Key key)
    {
        char? ch = key switch
        {
            >= Key.D0 and <= Key.D9 => (char)('0' + (key - Key.D0)),
            >= Key.NumPad0 and <= Key.NumPad9 => (char)('0' + (key - Key.NumPad0)),
            Key.OemPeriod or Key.OemComma or Key.Decimal => '.',
            _ => null,
        };
        if (ch is { } c)
        {
            if (!p.Editing) { p.StakeText = ""; p.Editing = true; }
            if (c != '.' || !p.StakeText.Contains('.')) p.StakeText += c;
        }
        else if (key == Key.Back)
        {
            if (!p.Editing) { p.StakeText = ""; p.Editing = true; }
            else if (p.StakeText.Length > 0) p.StakeText = p.StakeText[..^1];
        }
        else if (key is Key.Enter or Key.Escape)
        {
            p.SetStake(p.Stake);
            p.Editing = false;
            if (key == Key.Escape) KeysPane = null;
            return true;
        }
        else return false;
        p.Stake = decimal.TryParse(p.StakeText, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0;
        return true;
    }

    /// <summary>
    /// A shortcut. Runner keys act on the pane with the keys, else the one under the pointer;
    /// the cancel keys act on every runner with CancelKeysWholeLadder.
    /// </summary>
    private async Task RunAsync(ShortcutAction action)
    {
        if ((KeysPane ?? _hoverPane ?? _panes.FirstOrDefault()) is not { } focus) return;
        var scope = _profile.CancelKeysWholeLadder ? _panes : new List<RunnerPane> { focus };
        IEnumerable<MmOffer> Unmatched(IEnumerable<RunnerPane> panes) =>
            panes.SelectMany(p => p.Mine).Where(o => o.IsUnmatched).OrderBy(o => o.CreatedAt ?? DateTime.MinValue);
        switch (action)
        {
            case ShortcutAction.CancelAll: await CancelAsync(Unmatched(scope)); break;
            case ShortcutAction.CancelBacks: await CancelAsync(Unmatched(scope).Where(o => o.IsBack)); break;
            case ShortcutAction.CancelLays: await CancelAsync(Unmatched(scope).Where(o => !o.IsBack)); break;
            case ShortcutAction.CancelFirstBack: await CancelAsync(Unmatched(scope).Where(o => o.IsBack).Take(1)); break;
            case ShortcutAction.CancelFirstLay: await CancelAsync(Unmatched(scope).Where(o => !o.IsBack).Take(1)); break;
            case ShortcutAction.MarketCancelAll: await CancelAsync(Unmatched(_panes)); break;
            case ShortcutAction.MarketCancelBacks: await CancelAsync(Unmatched(_panes).Where(o => o.IsBack)); break;
            case ShortcutAction.MarketCancelLays: await CancelAsync(Unmatched(_panes).Where(o => !o.IsBack)); break;
            case ShortcutAction.Hedge: await HedgeAsync(focus); break;
            case ShortcutAction.StakeS: focus.Type = StakeType.S; break;
            case ShortcutAction.StakeL: focus.Type = StakeType.L; break;
            case ShortcutAction.StakeP: focus.Type = StakeType.P; break;
            case ShortcutAction.StakeM: focus.Type = StakeType.M; break;
            case ShortcutAction.PreviousPreset: StepPreset(focus, -1); break;
            case ShortcutAction.NextPreset: StepPreset(focus, 1); break;
            case ShortcutAction.Centre: CentreAll(); break;
            case ShortcutAction.ColumnWidths: EditColumns(); break;
            case ShortcutAction.Bankroll or ShortcutAction.PositionsPanel or ShortcutAction.PnlPanel: await TogglePanelAsync(action); break;
        }
        Repaint();
    }

    private void StepPreset(RunnerPane p, int direction)
    {
        var look = CurrentLook;
        var presets = look.Presets.Select((v, i) => (v, i)).Where(x => x.v > 0).ToList();
        if (presets.Count == 0) return;
        int at = presets.FindIndex(x => x.v == p.Stake);
        at = at < 0 ? (direction > 0 ? 0 : presets.Count - 1) : Math.Clamp(at + direction, 0, presets.Count - 1);
        p.SetStake(presets[at].v);
        if (!look.PresetsFollowType) p.Type = look.PresetType(presets[at].i);
    }

    // --- snapshot ---

    /// <summary>
    /// For the snapshot: a stake typed in the first runner, an order on each side placed the
    /// way a click places it, the bets and the graph open, and the pointer over a lay cell.
    /// </summary>
    public async Task ExerciseForSnapshotAsync()
    {
        if (_panes.Count == 0) return;
        var first = _panes[0];
        var second = _panes.Count > 1 ? _panes[1] : first;
        KeysPane = first;
        foreach (var key in new[] { Key.D1, Key.D2 }) StakeKey(first, key);
        if (first.Runner?.BestBack is { } b) await PlaceAtAsync(first, true, Ticks.IndexOf(b) + 3, false, confirm: false);
        if (second.Runner?.BestLay is { } l) await PlaceAtAsync(second, false, Ticks.IndexOf(l) - 3, false, confirm: false);
        GraphOn = true;
        // The graph over its whole record ("All"): the few seconds seen so far fill its width.
        foreach (var p in _panes) { p.BetsOn = true; p.GraphSpan = 3; }
        Relayout();
        await Task.Delay(300);
        if (first.Runner?.BestLay is { } lay) first.Grid?.HoverCell("l:" + Ticks.IndexOf(lay).ToString(CultureInfo.InvariantCulture));
        first.WhatIf = WhatIfFor(first);
        Repaint();
    }
}
