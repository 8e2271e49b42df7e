using CyraVan.App.Catalog;
using CyraVan.App.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CyraVan.App.Provider.Mm;

/// <summary>
/// Score and match clock for the in-play events, keyed by event id.
///
/// The exchange's /api/events is asked first for every in-play event; it
/// carries the score at timeline.score.home.score / .away.score and the
/// clock in the timeline. For the events it does not return, the
/// sportsbook's in-play feed is read and its games are matched to the
/// events by the competitor names.
/// </summary>
public static class MmLiveScores
{
    /// <summary>
    /// Used as both chunk size and perPage, so one page covers a whole chunk.
    /// </summary>
    private const int PerRequest = 100;

    /// Latin letters that do not decompose under FormD, folded by hand.
    private static readonly Dictionary<char, string> Fold = new()
    {
        ['ø'] = "o", ['æ'] = "ae", ['œ'] = "oe", ['ß'] = "ss", ['đ'] = "d",
        ['ł'] = "l", ['ı'] = "i", ['þ'] = "th", ['ð'] = "d",
    };

    /// Words too common in club names to tell two clubs apart.
    private static readonly HashSet<string> Common = new()
    {
        "club", "city", "united", "real", "sporting", "athletic",
        "atletico", "deportivo", "women", "reserves",
    };

    /// <summary>
    /// Reads the exchange first, then the sportsbook for the events the
    /// exchange did not return. A failed read is logged and the result keeps
    /// what it already had; only cancellation is passed on.
    /// </summary>
    public static async Task<Dictionary<string, LiveScore>> ReadAsync(
        MmClient client,
        IReadOnlyList<EventInfo> live,
        CancellationToken ct)
    {
        var scores = new Dictionary<string, LiveScore>(StringComparer.Ordinal);
        if (live.Count == 0) return scores;

        // Errors, including timeouts, are logged and swallowed; only cancellation the caller
        // requested propagates.
        try { await FromExchangeAsync(client, live, scores, ct).ConfigureAwait(false); }
        catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
        { Log.Info("SCORES", $"exchange falhou: {e.GetType().Name}: {e.Message}"); }

        // Includes events the exchange returned with neither score nor clock.
        var left = live.Where(e => !scores.ContainsKey(e.Id)).ToList();
        if (left.Count > 0)
        {
            try { await FromSiteAsync(client, left, scores, ct).ConfigureAwait(false); }
            catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
            { Log.Info("SCORES", $"site falhou: {e.GetType().Name}: {e.Message}"); }
        }
        return scores;
    }

    /// <summary>Chunked ids= reads of the exchange's events. timeline.score
    /// holds the goals, the parsed timeline the clock.</summary>
    private static async Task FromExchangeAsync(
        MmClient client,
        IReadOnlyList<EventInfo> live,
        Dictionary<string, LiveScore> result,
        CancellationToken ct)
    {
        // Duplicate ids are removed first; 250 ids become requests of 100, 100 and 50.
        foreach (var group in live.Select(e => e.Id).Distinct().Chunk(PerRequest))
        {
            // Each id is escaped on its own so the commas stay literal separators.
            var ids = string.Join(",", group.Select(x => Uri.EscapeDataString(x)));
            var node = await client.GetExchangeJsonAsync(
                $"/api/events?offset=0&perPage={PerRequest}&ids={ids}", ct).ConfigureAwait(false);

            foreach (var ev in MmJson.Items(node?["events"]).OfType<JsonObject>())
            {
                var tl = MatchTimeline.Parse(ev["timeline"]);
                // Events without a parsable timeline are left for the sportsbook feed.
                if (tl is null) continue;

                var score = ev["timeline"]?["score"];
                var home = MmJson.Str(score?["home"]?["score"]);
                var away = MmJson.Str(score?["away"]?["score"]);

                // Minute 45 with AddedMinute 2 gives total 47, shown as "45+2'".
                var clock = Clock(tl.IsHalfTime, tl.MatchStatus, tl.Minute, tl.Minute + tl.AddedMinute);
                var line = home.Length > 0 && away.Length > 0 ? $"{home}-{away}" : "";
                // An event with neither score nor clock is not stored, so it stays in the
                // sportsbook fallback.
                if (line.Length > 0 || clock.Length > 0)
                    result[MmJson.Str(ev["id"])] = new LiveScore(line, clock);
            }
        }
    }

    /// <summary>Match clock text: "HT" at half time, "FT" when the match is
    /// over, otherwise the minute with any added time ("45+2'").</summary>
    private static string Clock(bool halfTime, string status, int regular, int total)
    {
        // Half time takes precedence over any status text.
        if (halfTime) return "HT";
        status ??= "";
        if (status.Equals("SecondHalfEnd", StringComparison.OrdinalIgnoreCase)
            || status.Equals("FullTime", StringComparison.OrdinalIgnoreCase)
            || status.Equals("Finished", StringComparison.OrdinalIgnoreCase)
            || status.Equals("FT", StringComparison.OrdinalIgnoreCase)) return "FT";
        // A zero or negative minute, including an unparsed one, gives no clock.
        if (regular <= 0) return "";
        // regular 90, total 93 gives "90+3'"; a total not above regular gives just "90'".
        return total > regular ? $"{regular}+{total - regular}'" : $"{regular}'";
    }

    /// <summary>
    /// Sportsbook read for the events the exchange list does not return:
    /// each in-play game carries its score, status and elapsed times, and is
    /// matched to an event by the competitor names.
    /// </summary>
    private static async Task FromSiteAsync(
        MmClient client,
        IReadOnlyList<EventInfo> live,
        Dictionary<string, LiveScore> result,
        CancellationToken ct)
    {
        // Any reply that is not a JSON array adds nothing.
        if (await client.GetSiteJsonAsync(
            "/client/api/jumper/feedSports/inplay-info", ct).ConfigureAwait(false) is not JsonArray games) return;

        var scores = new List<(HashSet<string> Home, HashSet<string> Away, LiveScore ScoreLine)>();
        foreach (var g in games.OfType<JsonObject>())
        {
            if (g["score"] is not JsonObject score) continue;
            var home = score["home"]?["name"]?.ToString() ?? "";
            var away = score["away"]?["name"]?.ToString() ?? "";
            if (home.Length == 0 || away.Length == 0) continue;

            var h = score["home"]?["score"]?.ToString() ?? "";
            var a = score["away"]?["score"]?.ToString() ?? "";
            var status = g["inPlayMatchStatus"]?.ToString() ?? "";
            // A failed parse leaves 0, which gives no clock unless the status says half or full
            // time.
            int.TryParse(g["elapsedRegularTime"]?.ToString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var regular);
            int.TryParse(g["timeElapsed"]?.ToString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var elapsed);
            // && binds before ||: any "HalfTime" status except one containing "Second", or exactly
            // "FirstHalfEnd".
            var ht = status.Contains("HalfTime", StringComparison.OrdinalIgnoreCase)
                  && !status.Contains("Second", StringComparison.OrdinalIgnoreCase)
                || status.Equals("FirstHalfEnd", StringComparison.OrdinalIgnoreCase);
            scores.Add((Words(home), Words(away), new LiveScore(
                h.Length > 0 && a.Length > 0 ? $"{h}-{a}" : "",
                Clock(ht, status, regular, elapsed))));
        }

        foreach (var e in live)
        {
            // Splits at the first separator only; a name with none is skipped.
            var teams = e.Name.Split(new[] { " v ", " vs ", " - " }, 2, StringSplitOptions.TrimEntries);
            if (teams.Length < 2) continue;
            var home = Words(teams[0]);
            var away = Words(teams[1]);
            // The first game in feed order wins; with no match the default tuple gives a null
            // value.
            var (_, _, value) = scores.FirstOrDefault(x => Same(home, x.Home) && Same(away, x.Away));
            if (value is not null) result[e.Id] = value;
        }
    }

    private static HashSet<string> Words(string name)
    {
        var sb = new StringBuilder();
        // Lower-casing then FormD splits accents into separate marks, which are dropped:
        // "Atlético" gives "atletico". "St. Pauli" gives {"st", "pauli"}.
        foreach (var c in name.ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            if (Fold.TryGetValue(c, out var s)) sb.Append(s);
            else sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    }

    /// Equal word sets, or a distinctive word of the first found in the
    /// second: distinctive = at least 4 characters and not one of the
    /// common club words.
    private static bool Same(HashSet<string> a, HashSet<string> b)
    {
        if (a.SetEquals(b)) return true;
        // Only a's words are checked against b. "Bodø/Glimt" gives {"bodo","glimt"} and matches
        // {"fk","bodo","glimt"} through "bodo". "Real Madrid" does not match "Real Sociedad"
        // because "real" is common.
        return a.Any(w => w.Length >= 4 && !Common.Contains(w) && b.Contains(w));
    }
}
