using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using CyraVan.App.Ladder;
using CyraVan.App.Provider.Mm;
using Xunit;
using static CyraVan.App.Tests.LadderTradingTests;

namespace CyraVan.App.Tests;

/// The ladder's keys and held modes, its line stepping and its panels.
public class LadderKeysTests
{
    [Fact]
    public void A_key_finds_its_action_through_the_profile_and_a_held_gesture_counts_while_down()
    {
        var profile = new Profile();
        Assert.Equal(ShortcutAction.CancelAll, Shortcuts.Find(profile, Key.X, KeyModifiers.None));
        Assert.Equal(ShortcutAction.Hedge, Shortcuts.Find(profile, Key.H, KeyModifiers.Control));
        // The profile's own binding wins over the default, and frees the default key.
        Shortcuts.Set(profile, ShortcutAction.CancelAll, "K");
        Assert.Equal(ShortcutAction.CancelAll, Shortcuts.Find(profile, Key.K, KeyModifiers.None));
        Assert.Null(Shortcuts.Find(profile, Key.X, KeyModifiers.None));
        // Mass orders: Alt alone, not Ctrl+Alt; the brush, once bound to B, while B is down.
        Assert.True(Shortcuts.IsHeld(profile, ShortcutAction.MassOrders, KeyModifiers.Alt, []));
        Assert.False(Shortcuts.IsHeld(profile, ShortcutAction.MassOrders, KeyModifiers.Alt | KeyModifiers.Control, []));
        Shortcuts.Set(profile, ShortcutAction.OrderBrush, "B");
        Assert.True(Shortcuts.IsHeld(profile, ShortcutAction.OrderBrush, KeyModifiers.None, [Key.B]));
    }

    [Fact]
    public void Mass_orders_step_away_from_the_market_and_a_brush_stroke_keeps_every_cell_passed_once()
    {
        // A back goes up the ladder, a lay down, and neither past its end.
        Assert.Equal(new[] { 10, 11, 12 }, LadderWindow.MassTicks(true, 10, 3));
        Assert.Equal(new[] { 10, 9, 8 }, LadderWindow.MassTicks(false, 10, 3));
        Assert.Equal(new[] { 1, 0 }, LadderWindow.MassTicks(false, 1, 3));
        // A fast drag from 10 to 13 passed 11 and 12 too; coming back over 11 adds nothing.
        var cells = new List<int> { 10 };
        LadderWindow.Stroke(cells, 13);
        LadderWindow.Stroke(cells, 11);
        LadderWindow.Stroke(cells, 8);
        Assert.Equal(new[] { 10, 11, 12, 13, 9, 8 }, cells);
    }

    [AvaloniaFact]
    public async Task Line_stepping_goes_to_the_next_line_of_the_same_market_and_stops_at_the_ends()
    {
        TestApp.FreshSettings();
        IReadOnlyList<(string Id, string Name)> markets =
            [("mo", "Match Odds"), ("u35", "Over/Under 3.5 Goals"), ("u15", "Over/Under 1.5 Goals"), ("u25", "Over/Under 2.5 Goals")];
        var w = await Open(new DemoLadderSource(), "Over/Under 2.5 Goals", _ => Task.FromResult(markets), marketId: "u25");
        await TestApp.Until(() => w.HasLines);
        Assert.Equal(("u35", "Over/Under 3.5 Goals"), w.LineStepTarget(1));
        Assert.Equal(("u15", "Over/Under 1.5 Goals"), w.LineStepTarget(-1));
        w.Close();
        w = await Open(new DemoLadderSource(), "Over/Under 3.5 Goals", _ => Task.FromResult(markets), marketId: "u35");
        await TestApp.Until(() => w.HasLines);
        Assert.Null(w.LineStepTarget(1));
        w.Close();
        w = await Open(new DemoLadderSource(), "Match Odds", _ => Task.FromResult(markets), marketId: "mo");
        await Task.Delay(300);
        Assert.False(w.HasLines);
        w.Close();
    }

    [Fact]
    public void Positions_tell_a_hedged_market_from_an_unhedged_one()
    {
        MmOffer Bet(string runner, string side, decimal stake, decimal odds) =>
            new() { RunnerId = runner, Side = side, Odds = odds, Stake = stake, Matched = stake, Status = "matched" };
        // Back 10 at 3.0, lay 15 at 2.0 on the same runner: +5 either way.
        var traded = new[] { Bet("a", "back", 10, 3m), Bet("a", "lay", 15, 2m) };
        Assert.True(LadderWindow.IsHedged(LadderWindow.Outcomes(traded, null)));
        // A back alone: +20 if it wins, -10 if anything else does, whoever that is.
        var open = LadderWindow.Outcomes(new[] { Bet("a", "back", 10, 3m) }, null);
        Assert.Equal(new[] { 20m, -10m }, open);
        Assert.False(LadderWindow.IsHedged(open));
    }

    [AvaloniaFact]
    public async Task The_cancel_key_cancels_the_runners_unmatched_and_the_panel_key_toggles_its_panel()
    {
        TestApp.FreshSettings();
        var w = await Open(new DemoLadderSource());
        var arsenal = Panes(w)[0];
        var draw = Panes(w)[1];
        // The demo has a back and a lay waiting on Arsenal; the Draw gets one more.
        draw.SetStake(2);
        Click(w, Cell(w, draw, LadderColumn.Lay, Ticks.IndexOf(3.6m), dx: 10));
        await TestApp.Until(() => draw.Mine.Any(o => o.IsUnmatched));
        // The pointer over Arsenal makes it the runner the keys act on.
        w.MouseMove(Cell(w, arsenal, LadderColumn.Odds, arsenal.Top - 2));
        w.KeyPress(Key.X, RawInputModifiers.None, PhysicalKey.X, "x");
        await TestApp.Until(() => !arsenal.Mine.Any(o => o.IsUnmatched));
        Assert.DoesNotContain(arsenal.Mine, o => o.IsUnmatched);
        Assert.Single(draw.Mine, o => o.IsUnmatched);
        // The positions panel lists the market, which is unhedged; the key again hides it.
        bool Shown() => w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Arsenal v Liverpool - Match Odds");
        w.KeyPress(Key.F8, RawInputModifiers.None, PhysicalKey.F8, null);
        await TestApp.Until(Shown);
        Assert.Contains(w.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith(Text.Loc.I.Pick("sem hedge ", "sin hedge ", "unhedged ", "bez hedža ")) == true);
        w.KeyPress(Key.F8, RawInputModifiers.None, PhysicalKey.F8, null);
        await TestApp.Until(() => !Shown());
        Assert.False(Shown());
        w.Close();
    }
}
