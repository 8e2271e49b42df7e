using System.Text.Json;
using System.Text.Json.Serialization;
using CyraVan.App.Provider.Mm;

namespace CyraVan.App.Ladder;

/// <summary>A profile is a named look-and-behaviour — the appearance, the wager amount, and
/// the switches that say how a bet is confirmed, how a hedge disposes of what it replaces and
/// what closing a window warns about.</summary>
public sealed class Profile : IProfile
{
    public string Name { get; set; } = "";
    public LadderStyle Ladder { get; set; } = new();
    public decimal LadderStake { get; set; } = 1m;
    public bool PlaceOnRelease { get; set; } = true;
    public bool AutoCentreOnLeave { get; set; } = true;
    public bool ConfirmBets { get; set; }
    public bool CancelOnHedge { get; set; }
    public bool CountClosingFee { get; set; } = true;
    public bool CancelNewestOnClick { get; set; } = true;
    public bool WarnCloseNotHedged { get; set; }
    public bool WarnCloseUnmatched { get; set; }
    public bool CrossMatchBinary { get; set; }
    public bool CancelKeysWholeLadder { get; set; }
    public bool BrushWithoutKey { get; set; }
    /// <summary>A user's shortcuts, stored as {action: chord}.</summary>
    public Dictionary<string, string> Shortcuts { get; set; } = new();
}

/// <summary>Picks an auto-built row's profile by its contract's kind and sport, "*" matching
/// anything.</summary>
public sealed class AutoProfileRule
{
    public string Sport { get; set; } = "*";
    public string Kind { get; set; } = "*";
    /// <summary>A profile's name.</summary>
    public string Profile { get; set; } = "";

    /// <summary>The sport goes by the catalog's key (<see cref="CyraVan.App.Catalog.Sport.NameKey"/>), so "football"
    /// also matches the exchange's "soccer".</summary>
    public bool Matches(string? sportKey, string kind) =>
        (Sport == "*" || sportKey != null && MmCatalog.SportKey(Sport) == sportKey) && (Kind == "*" || Kind == kind);

    /// <summary>The kind a market's name tells: "Over/Under 2.5 Goals" and "Total Points" are
    /// OverUnder, "Match Odds" and "Moneyline" Outcomes; anything unknown is Other.</summary>
    public static string KindOf(string market) => market.ToLowerInvariant() switch
    {
        var m when m.Contains("correct score") => "CorrectScore",
        var m when m.Contains("handicap") => "Handicap",
        var m when m.Contains("over/under") || m.Contains("total") => "OverUnder",
        var m when m.Contains("match odds") || m.Contains("moneyline") || m.Contains("winner") || m.Contains("1x2") => "Outcomes",
        _ => "Other",
    };
}

/// <summary>Profiles as JSON, and as one-line codes for copying from one machine to another.</summary>
public static class ProfileBook
{
    /// <summary>
    /// Read matches this prefix exactly, case included.
    /// </summary>
    private const string CodePrefix = "velvavo-profile:";
    /// <summary>
    /// Indented output is for ToJson only. ToCode uses default, compact options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Copies what a profile holds out of the given source, under the given name.</summary>
    public static Profile Snapshot(IProfile source, string name) => new()
    {
        Name = name,
        Ladder = source.Ladder.Clone(),
        LadderStake = source.LadderStake,
        PlaceOnRelease = source.PlaceOnRelease,
        AutoCentreOnLeave = source.AutoCentreOnLeave,
        ConfirmBets = source.ConfirmBets,
        CancelOnHedge = source.CancelOnHedge,
        CountClosingFee = source.CountClosingFee,
        CancelNewestOnClick = source.CancelNewestOnClick,
        WarnCloseNotHedged = source.WarnCloseNotHedged,
        WarnCloseUnmatched = source.WarnCloseUnmatched,
        CrossMatchBinary = source.CrossMatchBinary,
        CancelKeysWholeLadder = source.CancelKeysWholeLadder,
        BrushWithoutKey = source.BrushWithoutKey,
        Shortcuts = new Dictionary<string, string>(source.Shortcuts),
    };

    /// <summary>
    /// Names match case-insensitively. The first match is returned, or null when none matches.
    /// </summary>
    public static Profile Find(IEnumerable<Profile> profiles, string name) =>
        profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The name as typed, if nothing else holds it — else the first one counting up from
    /// it that is free. The main settings' name always counts as taken.</summary>
    public static string UniqueName(IEnumerable<Profile> profiles, string wanted, string mainName)
    {
        // Listed once, because Taken searches it again for every candidate.
        var taken = profiles.ToList();
        bool Taken(string n) => Find(taken, n) != null
            || string.Equals(n, mainName, StringComparison.OrdinalIgnoreCase);
        // A blank name becomes "Perfil", and any other is trimmed. For example, if "Main" and
        // "Main 2" are taken, the result is "Main 3".
        wanted = string.IsNullOrWhiteSpace(wanted) ? "Perfil" : wanted.Trim();
        if (!Taken(wanted)) return wanted;
        for (int n = 2; ; n++)
            if (!Taken($"{wanted} {n}")) return $"{wanted} {n}";
    }

    public static string ToJson(Profile p) => JsonSerializer.Serialize(p, Json);

    /// <summary>A profile as one line of text that carries its name, whatever characters the
    /// name holds. The prefix is what Read looks for.</summary>
    public static string ToCode(Profile p) =>
        CodePrefix + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(p)));

    /// <summary>Null when the text is not a profile — so the caller can keep what it had.</summary>
    public static Profile Read(string text)
    {
        text = text.Trim();
        try
        {
            // Text without the prefix is read as plain JSON, so ToJson output reads back too.
            if (text.StartsWith(CodePrefix, StringComparison.Ordinal))
                text = System.Text.Encoding.UTF8.GetString(
                    Convert.FromBase64String(text[CodePrefix.Length..].Trim()));
            var p = JsonSerializer.Deserialize<Profile>(text);
            // JSON "null", a null Ladder or a blank name is rejected like text that did not parse.
            return p is not null && p.Ladder is not null && !string.IsNullOrWhiteSpace(p.Name) ? p : null;
        }
        catch (Exception e) when (e is JsonException or FormatException or NotSupportedException) { return null; }
    }
}
