/*
 * Builds an in-memory catalog whose sports, competitions and events are fixed when constructed,
 * with event start times set from the current UTC clock so some events are live and others fall
 * later today or tomorrow. Scores is rebuilt from the live events on every read. RefreshAsync only
 * raises Changed, LoadEventAsync searches the same Events list, and Start and Dispose do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyraVan.App.Catalog;

/// <summary>
/// A believable, fully-offline catalog (Serbian leagues included) so the shell can be
/// exercised without the operator server. Events are generated relative to <c>now</c> so the
/// home sections (starting soon / live now) always have content.
/// </summary>
public sealed class DemoCatalog : ICatalog, IDisposable
{
    public event Action? Changed;
    public event Action? ScoresChanged;

    public bool IsDemo => true;
    public CatalogState State => CatalogState.Ready;

    /// <summary>
    /// Rebuilt on each access, keyed by event id; the clock is whole minutes since start, so an
    /// event begun 52 minutes ago shows "52'", and Math.Max keeps it at "1'" or more for a start
    /// under a minute ago or in the future.
    /// </summary>
    public IReadOnlyDictionary<string, LiveScore> Scores => Events
        .Where(e => e.IsLive && e.Score is not null)
        .ToDictionary(e => e.Id, e => new LiveScore(e.Score!, $"{Math.Max(1, (int)(DateTime.UtcNow - e.StartUtc).TotalMinutes)}'"));

    public IReadOnlyList<Sport> Sports { get; }
    public IReadOnlyList<Competition> Competitions { get; }
    public IReadOnlyList<EventInfo> Events { get; }

    public DemoCatalog()
    {
        Sports = new[]
        {
            new Sport("soccer", "Football", "SportSoccer"),
            new Sport("tennis", "Tennis", "SportTennis"),
            new Sport("basketball", "Basketball", "SportBasketball"),
            new Sport("icehockey", "Ice Hockey", "SportIceHockey"),
        };
        Competitions = new[]
        {
            new Competition("pt1", "soccer", "Liga Portugal", "Portugal"),
            new Competition("en1", "soccer", "Premier League", "England"),
            new Competition("es1", "soccer", "LaLiga", "Spain"),
            new Competition("rs1", "soccer", "Mozzart Bet Superliga", "Serbia"),
            new Competition("atp", "tennis", "ATP Finals", "International"),
            new Competition("wta", "tennis", "WTA Finals", "International"),
            new Competition("nba", "basketball", "NBA", "United States"),
            new Competition("aba", "basketball", "ABA League", "International"),
            new Competition("nhl", "icehockey", "NHL", "United States"),
        };

        // Captured once so every relative start time shares one base; today is midnight UTC, so
        // the fixed-hour fixtures below can already be in the past late in the day.
        var now = DateTime.UtcNow;
        var today = now.Date;
        var list = new List<EventInfo>();
        // Shared by both local helpers and incremented before use, so ids run e1, e2, … without
        // repeats, which ToDictionary in Scores relies on. It also scales market figures: for n =
        // 3 the Match Odds market gets 18000 + 3*1350 = 22050.
        int n = 0;
        // Every event added here is soccer and gets five markets whose ids are the event id plus a
        // suffix.
        void Add(string comp, string name, DateTime start, bool live = false, string? score = null)
        {
            var id = $"e{++n}";
            list.Add(new EventInfo(id, "soccer", comp, name, start, live, score, new[] {
                new MarketInfo(id + ".mo", id, "Match Odds", 18000 + n*1350, 0),
                new MarketInfo(id + ".ou25", id, "Over/Under 2.5 Goals", 7500 + n*620, 0),
                new MarketInfo(id + ".btts", id, "Both teams to Score?", 3100 + n*210, 0),
                new MarketInfo(id + ".ht", id, "Half Time", 1800 + n*90, 0),
                new MarketInfo(id + ".cs", id, "Correct Score", 950 + n*40, 0),
            }));
        }
        // Used for the other sports: the caller picks the sport and names the two markets, with
        // ids suffixed ".mo" and ".ln".
        void AddTwoMarkets(string sport, string comp, string name, DateTime start, string mainMarket, string second, bool live = false, string? score = null)
        {
            var id = $"e{++n}";
            list.Add(new EventInfo(id, sport, comp, name, start, live, score, new[] {
                new MarketInfo(id + ".mo", id, mainMarket, 9000 + n*800, 0),
                new MarketInfo(id + ".ln", id, second, 2400 + n*150, 0),
            }));
        }

        // Live now
        Add("pt1", "Sporting CP v FC Porto", now.AddMinutes(-52), live: true, score: "1-1");
        Add("rs1", "Crvena Zvezda v Partizan", now.AddMinutes(-23), live: true, score: "0-0");
        AddTwoMarkets("tennis", "atp", "Sinner v Alcaraz", now.AddMinutes(-40), "Match Odds", "Set Betting", live: true, score: "6-4 2-3");
        // Starting soon
        Add("pt1", "SL Benfica v SC Braga", today.AddHours(20).AddMinutes(15));
        Add("en1", "Arsenal v Liverpool", today.AddHours(17).AddMinutes(30));
        Add("es1", "Real Madrid v Barcelona", today.AddHours(21));
        AddTwoMarkets("basketball", "aba", "Partizan v Zvezda", today.AddHours(19), "Match Odds", "Total Points");
        AddTwoMarkets("icehockey", "nhl", "Rangers v Bruins", today.AddHours(23).AddMinutes(30), "Money Line", "Total Goals");
        AddTwoMarkets("tennis", "wta", "Sabalenka v Swiatek", today.AddHours(18), "Match Odds", "Set Betting");
        // Later this week
        Add("en1", "Man City v Chelsea", today.AddDays(1).AddHours(16));
        Add("rs1", "Vojvodina v TSC", today.AddDays(1).AddHours(18));
        Add("es1", "Atlético Madrid v Sevilla", today.AddDays(1).AddHours(20));
        AddTwoMarkets("basketball", "nba", "Lakers v Celtics", today.AddDays(1).AddHours(1).AddMinutes(30), "Match Odds", "Handicap");

        // An optional count of extra soccer events; an absent, non-numeric or negative value adds
        // none. For i = 9 the event goes to en1, is live with "0-0" (9 % 9 == 0) and starts 9
        // hours from now; start offsets wrap every 72 hours.
        if (int.TryParse(Environment.GetEnvironmentVariable("VELVAVO_DEMO_BIG"), out int extra))
        {
            for (int i = 0; i < extra; i++)
                Add(i % 2 == 0 ? "pt1" : "en1", $"Team {i} v Rival {i}", now.AddHours(i % 72), live: i % 9 == 0, score: i % 9 == 0 ? "0-0" : null);
        }

        // Events exposes this list directly, so nothing changes it after construction.
        Events = list;
    }

    public void Start() { }

    public Task RefreshAsync()
    {
        // Raised synchronously on the caller's thread before the completed task is returned; since
        // no data changes, listeners re-read the same events.
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Yields null when no event has the given id.
    /// </summary>
    public Task<EventInfo?> LoadEventAsync(string eventId) =>
        Task.FromResult(Events.FirstOrDefault(e => e.Id == eventId));

    public void Dispose() { }
}
