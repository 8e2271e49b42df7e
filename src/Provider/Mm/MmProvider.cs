using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace CyraVan.App.Provider.Mm;

/// <summary>
/// One runner of a market with its back and lay price ladders.
/// </summary>
public sealed class RunnerBook
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public int SortPriority { get; init; }
    public string Status { get; init; } = "open";
    // price -> liquidity
    public Dictionary<decimal, decimal> Back { get; init; } = new();
    public Dictionary<decimal, decimal> Lay { get; init; } = new();
    public decimal? Ltp { get; init; }
    public decimal Volume { get; init; }

    /// <summary>
    /// Best back is the highest price offered and best lay the lowest; both are null on an empty
    /// ladder.
    /// </summary>
    public decimal? BestBack => Back.Count == 0 ? null : Back.Keys.Max();
    public decimal? BestLay => Lay.Count == 0 ? null : Lay.Keys.Min();
}

public sealed class MarketBook
{
    public string Id { get; init; } = "";
    public string EventId { get; init; } = "";
    public string EventName { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Defaults to "open", so a book built without a status counts as open; IsOpen ignores case.
    /// </summary>
    public string Status { get; init; } = "open";
    public bool InPlay { get; init; }
    public decimal Volume { get; init; }
    public int InPlayDelayMs { get; init; }
    public List<RunnerBook> Runners { get; init; } = new();
    public MatchTimeline? Timeline { get; init; }

    public bool IsOpen => Status.Equals("open", StringComparison.OrdinalIgnoreCase);
}

public sealed class MmOffer
{
    public string Id { get; set; } = "";
    public string EventId { get; set; } = "";
    public string MarketId { get; set; } = "";
    public string RunnerId { get; set; } = "";
    public string Side { get; set; } = "back";
    public decimal Odds { get; set; }
    public decimal Stake { get; set; }
    /// <summary>
    /// Remaining above 0 keeps an offer unmatched until its status turns final.
    /// </summary>
    public decimal Remaining { get; set; }
    public decimal Matched { get; set; }
    public decimal? AvgMatched { get; set; }
    public string Status { get; set; } = "";
    public int? Delay { get; set; }
    public DateTime? CreatedAt { get; set; }
    public string? Error { get; set; }

    public bool IsBack => Side.Equals("back", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Compared case-sensitively, unlike IsBack.
    /// </summary>
    public bool IsSending => Status == "sending";

    /// <summary>
    /// When this client sent it, so the delay countdown starts from that
    /// instant; without it the countdown starts from now.
    /// </summary>
    public DateTime? PendingSince { get; set; }

    /// <summary>
    /// Seconds left on the in-play delay, rounded up and never below 0. An offer's own positive
    /// Delay wins over the fallback; e.g. Delay 5 sent 1.2 s ago gives 4. Null unless pending or
    /// delayed with a positive delay.
    /// </summary>
    public int? DelayLeft(int fallbackSeconds)
    {
        if (!IsPending) return null;
        int delay = (Delay is > 0 ? Delay.Value : fallbackSeconds);
        if (delay <= 0) return null;
        var start = PendingSince ?? DateTime.UtcNow;
        return Math.Max(0, (int)Math.Ceiling(delay - (DateTime.UtcNow - start).TotalSeconds));
    }
    // Final feed statuses.
    public bool IsDead => Status is "cancelled" or "failed" or "flushed" or "voided";
    /// <summary>
    /// A voided offer also counts as dead.
    /// </summary>
    public bool IsVoided => Status == "voided";
    public bool IsPending => Status is "pending" or "delayed";
    // Not final and with stake still remaining.
    public bool IsUnmatched => !IsDead && Remaining > 0;
}

/// <summary>
/// Result of placing an offer, reduced to what the screens need.
/// </summary>
public sealed record PlaceResult(bool Ok, MmOffer? Offer, string? Error);
