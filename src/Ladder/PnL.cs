using System.Collections.Generic;
using System.Linq;
using CyraVan.App.Provider.Mm;

namespace CyraVan.App.Ladder;

/// <summary>
/// What each outcome is worth if it wins, counting only offers already matched.
/// Matched offers are priced at their average matched odds when known, else at
/// their requested odds.
/// </summary>
public static class PnL
{
    public static Dictionary<string, decimal> IfWins(IEnumerable<string> runnerIds, IEnumerable<MmOffer> offers)
    {
        var ids = runnerIds.ToList();
        // Only listed runners are scored, and a duplicate id throws. An offer on an unlisted
        // runner still counts as a loser for every listed one.
        var pl = ids.ToDictionary(id => id, _ => 0m);

        foreach (var o in offers)
        {
            if (o.Matched <= 0) continue;

            var price = o.AvgMatched is { } a && a > 1 ? a : o.Odds;
            var winProfit = o.Matched * (price - 1m);

            foreach (var id in ids)
            {
                var hit = id == o.RunnerId;
                // Back 20 at 2.10 gives +22 on that runner and -20 on the rest. Lay 10 at 3.40
                // gives -24 on it and +10 on the rest.
                pl[id] += o.IsBack ? (hit ? winProfit : -o.Matched) : (hit ? -winProfit : o.Matched);
            }
        }
        return pl;
    }

    /// <summary>Outcome that is left on both sides after closing at <paramref name="odds"/>.</summary>
    public static decimal CloseAt(decimal ifWin, decimal ifLose, decimal odds)
        => ifLose + (ifWin - ifLose) / odds;

    /// <summary>Stake that levels the win and lose outcomes at <paramref name="odds"/>.</summary>
    public static decimal HedgeStake(decimal ifWin, decimal ifLose, decimal odds)
        => (ifWin - ifLose) / odds;
}
