using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace CyraVan.App.Provider.Mm;

/// <summary>
/// One scoring/card/substitution event used for the pitch overlay.
/// </summary>
public sealed record MatchIncident(
    string Id,
    int Minute,
    bool IsHome,
    IncidentKind Kind,
    string? TeamName,
    string RawType);

/// <summary>
/// Live in-play info for one event, from the feed's `in-play` block: team names,
/// running tallies, half-time score, match clock, period and incidents.
/// </summary>
public sealed class MatchTimeline
{
    public string? HomeName { get; init; }
    public string? AwayName { get; init; }
    // Running per-team tallies from the feed's score block. Optional because older
    // feed captures and partial score blocks may omit one or more fields.
    public int HomeYellow { get; init; }
    public int HomeRed { get; init; }
    public int HomeCorners { get; init; }
    public int AwayYellow { get; init; }
    public int AwayRed { get; init; }
    public int AwayCorners { get; init; }

    public string? HomeHalfTimeScore { get; init; }
    public string? AwayHalfTimeScore { get; init; }

    // "FirstHalf", "HalfTime", "SecondHalf".
    public string? MatchStatus { get; init; }

    // `elapsedRegularTime`, whole minutes of regular time so far, plus `timeElapsed`,
    // which runs on past them. The difference is kept as `AddedMinute` (stoppage
    // time), so the UI can print "45+2" instead of "47".
    public int Minute { get; init; }
    /// <summary>
    /// Never negative: elapsedRegularTime 45 with timeElapsed 47 gives 2, and it is 0 whenever
    /// timeElapsed is not ahead.
    /// </summary>
    public int AddedMinute { get; init; }

    /// <summary> True while the feed reports half-time. </summary>
    public bool IsHalfTime => MatchStatus is { } s
        && (s.Equals("FirstHalfEnd", System.StringComparison.OrdinalIgnoreCase)
            || s.Equals("HT", System.StringComparison.OrdinalIgnoreCase)
            || s.Equals("HalfTime", System.StringComparison.OrdinalIgnoreCase)
            || s.Equals("HALF_TIME", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Second period: the match clock is past 45 minutes, or the status starts
    /// with "SecondHalf".
    /// </summary>
    public bool IsSecondHalf => !IsHalfTime
        && (Minute > 45
            || (MatchStatus?.StartsWith("SecondHalf", System.StringComparison.OrdinalIgnoreCase) ?? false));

    /// <summary>
    /// Half-time score as "home-away", or null unless both sides have one.
    /// </summary>
    public string? HalfTimeScore => HomeHalfTimeScore is { Length: > 0 } h
        && AwayHalfTimeScore is { Length: > 0 } a ? $"{h}-{a}" : null;

    /// <summary>
    /// Cheap fingerprint so the UI can skip a redraw when nothing changed. The
    /// clock and period are inside it, so it moves on every real tick and on
    /// half-time even with the scoreboard steady.
    /// </summary>
    public string Signature =>
        $"{HomeName}|{AwayName}|{HomeYellow}/{HomeRed}/{HomeCorners}|{AwayYellow}/{AwayRed}/{AwayCorners}|{HalfTimeScore}|{MatchStatus}|{Minute}+{AddedMinute}|{Incidents.Count}|{(Incidents.Count > 0 ? Incidents[^1].Id : "")}";

    /// <summary> `updateDetails`, sorted by match minute. </summary>
    public IReadOnlyList<MatchIncident> Incidents { get; init; } = System.Array.Empty<MatchIncident>();

    /// <summary>
    /// Decodes the feed's `in-play` block: `score.home` and `away` carry the
    /// cumulative tallies this state exposes, `updateDetails` the goals and cards
    /// as they happen, `elapsedRegularTime` the clock. Null where the node is not
    /// an object, or holds no incidents, no home score and no clock.
    /// </summary>
    public static MatchTimeline? Parse(JsonNode node)
    {
        if (node is not JsonObject root) return null;
        var home = root["score"]?["home"] as JsonObject;
        var away = root["score"]?["away"] as JsonObject;
        var rawIncidents = root["updateDetails"] as JsonArray;
        // Only the incident list, the home score object or the clock keeps the block; a block
        // carrying just the away side or just a status yields null.
        if (rawIncidents is null && home is null && Int(root["elapsedRegularTime"]) is null) return null;

        var incidents = new List<MatchIncident>();
        // Counts object entries only and advances before the minute check, so a dropped entry
        // still uses its number and fallback ids follow feed position.
        int ord = 0;
        foreach (var it in rawIncidents ?? new JsonArray())
        {
            if (it is not JsonObject o) continue;
            ord++;
            // The regular-time minute is preferred; matchTime is used only when it is absent or
            // not an integer.
            int? min = Int(o["elapsedRegularTime"]) ?? Int(o["matchTime"]);
            if (min is null) continue;                                   // can't place it on the track
            string tSide = MmJson.Str(o["team"]);                       // "home" | "away"
            string type = MmJson.Str(o["type"]).ToUpperInvariant();     // GOAL | CARD | SISO | …
            string upd = MmJson.Str(o["updateType"]).ToUpperInvariant(); // GOAL | CS | OG | …
            // A card counts as red only for updateType RC, Y2C, YRC or R; any other card,
            // including one with no updateType, is yellow.
            IncidentKind kind = type switch
            {
                "GOAL" => IncidentKind.Goal,
                "CARD" => (upd == "RC" || upd == "Y2C" || upd == "YRC" || upd == "R")
                    ? IncidentKind.RedCard : IncidentKind.YellowCard,
                "SISO" or "SUBSTITUTION" or "SUB" => IncidentKind.Substitution,
                _ => IncidentKind.Other,
            };
            // Without an updateId the id is built from position, e.g. the third entry, a home goal
            // at minute 27, gives "3:27:GOAL:home".
            string id = MmJson.Str(o["updateId"]) is { Length: > 0 } upid
                ? upid : $"{ord}:{min}:{type}:{tSide}";
            // Any team value other than "away", empty included, goes on the home side. RawType
            // reads "CARD/RC", or just "GOAL" when updateType is empty.
            incidents.Add(new MatchIncident(
                id,
                Minute: min.Value,
                IsHome: !tSide.Equals("away", System.StringComparison.OrdinalIgnoreCase),
                Kind: kind,
                TeamName: MmJson.Str(o["teamName"]) is { Length: > 0 } tn ? tn : null,
                RawType: upd.Length == 0 ? type : $"{type}/{upd}"));
        }
        // Kept in match order.
        incidents.Sort((a, b) => a.Minute.CompareTo(b.Minute));

        // A missing or non-integer clock counts as 0, so Minute is 0 and AddedMinute becomes the
        // whole timeElapsed.
        int rawMatchMinute = Int(root["elapsedRegularTime"]) ?? 0;
        int rawClock = Int(root["timeElapsed"]) ?? 0;

        return new MatchTimeline
        {
            HomeName = Text(home?["name"]),
            AwayName = Text(away?["name"]),
            HomeYellow = Int(home?["numberOfYellowCards"]) ?? 0,
            HomeRed = Int(home?["numberOfRedCards"]) ?? 0,
            HomeCorners = Int(home?["numberOfCorners"]) ?? 0,
            AwayYellow = Int(away?["numberOfYellowCards"]) ?? 0,
            AwayRed = Int(away?["numberOfRedCards"]) ?? 0,
            AwayCorners = Int(away?["numberOfCorners"]) ?? 0,
            HomeHalfTimeScore = Text(home?["halfTimeScore"]),
            AwayHalfTimeScore = Text(away?["halfTimeScore"]),
            MatchStatus = Text(root["inPlayMatchStatus"]),
            Minute = rawMatchMinute,
            AddedMinute = rawClock > rawMatchMinute ? rawClock - rawMatchMinute : 0,
            Incidents = incidents,
        };
    }

    /// <summary>
    /// Empty strings become null, so the names and HalfTimeScore treat them as absent.
    /// </summary>
    private static string? Text(JsonNode? n) => MmJson.Str(n) is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Only whole numbers in invariant form parse; "45.5" or text gives null, which callers turn
    /// into 0 or skip.
    /// </summary>
    private static int? Int(JsonNode? n) => n is not null
        && int.TryParse(n.ToString(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : null;

}

/// <summary>The kind of a match incident on the timeline.</summary>
public enum IncidentKind { Goal, YellowCard, RedCard, Substitution, Other }
