namespace CyraVan.App.Catalog;

/// <summary>One event (match) with its sport, competition, score, live state and markets;
/// <c>MarketsComplete</c> tells whether the market list is the full one.</summary>
public sealed record EventInfo(string Id,
    string SportId,
    string CompetitionId,
    string Name,
    System.DateTime StartUtc,
    bool IsLive,
    string? Score,
    System.Collections.Generic.IReadOnlyList<MarketInfo> Markets,
    bool MarketsComplete = true);
