using System;
using System.Collections.Generic;
using System.Linq;

namespace CyraVan.App.Infrastructure;

/// <summary>What a logged request was.</summary>
public enum RequestKind { Order, Cancel, Balance, Ping }

/// <summary>How a latency reads: good, attention, bad (or nothing yet).</summary>
public enum LatencyGrade { None, Good, Attention, Bad }

/// <summary>One logged request: kind, when it ended, HTTP status or error, and its round trip.</summary>
public sealed record RequestEntry(RequestKind Kind, DateTime At, int? Status, string? Error, double Ms)
{
    public bool Ok => Error is null && Status is >= 200 and < 300;
}

/// <summary>One measurement on the rolling line.</summary>
public readonly record struct LatencyPoint(DateTime At, double Ms);

/// <summary>The headline numbers of a series over its window, and the line to draw.</summary>
public sealed record LatencyStats(double? Last, double? Median, double? P95, double? Worst, LatencyPoint[] Line);

/// <summary>Measurements of one transport over the last 5 minutes. Heavy series (REST ping) grade leniently.</summary>
public sealed class LatencySeries(bool heavy = false)
{
    static readonly TimeSpan Window = TimeSpan.FromMinutes(5);
    readonly List<LatencyPoint> _points = new();

    public bool Heavy { get; } = heavy;

    public double? Last { get { lock (_points) return _points.Count > 0 ? _points[^1].Ms : null; } }

    public void Add(double ms)
    {
        lock (_points)
        {
            _points.Add(new LatencyPoint(DateTime.UtcNow, ms));
            _points.RemoveAll(p => DateTime.UtcNow - p.At > Window);
        }
    }

    public LatencyStats Stats()
    {
        LatencyPoint[] line;
        lock (_points) line = _points.Where(p => DateTime.UtcNow - p.At <= Window).ToArray();
        if (line.Length == 0) return new LatencyStats(null, null, null, null, line);
        var sorted = line.Select(p => p.Ms).OrderBy(x => x).ToArray();
        double Percentile(double q) => sorted[Math.Clamp((int)Math.Ceiling(q * sorted.Length) - 1, 0, sorted.Length - 1)];
        return new LatencyStats(line[^1].Ms, Percentile(0.5), Percentile(0.95), sorted[^1], line);
    }
}

/// <summary>Latência à exchange: as séries por transporte e o registo dos últimos pedidos por tipo.</summary>
public static class Latency
{
    const int Kept = 50;
    static readonly Dictionary<RequestKind, List<RequestEntry>> Requests = new();

    public static LatencySeries Ws { get; } = new();
    public static LatencySeries Rest { get; } = new(heavy: true);
    public static LatencySeries Place { get; } = new();
    public static LatencySeries Cancel { get; } = new();

    public static bool WsConnected { get; set; }
    public static string WsState { get; set; } = "";
    public static string RestEndpoint { get; set; } = "";
    public static string WsEndpoint { get; set; } = "";

    public static void AddRequest(RequestEntry e)
    {
        lock (Requests)
        {
            if (!Requests.TryGetValue(e.Kind, out var list)) Requests[e.Kind] = list = new();
            list.Insert(0, e);
            if (list.Count > Kept) list.RemoveAt(list.Count - 1);
        }
    }

    /// <summary>The kind's requests, newest first.</summary>
    public static IReadOnlyList<RequestEntry> LastRequests(RequestKind kind)
    {
        lock (Requests) return Requests.TryGetValue(kind, out var list) ? list.ToList() : new List<RequestEntry>();
    }

    /// <summary>Whole milliseconds, or a dash with nothing measured.</summary>
    public static string Ms(double? ms) => ms is { } v ? Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "–";

    public static LatencyGrade Grade(double? ms, bool heavy) => ms switch
    {
        null => LatencyGrade.None,
        { } v when v < (heavy ? 300 : 120) => LatencyGrade.Good,
        { } v when v < (heavy ? 800 : 300) => LatencyGrade.Attention,
        _ => LatencyGrade.Bad,
    };

    /// <summary>The theme brush for a grade.</summary>
    public static string GradeBrushKey(LatencyGrade g) => g switch
    {
        LatencyGrade.Good => "Bp.Ok",
        LatencyGrade.Attention => "Bp.Warn",
        LatencyGrade.Bad => "Bp.Live",
        _ => "Bp.Muted",
    };
}
