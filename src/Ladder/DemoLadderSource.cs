/*
 * Serves one fixed three-runner market from memory. Seeded random generators rebuild the depth
 * around each runner's fair odds on every BookAsync call and let traded volume grow call by call.
 * Offers live in one list that the place, cancel and read methods share. Pushes never fire, so
 * callers must poll OffersAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyraVan.App.Provider.Mm;

namespace CyraVan.App.Ladder;

/// <summary>Synthetic, in-memory. No network, no disk. Arsenal v Liverpool.</summary>
public sealed class DemoLadderSource : ILadderSource
{
    /// <summary>
    /// The fixed seed makes the depth jitter repeat identically from run to run.
    /// </summary>
    private readonly Random _rnd = new(11);
    /// <summary>
    /// Trades at the fair price, drawn apart from the depth so its sequence stays the same: each
    /// call adds to every runner's volume, which the graph and the volume column record.
    /// </summary>
    private readonly Random _trades = new(5);
    /// <summary>
    /// Extra volume per runner, indexed by position in _runners, so its length must equal the
    /// runner count.
    /// </summary>
    private readonly decimal[] _traded = new decimal[3];
    /// <summary>
    /// PlaceAsync appends, CancelAsync changes entries in place, and OffersAsync returns new lists
    /// holding these same offer objects.
    /// </summary>
    private readonly List<MmOffer> _offers = new();
    private int _id;

    // Fair odds per runner; the ladder depth is centred on them.
    private readonly (string id, string name, decimal fair)[] _runners =
    {
        ("r1", "Arsenal", 2.04m),
        ("r2", "The Draw", 3.45m),
        ("r3", "Liverpool", 3.9m),
    };

    public DemoLadderSource()
    {
        // Starting offers give the P/L and my-offer columns data at once: matched and open offers
        // on Arsenal and a matched lay on the draw.
        _offers.Add(new MmOffer { Id = "d1", MarketId = "m", RunnerId = "r1", Side = "back", Odds = 2.10m, Stake = 20m, Matched = 20m, AvgMatched = 2.10m, Status = "matched" });
        _offers.Add(new MmOffer { Id = "d2", MarketId = "m", RunnerId = "r1", Side = "back", Odds = 2.08m, Stake = 5m, Remaining = 5m, Status = "open" });
        _offers.Add(new MmOffer { Id = "d3", MarketId = "m", RunnerId = "r1", Side = "lay", Odds = 1.98m, Stake = 4m, Remaining = 4m, Status = "open" });
        _offers.Add(new MmOffer { Id = "d4", MarketId = "m", RunnerId = "r2", Side = "lay", Odds = 3.40m, Stake = 10m, Matched = 10m, AvgMatched = 3.40m, Status = "matched" });
    }

    public bool IsLive => false;
    /// <summary>
    /// Subscriptions are discarded, so this event never fires.
    /// </summary>
    public event Action<List<MmOffer>>? OffersPushed { add { } remove { } }

    public Task<MarketBook> BookAsync(string eventId, string marketId, CancellationToken ct)
    {
        var runners = _runners.Select((r, i) =>
        {
            // Fair prices sit on the tick ladder, so this is an exact hit; Arsenal's 2.04 is index
            // 101.
            var at = Ticks.IndexOf(r.fair);

            // Depth decays away from the fair price, with jitter so the ladder
            // doesn't look machine-made.
            var back = new Dictionary<decimal, decimal>();
            var lay = new Dictionary<decimal, decimal>();
            // Nine levels each side, back from the fair tick down and lay from one tick above it:
            // Arsenal gets backs 2.04 to 1.94 across the band change at 2 and lays 2.06 to 2.22.
            // Back size is 2000 plus up to 249 at k=0, and falls to about 578 plus jitter at k=8.
            for (var k = 0; k < 9; k++)
            {
                back[Ticks.All[at - k]] = Math.Round(400m + 1600m / (1 + k) + _rnd.Next(0, 250), 0);
                lay[Ticks.All[at + 1 + k]] = Math.Round(350m + 1500m / (1 + k) + _rnd.Next(0, 250), 0);
            }

            // Adds 0 to 299 per call, so volume only grows between polls, on top of a base of
            // 52,000, 43,000 and 34,000.
            _traded[i] += _trades.Next(0, 300);
            return new RunnerBook { Id = r.id, Name = r.name, SortPriority = i, Ltp = r.fair, Volume = 52_000 - i * 9_000 + _traded[i], Back = back, Lay = lay };
        }).ToList();

        return Task.FromResult(new MarketBook { Id = marketId, EventId = eventId, EventName = "Arsenal v Liverpool", Name = "Match Odds", Volume = 143_250m, Runners = runners });
    }

    public Task<List<MmOffer>> OffersAsync(CancellationToken ct) => Task.FromResult(_offers.ToList());

    public Task<PlaceResult> PlaceAsync(string eventId, string marketId, string runnerId, bool back, decimal odds, decimal stake, bool keepInPlay)
    {
        // Always accepted; the offer rests open with its full stake and never matches.
        var offer = new MmOffer { Id = "demo" + ++_id, EventId = eventId, MarketId = marketId, RunnerId = runnerId, Side = back ? "back" : "lay", Odds = odds, Stake = stake, Remaining = stake, Status = "open" };
        _offers.Add(offer);
        return Task.FromResult(new PlaceResult(true, offer, null));
    }

    public async Task<List<PlaceResult>> PlaceManyAsync(string eventId, string marketId,
        IReadOnlyList<(string Runner, bool Back, decimal Odds, decimal Stake)> orders, bool keepInPlay)
    {
        var results = new List<PlaceResult>();
        // Awaited one at a time, so results follow the order of orders.
        foreach (var x in orders) results.Add(await PlaceAsync(eventId, marketId, x.Runner, x.Back, x.Odds, x.Stake, keepInPlay));
        return results;
    }

    public Task<List<MmOffer>> CancelAsync(IReadOnlyCollection<string> ids)
    {
        // Unknown ids are skipped; a partly matched offer keeps status matched and only loses its
        // remainder.
        foreach (var o in _offers.Where(o => ids.Contains(o.Id)))
        {
            o.Remaining = 0;
            o.Status = o.Matched > 0 ? "matched" : "cancelled";
        }
        return Task.FromResult(_offers.Where(o => ids.Contains(o.Id)).ToList());
    }
}
