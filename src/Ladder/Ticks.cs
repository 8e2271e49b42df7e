using System.Collections.Generic;
using System.Globalization;

namespace CyraVan.App.Ladder;

/// <summary>
/// Betfair price ladder. Bands: up to 2 step 0.01, 2–3 step 0.02, 3–4 step 0.05,
/// 4–6 step 0.1, 6–10 step 0.2, 10–20 step 0.5, 20–30 step 1, 30–50 step 2,
/// 50–100 step 5, 100–1000 step 10.
/// </summary>
public static class Ticks
{
    private static readonly (decimal upTo, decimal step)[] Bands =
    {
        (2, 0.01m), (3, 0.02m), (4, 0.05m), (6, 0.1m), (10, 0.2m),
        (20, 0.5m), (30, 1m), (50, 2m), (100, 5m), (1000, 10m),
    };

    private static decimal[] Build()
    {
        var list = new List<decimal>();
        var price = 1.01m;
        foreach (var (upTo, step) in Bands)
        {
            // Decimal keeps every step exact, so each band ends exactly on its bound and the next
            // band starts there. A step that does not divide its band would put every later price
            // off the grid.
            while (price < upTo) { list.Add(price); price += step; }
        }
        // The last band stops before 1000, so the top price is added here.
        list.Add(1000m);
        return list.ToArray();
    }

    /// <summary>All 350 prices, 1.01 … 1000, ascending, Betfair-exact.</summary>
    public static readonly decimal[] All = Build();

    /// <summary>Index of <paramref name="odds"/>, snapped to the tick ladder.</summary>
    public static int IndexOf(decimal odds)
    {
        var idx = System.Array.BinarySearch(All, odds);
        if (idx >= 0) return idx;
        idx = ~idx;                       // insertion point
        if (idx <= 0) return 0;
        if (idx >= All.Length) return All.Length - 1;
        // A value exactly halfway snaps to the lower tick: 2.01 gives 2.00, not 2.02.
        return odds - All[idx - 1] <= All[idx] - odds ? idx - 1 : idx;
    }

    public static string Text(decimal odds) =>
        odds.ToString(odds >= 100 ? "0" : odds >= 10 ? "0.0#" : "0.00", CultureInfo.InvariantCulture);
}
