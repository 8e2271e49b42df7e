using System.Globalization;
using System.Text.Json.Nodes;

namespace CyraVan.App.Provider.Mm;

// Helpers de acesso ao JSON cru do Matchmarket
public static class MmJson
{
    /// <summary>
    /// An object yields its property values and an array its elements, with null entries skipped. A
    /// null or scalar node yields nothing, so callers can iterate without checking for null first.
    /// </summary>
    public static IEnumerable<JsonNode> Items(JsonNode? node) => node switch
    {
        JsonObject o => o.Select(kv => kv.Value).OfType<JsonNode>(),
        JsonArray a => a.OfType<JsonNode>(),
        _ => []
    };

    /// <summary>
    /// A missing node gives "" instead of null. A scalar gives its raw text.
    /// </summary>
    public static string Str(JsonNode? n) => n?.ToString() ?? "";

    // ids iguais ou com o mesmo valor numérico (0201860 / 201860) são a mesma seleção
    public static bool SameId(string a, string b) => a == b
        || (long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var x)
            && long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out var y) && x == y);

    /// <summary>
    /// A missing or unparseable value becomes 0. Parsing is invariant, so "2,5" fails and gives 0,
    /// while the exponent form "1.5e1" gives 15.
    /// </summary>
    public static decimal Dec(JsonNode? n)
        => n is not null && decimal.TryParse(n.ToString(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// Keeps "absent" (null) apart from a real zero, so the caller can fall back to another field.
    /// </summary>
    public static decimal? DecOrNull(JsonNode? n)
        => n is not null && decimal.TryParse(n.ToString(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : null;

    // Preços de um lado: odds → volume disponível na cotação
    static Dictionary<decimal, decimal> Prices(JsonNode? node)
    {
        var d = new Dictionary<decimal, decimal>();
        foreach (var p in Items(node))
        {
            // "decimalOdds" wins. "odds" is read only when the first field is missing or does not
            // parse.
            var odds = DecOrNull(p["decimalOdds"]) ?? DecOrNull(p["odds"]);
            var amount = Dec(p["availableAmount"]);
            // Levels with odds of 1 or less, or with no volume, are dropped. Repeated odds are
            // summed: two entries at 2.5 with 10 and 5 give 15.
            if (odds is > 1 && amount > 0)
                d[odds.Value] = d.GetValueOrDefault(odds.Value) + amount;
        }
        return d;
    }

    // Mercado do detalhe do evento
    public static MarketBook? Book(JsonNode? ev, string marketId)
    {
        if (ev is not JsonObject obj) return null;
        // Ids are compared exactly here, not with SameId, so "0201860" does not match "201860".
        var market = Items(obj["markets"]).FirstOrDefault(x => Str(x["id"]) == marketId);
        if (market is null) return null;
        var runners = Items(market["runners"])
            .Select(r => new RunnerBook
            {
                Id = Str(r["id"]),
                Name = Str(r["name"]),
                Status = Str(r["status"]) is { Length: > 0 } st ? st : "open",
                SortPriority = (int)Dec(r["sortPriority"]),
                Ltp = DecOrNull(r["lastMatchedOdds"]) is > 1 and var l ? l : null,
                Volume = Dec(r["volume"]),
                Back = Prices(r["backPrices"]),
                Lay = Prices(r["layPrices"])
            })
            // ordem oficial da casa: favoritos (sortPriority) primeiro,
            // empates segundo o nome
            .OrderBy(r => r.SortPriority)
            .ThenBy(r => r.Name, StringComparer.CurrentCulture)
            .ToList();
        // InPlay is set only when either flag is JSON true. A string such as "true" does not
        // count.
        return new MarketBook
        {
            Id = marketId,
            EventId = Str(obj["id"]),
            EventName = Str(obj["name"]),
            Name = Str(market["name"]),
            Status = Str(market["status"]) is { Length: > 0 } status ? status : "open",
            // «ao vivo» próprio do mercado; cai para o do evento
            InPlay = market["inRunningFlag"] is { } marketFlag && marketFlag.GetValueKind() == System.Text.Json.JsonValueKind.True
                || obj["inRunningFlag"] is { } eventFlag && eventFlag.GetValueKind() == System.Text.Json.JsonValueKind.True,
            Volume = Dec(market["volume"]),
            InPlayDelayMs = (int)Dec(market["inPlayDelayMs"]),
            Runners = runners,
            Timeline = MatchTimeline.Parse(obj["timeline"])
        };
    }

    // Aposta do histórico do cliente
    public static MmOffer Offer(JsonNode o)
    {
        // Odds of zero or missing fall back to "decimalOdds". CreatedAt is null when the date does
        // not parse.
        var odds = Dec(o["odds"]);
        var offer = new MmOffer
        {
            Id = Str(o["id"]),
            EventId = Str(o["eventId"]),
            MarketId = Str(o["marketId"]),
            RunnerId = Str(o["runnerId"]),
            Side = Str(o["side"]).ToLowerInvariant(),
            Odds = odds > 0 ? odds : Dec(o["decimalOdds"]),
            Stake = Dec(o["stake"]),
            Remaining = Dec(o["remaining"]),
            Matched = Dec(o["stakeMatched"]),
            AvgMatched = DecOrNull(o["avgDecimalOddsMatched"]),
            Status = Str(o["status"]).ToLowerInvariant(),
            Delay = o["delay"] is { } d ? (int)Dec(d) : null,
            CreatedAt = DateTime.TryParse(Str(o["createdAt"]), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out var at) ? at : null
        };

        // Por que a casa recusou a aposta, em palavras ("O valor minimo aceite
        // para esta aposta é 2.0") — fica null quando a aposta não foi recusada.
        // Pela API, o motivo vem em errors[].messages[]
        foreach (var erro in Items(o["errors"]))
            foreach (var msg in Items(erro["messages"]))
            {
                // Only the first non-empty message is kept. The break leaves only the inner loop,
                // but ??= stops later errors from overwriting it.
                var t = Str(msg);
                if (t.Length > 0)
                {
                    offer.Error ??= t;
                    break;
                }
            }

        // aposta anulada: nada casado nem pendente
        if (offer.IsVoided)
        {
            // A voided bet overrides whatever amounts the JSON carried.
            offer.Matched = 0m;
            offer.Remaining = 0m;
            offer.AvgMatched = null;
        }
        return offer;
    }
}
