using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using CyraVan.App.Ladder;
using CyraVan.App.Provider.Mm;
using CyraVan.BetFair.Api;
using Xunit;

namespace CyraVan.App.Tests;

/// Trading from the ladder: the rules behind a click, then placing and cancelling through the
/// window on the demo source and on the exchange stand-in.
public class LadderTradingTests
{
    /// A ladder on the source, fed at least once, with the settings fresh.
    internal static async Task<LadderWindow> Open(ILadderSource source, string market = "Match Odds",
        Func<string, Task<IReadOnlyList<(string Id, string Name)>>>? markets = null, string eventId = "e", string marketId = "m",
        string eventName = "Arsenal v Liverpool")
    {
        LadderWindow.CloseAll();
        var owner = new Window();
        owner.Show();
        LadderWindow.Open(owner, source, eventId, marketId, eventName, market, markets);
        var w = LadderWindow.Last!;
        await TestApp.Until(() => w.Book != null && Panes(w).Count == w.Book.Runners.Count && Panes(w).All(p => p.Grid?.Bounds.Height > 0));
        // Renders once, so the painted parts know where their cells are.
        w.CaptureRenderedFrame();
        return w;
    }

    internal static List<LadderWindow.RunnerPane> Panes(LadderWindow w) =>
        w.GetVisualDescendants().OfType<LadderWindow.PriceGrid>().Select(g => g.Pane).ToList();

    /// The middle of a grid cell, in the window: a column at a tick.
    internal static Point Cell(LadderWindow w, LadderWindow.RunnerPane p, LadderColumn col, int tick, double dx = 0)
    {
        var s = w.CurrentLook;
        double x = s.Visible.TakeWhile(c => c != col).Sum(s.Width) + (dx > 0 ? dx : s.Width(col) / 2);
        double y = Math.Round(s.HeaderFontSize + 10) + (p.Top - tick + 0.5) * Math.Max(8, s.RowHeight);
        return p.Grid!.TranslatePoint(new Point(x, y), w)!.Value;
    }

    internal static void Click(LadderWindow w, Point at, RawInputModifiers mods = RawInputModifiers.None)
    {
        w.MouseMove(at, mods);
        w.MouseDown(at, MouseButton.Left, mods);
        w.MouseUp(at, MouseButton.Left, mods);
    }

    static MmOffer Offer(string status, decimal matched, decimal remaining) =>
        new() { Id = "1", Side = "back", Odds = 2m, Stake = 10m, Matched = matched, Remaining = remaining, Status = status };

    [Fact]
    public void Stake_types_turn_the_amount_into_the_stake()
    {
        // S is the stake; L is a lay's liability, P a back's profit, M both: divided by odds - 1.
        Assert.Equal(10m, LadderWindow.StakeAt(StakeType.S, false, 10m, 3m));
        Assert.Equal(5m, LadderWindow.StakeAt(StakeType.L, false, 10m, 3m));
        Assert.Equal(10m, LadderWindow.StakeAt(StakeType.L, true, 10m, 3m));
        Assert.Equal(5m, LadderWindow.StakeAt(StakeType.P, true, 10m, 3m));
        Assert.Equal(10m, LadderWindow.StakeAt(StakeType.P, false, 10m, 3m));
        Assert.Equal(3.33m, LadderWindow.StakeAt(StakeType.M, true, 10m, 4m));
        Assert.Equal(0m, LadderWindow.StakeAt(StakeType.S, true, 10m, 1m));
    }

    [Fact]
    public void Each_change_of_an_order_is_the_news_its_sound_plays()
    {
        Assert.Equal(OrderNews.Placed, LadderWindow.NewsOf(null, Offer("open", 0, 10)));
        Assert.Equal(OrderNews.PartlyMatched, LadderWindow.NewsOf((0, 10, "open"), Offer("open", 4, 6)));
        Assert.Equal(OrderNews.FullyMatched, LadderWindow.NewsOf((4, 6, "open"), Offer("matched", 10, 0)));
        Assert.Equal(OrderNews.Cancelled, LadderWindow.NewsOf((4, 6, "open"), Offer("matched", 4, 0)));
        Assert.Equal(OrderNews.Rejected, LadderWindow.NewsOf(null, Offer("failed", 0, 0)));
        Assert.Null(LadderWindow.NewsOf((4, 6, "open"), Offer("open", 4, 6)));
        Assert.Null(LadderWindow.NewsOf(null, Offer("cancelled", 0, 0)));
    }

    [AvaloniaFact]
    public async Task What_if_and_cash_out_figures_follow_the_book_and_the_closing_fee()
    {
        var s = TestApp.FreshSettings();
        // Demo: back 20 at 2.10 on Arsenal and lay 10 at 3.40 on the Draw, both matched.
        var w = await Open(new DemoLadderSource());
        var arsenal = Panes(w)[0];
        Assert.Equal(32m, arsenal.MarketIfWin);
        // Closed where it can be: lay Arsenal at 2.06, back the Draw at 3.45; without the fee, at the last traded prices.
        Assert.Equal(PnL.CloseAt(22, -20, 2.06m) + PnL.CloseAt(-24, 10, 3.45m), w.CashOutValue(), 10);
        s.CountClosingFee = false;
        Assert.Equal(PnL.CloseAt(22, -20, 2.04m) + PnL.CloseAt(-24, 10, 3.45m), w.CashOutValue(), 10);
        // Hovering a lay at 2.06 with 12 as the stake: Arsenal winning then pays 32 - 12 × 1.06.
        arsenal.SetStake(12);
        w.MouseMove(Cell(w, arsenal, LadderColumn.Lay, Ticks.IndexOf(2.06m)));
        Assert.Equal(19.28m, arsenal.WhatIf);
        w.Close();
    }

    /// Two runners, a matched back of 10 at 2.50 on Over, for the binary hedge.
    sealed class Binary : ILadderSource
    {
        public bool IsLive => false;
        public event Action<List<MmOffer>>? OffersPushed { add { } remove { } }
        public Task<MarketBook> BookAsync(string eventId, string marketId, CancellationToken ct) => Task.FromResult(new MarketBook
        {
            Runners =
            {
                new() { Id = "o", Name = "Over 2.5", Back = { [1.9m] = 100 }, Lay = { [2m] = 100 } },
                new() { Id = "u", Name = "Under 2.5", SortPriority = 1, Back = { [2.2m] = 100 }, Lay = { [2.3m] = 100 } },
            },
        });
        public Task<List<MmOffer>> OffersAsync(CancellationToken ct) => Task.FromResult(new List<MmOffer>
            { new() { Id = "1", MarketId = "m", RunnerId = "o", Side = "back", Odds = 2.5m, Stake = 10, Matched = 10, Status = "matched" } });
        public Task<PlaceResult> PlaceAsync(string e, string m, string r, bool back, decimal odds, decimal stake, bool keep) => throw new NotSupportedException();
        public Task<List<MmOffer>> CancelAsync(IReadOnlyCollection<string> ids) => throw new NotSupportedException();
        public Task<List<PlaceResult>> PlaceManyAsync(string e, string m, IReadOnlyList<(string Runner, bool Back, decimal Odds, decimal Stake)> o, bool keep) => throw new NotSupportedException();
    }

    [AvaloniaFact]
    public async Task Hedge_levels_the_runner_or_crossmatches_the_other_runner_when_that_locks_in_more()
    {
        var s = TestApp.FreshSettings();
        var w = await Open(new Binary());
        var over = Panes(w)[0];
        // Won 15 or lost 10: a lay of 25 / 2 at 2.00 leaves 2.50 either way.
        Assert.Equal(("o", false, 2m, 12.5m), w.HedgeOrder(over)!.Value);
        // A back of 25 / 2.2 on Under leaves 15 - 11.36 = 3.64.
        s.CrossMatchBinary = true;
        Assert.Equal(("u", true, 2.2m, 11.36m), w.HedgeOrder(over)!.Value);
        w.Close();
    }

    [AvaloniaFact]
    public async Task A_click_on_my_stakes_cancels_the_newest_or_all_of_them()
    {
        var s = TestApp.FreshSettings();
        var w = await Open(new DemoLadderSource());
        var arsenal = Panes(w)[0];
        arsenal.SetStake(3);
        int at = Ticks.IndexOf(2.08m);
        // Two more backs at 2.08, where the demo already has one of 5 (its chip on the left of the cell).
        Click(w, Cell(w, arsenal, LadderColumn.Back, at, dx: 50));
        Click(w, Cell(w, arsenal, LadderColumn.Back, at, dx: 50));
        await TestApp.Until(() => arsenal.Mine.Count(o => o.IsUnmatched && o.Odds == 2.08m) == 3);
        var newest = arsenal.Mine.Last(o => o.Odds == 2.08m);
        await w.CancelAtAsync(arsenal, true, 2.08m, 1);
        Assert.Equal(new[] { newest }, arsenal.Mine.Where(o => o.Odds == 2.08m && !o.IsUnmatched));
        s.CancelNewestOnClick = false;
        await w.CancelAtAsync(arsenal, true, 2.08m, 1);
        Assert.DoesNotContain(arsenal.Mine, o => o.IsUnmatched && o.IsBack);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Demo_ladder_places_a_clicked_back_and_cancels_it_from_its_stake_chip()
    {
        TestApp.FreshSettings();
        var w = await Open(new DemoLadderSource());
        var draw = Panes(w)[1];
        // In the default layout the Back column holds the backs.
        Assert.True(w.CurrentLook.HeaderHoldsBacks(LadderColumn.Back));
        draw.SetStake(4);
        int at = Ticks.IndexOf(3.6m);
        // Placed on release, in the cell it was pressed in.
        Click(w, Cell(w, draw, LadderColumn.Back, at, dx: 50));
        await TestApp.Until(() => draw.Mine.Any(o => o.IsUnmatched && o.Odds == 3.6m));
        var placed = draw.Mine.Single(o => o.IsUnmatched && o.Odds == 3.6m);
        Assert.True(placed.IsBack);
        Assert.Equal(4m, placed.Stake);
        // My stake sits in a chip at the left of the back cell: a click there cancels it.
        w.CaptureRenderedFrame();
        Click(w, Cell(w, draw, LadderColumn.Back, at, dx: 6));
        await TestApp.Until(() => !placed.IsUnmatched);
        Assert.Equal("cancelled", placed.Status);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Live_ladder_places_a_crossing_back_that_comes_back_matched_and_moves_the_funds()
    {
        TestApp.FreshSettings();
        var client = new MmClient("exchange.example", "en", null);
        Assert.Equal(SignInOutcome.Success, (await client.SignInAsync("demo", "demo123", null, null)).Outcome);
        var catalog = new MmCatalog(client);
        catalog.Start();
        await catalog.RefreshAsync();
        // A live event, away from football (15 on the stand-in) where it can, as goals suspend the market.
        var ev = catalog.Events.OrderBy(e => !e.IsLive).ThenBy(e => e.SportId == "15").First();
        var market = (await catalog.LoadEventAsync(ev.Id))!.Markets[0];
        var before = (await client.TryFundsAsync())!;
        var w = await Open(new MmLadderSource(client), market.Name, eventId: ev.Id, marketId: market.Id, eventName: ev.Name);
        Assert.True(w.IsLive);
        var p = Panes(w)[0];
        var earlier = p.Mine.Select(o => o.Id).ToHashSet();
        p.SetStake(2);
        // Three ticks under the best back, so a price that moves during the delay still crosses.
        int at = Ticks.IndexOf(p.Runner!.BestBack!.Value) - 3;
        Click(w, Cell(w, p, LadderColumn.Back, at, dx: 50));
        // In play, the offer waits the sport's delay before it matches.
        await TestApp.Until(() => p.Mine.Any(o => !earlier.Contains(o.Id) && o.Matched > 0));
        var placed = Assert.Single(p.Mine, o => !earlier.Contains(o.Id));
        Assert.True(placed.IsBack && placed.Matched == 2m);
        var after = (await client.TryFundsAsync())!;
        Assert.NotEqual(before.Exposure, after.Exposure);
        w.Close();
        catalog.Dispose();
    }
}
