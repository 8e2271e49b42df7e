/*
 * Hands every ladder request straight to the session's MmClient, adding no checks or caching, so
 * results and failures are the client's own.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyraVan.App.Provider.Mm;

namespace CyraVan.App.Ladder;

/// <summary>Real MM backend.</summary>
public sealed class MmLadderSource(MmClient client) : ILadderSource
{
    /// <summary>
    /// Marks this source as backed by a live account.
    /// </summary>
    public bool IsLive => true;
    /// <summary>The session's client, for what the ladder asks the account itself (the bankroll panel).</summary>
    public MmClient Client => client;
    /// <summary>
    /// Handlers are attached directly to the client's event, so removing one needs the same
    /// delegate instance that was added.
    /// </summary>
    public event Action<List<MmOffer>>? OffersPushed
    {
        add => client.OffersPushed += value; remove => client.OffersPushed -= value;
    }
    public Task<MarketBook> BookAsync(string eventId, string marketId, CancellationToken ct) => client.GetMarketBookAsync(eventId, marketId, ct);
    public Task<List<MmOffer>> OffersAsync(CancellationToken ct) => client.GetOffersAsync(ct);
    public Task<PlaceResult> PlaceAsync(string eventId, string marketId, string runnerId, bool back, decimal odds, decimal stake, bool keepInPlay)
        => client.PlaceOfferAsync(eventId, marketId, runnerId, back, odds, stake, keepInPlay);
    public Task<List<MmOffer>> CancelAsync(IReadOnlyCollection<string> ids) => client.CancelOffersAsync(ids);
    /// <summary>
    /// The unnamed tuple elements match the interface by position: runner, back flag, odds, stake.
    /// </summary>
    public Task<List<PlaceResult>> PlaceManyAsync(string eventId, string marketId, IReadOnlyList<(string, bool, decimal, decimal)> orders, bool keepInPlay)
        => client.PlaceOffersAsync(eventId, marketId, orders, keepInPlay);
}
