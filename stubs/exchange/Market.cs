// Stand-in for the exchange: events from events.json, prices walking on the tick ladder, offers, matching, funds.
using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>The price ladder of src/Ladder/Ticks.cs: 350 prices from 1.01 to 1000.</summary>
static class Ladder
{
    public static readonly decimal[] All = Build();

    static decimal[] Build()
    {
        (decimal upTo, decimal step)[] bands =
            [(2, 0.01m), (3, 0.02m), (4, 0.05m), (6, 0.1m), (10, 0.2m), (20, 0.5m), (30, 1m), (50, 2m), (100, 5m), (1000, 10m)];
        var list = new List<decimal>();
        var price = 1.01m;
        foreach (var (upTo, step) in bands)
            while (price < upTo) { list.Add(price); price += step; }
        list.Add(1000m);
        return [.. list];
    }

    public static bool On(decimal odds) => Array.BinarySearch(All, odds) >= 0;

    public static int Index(decimal odds)
    {
        int i = Array.BinarySearch(All, odds);
        if (i >= 0) return i;
        i = ~i;
        if (i <= 0) return 0;
        if (i >= All.Length) return All.Length - 1;
        return odds - All[i - 1] <= All[i] - odds ? i - 1 : i;
    }
}

sealed class Sport { public long Id; public string Name = "", Url = ""; public int DelayMs, Minutes; }
sealed class Incident { public int Minute; public string Type = "", Team = "", Update = ""; }

sealed class Runner
{
    public long Id; public string Name = ""; public int Sort, Anchor, Idx; public decimal? Ltp; public decimal Volume;
    // The house's liquidity: Back = available to back (at and below the fair price), Lay = available to lay (above it).
    public readonly SortedDictionary<decimal, decimal> Back = [], Lay = [];
}

sealed class Market { public long Id; public string Name = ""; public int Sort; public decimal Volume, Depth; public Event Ev; public List<Runner> Runners = []; }

sealed class Event
{
    public long Id, CompId; public string Name = "", Home = "", Away = "", FeedHome = "", FeedAway = "", Comp = "", Country = "";
    public Sport Sport; public DateTime Start; public bool HasTimeline, WasLive, Closed; public int GoalsSeen;
    public List<Incident> Incidents = []; public List<Market> Markets = [];
    public bool Football => Sport.Url == "soccer";
    public DateTime End => Start.AddMinutes(Sport.Minutes);
    public bool Live(DateTime now) => now >= Start && now < End;

    // Football clock: 45+2, 15 minutes' break, 45+4, then "FullTime" until the event closes.
    public (string Status, int Regular, int Elapsed, double Minute) Clock(DateTime now)
    {
        double e = (now - Start).TotalMinutes;
        if (e < 47) return ("FirstHalf", Math.Min((int)e, 45), (int)e, e);
        if (e < 62) return ("HalfTime", 45, 47, 45.99);
        if (e < 111) { double t = 45 + (e - 62); return ("SecondHalf", Math.Min((int)t, 90), (int)t, t); }
        return ("FullTime", 90, 94, 999);
    }

    public DateTime RealTime(int minute) => Start.AddMinutes(minute <= 45 ? minute : 62 + minute - 45);
    public IEnumerable<Incident> Seen(DateTime now) { var m = Clock(now).Minute; return Incidents.Where(i => i.Minute <= m); }
    public int Goals(DateTime now, string team, int upTo = 999) =>
        Seen(now).Count(i => i.Type == "GOAL" && i.Team == team && i.Minute <= upTo);
    public bool Suspended(DateTime now) => Football && Incidents.Any(i => i.Type == "GOAL"
        && now >= RealTime(i.Minute) && now < RealTime(i.Minute).AddSeconds(10));
}

sealed class Offer
{
    public long Id, UserId; public string EventId = "", MarketId = "", RunnerId = "", Status = "open";
    public Market? Mk; public Runner? Rn; public bool Back, KeepInPlay, Settled;
    public decimal Odds, Stake, Remaining, Matched, MatchedValue; public DateTime Created; public DateTime? Until; public string? Error;
}

sealed class Venue
{
    public static readonly object Sync = new();
    public const decimal MinStake = 2.0m;
    public readonly List<Event> Events = [];
    public readonly List<Offer> Offers = [];
    public Action<long, string>? Push;
    readonly Accounts _accounts;
    readonly Random _rnd = new();
    readonly Dictionary<long, Queue<DateTime>> _recent = [];
    long _nextOffer = 91_000_000;
    int _tick;

    public Venue(string file, Accounts accounts)
    {
        _accounts = accounts;
        var root = JsonNode.Parse(File.ReadAllText(file))!;
        var sports = root["sports"]!.AsArray().ToDictionary(s => (long)s!["id"]!, s => new Sport
        { Id = (long)s!["id"]!, Name = S(s["name"]), Url = S(s["urlName"]), DelayMs = (int)s["inPlayDelayMs"]!, Minutes = (int)s["minutes"]! });
        var comps = root["competitions"]!.AsArray().ToDictionary(c => (long)c!["id"]!, c => c!);
        var now = DateTime.UtcNow;
        foreach (var e in root["events"]!.AsArray())
        {
            var comp = comps[(long)e!["competitionId"]!];
            int offset = (int)e["startMinutes"]!;
            // Start times count from the moment the stub loads events.json, so each run gives a
            // fresh mix of live and upcoming events, where a real fixture keeps its kick-off time.
            // Rounding up to the next quarter hour moves 10:07 to 10:15, and an exact 10:00 to
            // 10:15 as well.
            var start = now.AddMinutes(offset);
            // Events an hour or more away start on a quarter hour; the others keep their exact offset.
            if (offset >= 60) start = new DateTime(start.Ticks - start.Ticks % TimeSpan.FromMinutes(15).Ticks + TimeSpan.FromMinutes(15).Ticks, DateTimeKind.Utc);
            var ev = new Event
            {
                Id = (long)e["id"]!, CompId = (long)comp["id"]!, Comp = S(comp["name"]), Country = S(comp["country"]),
                Sport = sports[(long)comp["sportId"]!], Home = S(e["home"]), Away = S(e["away"]), Start = start,
                HasTimeline = e["timeline"]?.GetValue<bool>() == true,
            };
            ev.Name = $"{ev.Home} v {ev.Away}";
            ev.FeedHome = e["feedHome"] is { } fh ? S(fh) : ev.Home;
            ev.FeedAway = e["feedAway"] is { } fa ? S(fa) : ev.Away;
            foreach (var i in e["incidents"]?.AsArray() ?? [])
                ev.Incidents.Add(new Incident { Minute = (int)i!["minute"]!, Type = S(i["type"]), Team = S(i["team"]), Update = S(i["updateType"]) });
            int mi = 0;
            foreach (var m in e["markets"]!.AsArray())
            {
                var mk = new Market { Id = ev.Id * 100 + ++mi, Name = S(m!["name"]), Sort = mi, Ev = ev, Depth = mi == 1 ? 400 : 200 };
                int ri = 0;
                foreach (var r in m["runners"]!.AsArray())
                {
                    int idx = Ladder.Index((decimal)r![1]!);
                    var rn = new Runner { Id = mk.Id * 10 + ++ri, Name = S(r[0]), Sort = ri, Anchor = idx, Idx = idx, Ltp = Ladder.All[idx] };
                    rn.Volume = offset < 0 ? _rnd.Next(2000, 40000) : _rnd.Next(0, 3000);
                    mk.Volume += rn.Volume;
                    mk.Runners.Add(rn);
                    Refill(mk, rn);
                }
                ev.Markets.Add(mk);
            }
            Events.Add(ev);
        }
        Events.Sort((a, b) => a.Start.CompareTo(b.Start));
    }

    static string S(JsonNode? n) => n?.ToString() ?? "";
    static string Iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public string MarketStatus(Market m, DateTime now) =>
        m.Ev.Closed || now >= m.Ev.End ? "closed" : m.Ev.Suspended(now) ? "suspended" : "open";

    // ───────────── the clock: delays, the walk, goals, in-play flush, closing

    public void Run(CancellationToken ct) => Task.Run(async () =>
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(250, ct).ContinueWith(_ => { });
            try { Tick(); } catch (Exception ex) { Console.Error.WriteLine("tick: " + ex); }
        }
    });

    void Tick()
    {
        var changed = new List<Offer>();
        lock (Sync)
        {
            var now = DateTime.UtcNow;
            // Prices here are simulated rather than made by other users' bets. On every fourth 250
            // ms tick, about once a second, each runner has a 35% chance to step one tick. A
            // runner more than two ticks from its anchor is pulled back toward it six times in
            // ten. Each runner also has a 15% chance of an invented trade, which sets the last
            // price and adds volume but takes nothing from the book.
            bool walk = ++_tick % 4 == 0;
            foreach (var ev in Events.Where(e => !e.Closed))
            {
                if (now >= ev.End) { Close(ev, changed); continue; }
                bool live = ev.Live(now);
                if (live && !ev.WasLive)
                    foreach (var o in Offers.Where(o => o.Mk?.Ev == ev && !o.KeepInPlay && o.Remaining > 0 && o.Status == "open"))
                        Finish(o, changed);
                ev.WasLive = live;
                if (ev.Football && live) Goals(ev, now, changed);
                if (!walk || ev.Suspended(now)) continue;
                foreach (var m in ev.Markets)
                    foreach (var r in m.Runners)
                    {
                        if (_rnd.NextDouble() < 0.35)
                        {
                            int d = _rnd.Next(2) == 0 ? -1 : 1;
                            if (Math.Abs(r.Idx - r.Anchor) > 2 && _rnd.NextDouble() < 0.6) d = Math.Sign(r.Anchor - r.Idx);
                            r.Idx = Math.Clamp(r.Idx + d, 0, Ladder.All.Length - 12);
                            Refill(m, r);
                            // The market moved: resting offers it now trades through are matched at their own price.
                            foreach (var o in Offers.Where(o => o.Rn == r && o.Status == "open" && o.Remaining > 0).ToList())
                                if (Take(o, houseOnly: true, ownPrice: true)) changed.Add(o);
                        }
                        if (_rnd.NextDouble() < 0.15)   // somebody else trades at the best price
                        {
                            var book = _rnd.Next(2) == 0 ? r.Back : r.Lay;
                            if (book.Count == 0) continue;
                            decimal amount = Math.Round((decimal)_rnd.NextDouble() * 40 + 2, 2);
                            r.Ltp = book == r.Back ? book.Keys.Max() : book.Keys.Min();
                            r.Volume += amount; m.Volume += amount;
                        }
                    }
            }
            foreach (var o in Offers.Where(o => o.Status == "delayed" && o.Until <= now).ToList())
            {
                var status = MarketStatus(o.Mk!, now);
                if (status != "open") { o.Status = "failed"; o.Error = $"The market is {status}."; o.Remaining = 0; }
                else { o.Status = "open"; o.Until = null; changed.AddRange(Cross(o)); }
                changed.Add(o);
            }
        }
        Notify(changed);
    }

    /// <summary>
    /// The house book is generated, not built from orders. It has ten back levels from the fair
    /// price down and ten lay levels from the next tick up, each worth Depth × 0.72^i × a random
    /// 0.5 to 1.5. For example, the first market's Depth of 400 gives 200 to 600 at the best level
    /// and 144 to 432 one level out. The book is rebuilt on each move and each goal, so amounts
    /// taken from it come back.
    /// </summary>
    void Refill(Market m, Runner r)
    {
        r.Back.Clear(); r.Lay.Clear();
        for (int i = 0; i < 10; i++)
        {
            decimal Amount() => Math.Round(m.Depth * (decimal)(Math.Pow(0.72, i) * (0.5 + _rnd.NextDouble())), 2);
            if (r.Idx - i >= 0) r.Back[Ladder.All[r.Idx - i]] = Amount();
            if (r.Idx + 1 + i < Ladder.All.Length) r.Lay[Ladder.All[r.Idx + 1 + i]] = Amount();
        }
    }

    // A goal cancels the event's unmatched offers and moves the fair prices: the scorer shortens, passed lines go to 1.01.
    void Goals(Event ev, DateTime now, List<Offer> changed)
    {
        var goals = ev.Seen(now).Where(i => i.Type == "GOAL").ToList();
        for (; ev.GoalsSeen < goals.Count; ev.GoalsSeen++)
        {
            var g = goals[ev.GoalsSeen];
            int total = ev.GoalsSeen + 1;
            var scorer = g.Team == "away" ? ev.Away : ev.Home;
            foreach (var o in Offers.Where(o => o.Mk?.Ev == ev && o.Remaining > 0 && o.Status is "open" or "delayed")) Finish(o, changed);
            foreach (var m in ev.Markets)
                foreach (var r in m.Runners)
                {
                    // Goal reactions are scripted. In Match Odds the scorer's anchor moves 25
                    // ticks shorter and every other runner 15 ticks longer. On an Over/Under line
                    // not yet passed, Over shortens 20 ticks and Under lengthens 20.
                    if (m.Name == "Match Odds") r.Anchor += r.Name == scorer ? -25 : 15;
                    else if (m.Name.StartsWith("Over/Under") && decimal.TryParse(m.Name.Split(' ')[1], CultureInfo.InvariantCulture, out var line))
                        r.Anchor = total > line ? (r.Name.StartsWith("Over") ? 0 : 300) : r.Anchor + (r.Name.StartsWith("Over") ? -20 : 20);
                    r.Anchor = Math.Clamp(r.Anchor, 0, Ladder.All.Length - 12);
                    r.Idx = r.Anchor;
                    Refill(m, r);
                }
        }
    }

    void Close(Event ev, List<Offer> changed)
    {
        ev.Closed = true;
        foreach (var m in ev.Markets)
        {
            var winner = Winner(ev, m);
            foreach (var o in Offers.Where(o => o.Mk == m && !o.Settled && o.Status != "failed"))
            {
                if (o.Remaining > 0) { Finish(o, changed); }
                var user = _accounts.Users.First(u => u.Id == o.UserId);
                decimal profit = o.MatchedValue - o.Matched;
                user.Balance += o.Rn == winner ? (o.Back ? profit : -profit) : (o.Back ? -o.Matched : o.Matched);
                o.Settled = true;
            }
        }
    }

    /// <summary>
    /// Settlement is simulated. Football Match Odds and Over/Under follow the scripted incidents,
    /// so a 2–1 pays the home runner and, on Over/Under 2.5, Over. Every other market's winner is
    /// drawn at random with weight 1/odds at close, so runners at 2.0 and 4.0 win two times in
    /// three and one in three. The exchange settles on the real result.
    /// </summary>
    Runner Winner(Event ev, Market m)
    {
        int h = ev.Goals(ev.End, "home"), a = ev.Goals(ev.End, "away");
        if (ev.Football && m.Name == "Match Odds")
            return m.Runners.First(r => r.Name == (h > a ? ev.Home : h < a ? ev.Away : "Draw"));
        if (ev.Football && m.Name.StartsWith("Over/Under") && decimal.TryParse(m.Name.Split(' ')[1], CultureInfo.InvariantCulture, out var line))
            return m.Runners.First(r => r.Name.StartsWith(h + a > line ? "Over" : "Under"));
        var weights = m.Runners.Select(r => 1 / (double)Ladder.All[r.Idx]).ToList();
        double pick = _rnd.NextDouble() * weights.Sum();
        for (int i = 0; i < weights.Count; i++) if ((pick -= weights[i]) <= 0) return m.Runners[i];
        return m.Runners[^1];
    }

    // ───────────── offers

    /// <summary>Ends an offer's unmatched rest: "matched" when part of it matched, else "cancelled".</summary>
    static void Finish(Offer o, List<Offer> changed)
    {
        o.Remaining = 0;
        o.Status = o.Matched > 0 ? "matched" : "cancelled";
        o.Until = null;
        changed.Add(o);
    }

    void Fill(Offer o, decimal amount, decimal price)
    {
        o.Matched += amount; o.MatchedValue += amount * price; o.Remaining -= amount;
        if (o.Remaining <= 0) { o.Remaining = 0; o.Status = "matched"; }
        o.Rn!.Ltp = price; o.Rn.Volume += amount; o.Mk!.Volume += amount;
    }

    /// <summary>Matches as much as crosses, best price first: the house's book and, unless house-only, other users' resting offers.</summary>
    bool Take(Offer o, bool houseOnly, bool ownPrice, List<Offer>? changed = null)
    {
        var r = o.Rn!;
        var book = o.Back ? r.Back : r.Lay;
        var sources = book.Keys.Select(p => (Price: p, Other: (Offer?)null))
            .Concat(houseOnly ? [] : Offers.Where(x => x.Rn == r && x.Back != o.Back && x.Status == "open" && x.Remaining > 0 && x.UserId != o.UserId)
                .Select(x => (Price: x.Odds, Other: (Offer?)x)))
            .Where(s => o.Back ? s.Price >= o.Odds : s.Price <= o.Odds);
        var ordered = (o.Back ? sources.OrderByDescending(s => s.Price) : sources.OrderBy(s => s.Price)).ThenBy(s => s.Other?.Id ?? 0).ToList();
        bool any = false;
        foreach (var (price, other) in ordered)
        {
            if (o.Remaining <= 0) break;
            decimal take = Math.Min(o.Remaining, other?.Remaining ?? book[price]);
            if (take <= 0) continue;
            var at = ownPrice ? o.Odds : price;
            Fill(o, take, at);
            if (other != null) { Fill(other, take, at); changed?.Add(other); }
            else if ((book[price] -= take) <= 0) book.Remove(price);
            any = true;
        }
        return any;
    }

    List<Offer> Cross(Offer o) { var others = new List<Offer>(); Take(o, houseOnly: false, ownPrice: false, others); return others; }

    public (List<Offer> Result, bool AnyOk) Place(User user, JsonArray requests)
    {
        var result = new List<Offer>();
        var changed = new List<Offer>();
        lock (Sync)
        {
            var now = DateTime.UtcNow;
            foreach (var q in requests.OfType<JsonObject>())
            {
                var o = new Offer
                {
                    Id = ++_nextOffer, UserId = user.Id, Created = now, RunnerId = S(q["runnerId"]), EventId = S(q["eventId"]),
                    MarketId = S(q["marketId"]), Back = !S(q["side"]).Equals("lay", StringComparison.OrdinalIgnoreCase),
                    KeepInPlay = q["keepInPlay"] is JsonValue k && k.TryGetValue(out bool kip) && kip,
                };
                decimal.TryParse(S(q["odds"]), NumberStyles.Float, CultureInfo.InvariantCulture, out o.Odds);
                decimal.TryParse(S(q["stake"]), NumberStyles.Float, CultureInfo.InvariantCulture, out o.Stake);
                o.Remaining = o.Stake;
                var match = Events.SelectMany(e => e.Markets).SelectMany(m => m.Runners.Select(r => (m, r))).FirstOrDefault(x => x.r.Id.ToString() == o.RunnerId);
                (o.Mk, o.Rn) = (match.m, match.r);
                if (o.Mk != null) { o.MarketId = o.Mk.Id.ToString(); o.EventId = o.Mk.Ev.Id.ToString(); }
                o.Error = Check(user, o, now);
                if (o.Error != null) { o.Status = "failed"; o.Remaining = 0; result.Add(o); continue; }
                Offers.Add(o);
                int delay = o.Mk!.Ev.Live(now) ? o.Mk.Ev.Sport.DelayMs : 0;
                if (delay > 0) { o.Status = "delayed"; o.Until = now.AddMilliseconds(delay); }
                else changed.AddRange(Cross(o));
                result.Add(o);
                changed.Add(o);
            }
        }
        Notify(changed);
        return (result, result.Any(o => o.Status != "failed"));
    }

    string? Check(User user, Offer o, DateTime now)
    {
        var recent = _recent.TryGetValue(user.Id, out var q) ? q : _recent[user.Id] = new();
        while (recent.Count > 0 && now - recent.Peek() > TimeSpan.FromSeconds(1)) recent.Dequeue();
        if (recent.Count >= 5) return "You are submitting offers so quickly. Please wait a moment and try again.";
        recent.Enqueue(now);
        if (o.Rn == null) return $"Runner {o.RunnerId} was not found.";
        if (o.Stake < MinStake) return $"The minimum stake accepted for this offer is {MinStake.ToString("0.0", CultureInfo.InvariantCulture)}.";
        if (!Ladder.On(o.Odds)) return $"The odds {o.Odds.ToString(CultureInfo.InvariantCulture)} are not on the price ladder.";
        var status = MarketStatus(o.Mk!, now);
        if (status != "open") return $"The market is {status}.";
        decimal free = user.Balance - Exposure(user.Id);
        decimal need = Exposure(user.Id, o) - Exposure(user.Id);
        if (need > free) return $"Insufficient funds: this offer needs {need:0.00} {user.Currency}, free funds are {free:0.00} {user.Currency}.";
        return null;
    }

    public List<Offer> Cancel(User user, Func<Offer, bool> which)
    {
        var changed = new List<Offer>();
        List<Offer> mine;
        lock (Sync)
        {
            mine = Offers.Where(o => o.UserId == user.Id && !o.Settled && which(o)).ToList();
            foreach (var o in mine.Where(o => o.Remaining > 0 && o.Status is "open" or "delayed")) Finish(o, changed);
        }
        Notify(changed);
        return mine;
    }

    void Notify(List<Offer> changed)
    {
        if (Push == null || changed.Count == 0) return;
        var messages = new List<(long, string)>();
        lock (Sync)
            foreach (var g in changed.Distinct().GroupBy(o => o.UserId))
                messages.Add((g.Key, new JsonObject { ["offers"] = new JsonArray([.. g.Select(OfferJson)]) }.ToJsonString()));
        foreach (var (user, text) in messages) Push(user, text);
    }

    // ───────────── funds: worst case per market over matched and unmatched offers

    public decimal Exposure(long userId, Offer? extra = null)
    {
        var mine = Offers.Where(o => o.UserId == userId && !o.Settled && o.Status != "failed" && o.Mk != null).ToList();
        if (extra != null) mine.Add(extra);
        decimal total = 0;
        foreach (var g in mine.GroupBy(o => o.Mk!))
        {
            decimal worst = 0;
            foreach (var w in g.Key.Runners)
            {
                decimal pnl = 0;
                foreach (var o in g)
                {
                    bool win = o.Rn == w;
                    decimal profit = o.MatchedValue - o.Matched;
                    pnl += o.Back ? (win ? profit : -o.Matched - o.Remaining) : (win ? -profit - o.Remaining * (o.Odds - 1) : o.Matched);
                }
                worst = Math.Min(worst, pnl);
            }
            total -= worst;
        }
        return Math.Round(total, 2);
    }

    public (decimal Balance, decimal Exposure, decimal Free) Funds(User u)
    {
        lock (Sync) { var x = Exposure(u.Id); return (Math.Round(u.Balance, 2), x, Math.Round(u.Balance - x, 2)); }
    }

    // ───────────── JSON, as the program's client reads it

    public JsonObject OfferJson(Offer o)
    {
        var j = new JsonObject
        {
            ["id"] = o.Id, ["eventId"] = Num(o.EventId), ["eventName"] = o.Mk?.Ev.Name, ["marketId"] = Num(o.MarketId),
            ["marketName"] = o.Mk?.Name, ["runnerId"] = Num(o.RunnerId), ["runnerName"] = o.Rn?.Name,
            ["side"] = o.Back ? "back" : "lay", ["odds"] = o.Odds, ["oddsType"] = "DECIMAL", ["stake"] = o.Stake,
            ["remaining"] = Math.Round(o.Remaining, 2), ["stakeMatched"] = Math.Round(o.Matched, 2),
            ["status"] = o.Status, ["keepInPlay"] = o.KeepInPlay, ["inPlay"] = o.Mk?.Ev.Live(o.Created) ?? false,
            ["createdAt"] = Iso(o.Created),
        };
        if (o.Matched > 0) j["avgDecimalOddsMatched"] = Math.Round(o.MatchedValue / o.Matched, 3);
        if (o.Status == "delayed" && o.Mk != null) j["delay"] = o.Mk.Ev.Sport.DelayMs / 1000m;
        if (o.Error != null) j["errors"] = new JsonArray(new JsonObject { ["messages"] = new JsonArray(o.Error) });
        return j;
    }

    static JsonNode? Num(string id) => long.TryParse(id, out var n) ? n : id.Length > 0 ? id : null;

    public JsonObject EventJson(Event ev, DateTime now, bool allMarkets, ICollection<long>? marketIds, bool runners, bool prices, int depth)
    {
        bool live = ev.Live(now) && !ev.Closed;
        var markets = new JsonObject();
        foreach (var m in ev.Markets.Where(m => marketIds == null || marketIds.Contains(m.Id)).Take(allMarkets || marketIds != null ? 99 : 2))
        {
            var status = MarketStatus(m, now);
            var mj = new JsonObject
            {
                ["id"] = m.Id, ["name"] = m.Name, ["status"] = status, ["activeMarket"] = status != "closed",
                ["volume"] = Math.Round(m.Volume, 2), ["sortPriority"] = m.Sort, ["inRunningFlag"] = live,
                ["allowLiveBetting"] = true, ["inPlayDelayMs"] = live ? ev.Sport.DelayMs : 0,
            };
            if (runners) mj["runners"] = new JsonArray([.. m.Runners.Select(r => RunnerJson(r, status, prices, depth))]);
            markets[m.Id.ToString()] = mj;
        }
        var j = new JsonObject
        {
            ["id"] = ev.Id, ["name"] = ev.Name, ["sportId"] = ev.Sport.Id, ["start"] = Iso(ev.Start),
            ["status"] = ev.Closed || now >= ev.End ? "closed" : "open", ["inRunningFlag"] = live, ["allowLiveBetting"] = true,
            ["volume"] = Math.Round(ev.Markets.Sum(m => m.Volume), 2),
            ["metaTags"] = new JsonArray(
                new JsonObject { ["type"] = "SPORT", ["id"] = ev.Sport.Id, ["name"] = ev.Sport.Name, ["urlName"] = ev.Sport.Url },
                new JsonObject { ["type"] = "COMPETITION", ["id"] = ev.CompId, ["name"] = ev.Comp, ["urlName"] = Slug(ev.Comp) },
                new JsonObject { ["type"] = "COUNTRY", ["name"] = ev.Country, ["urlName"] = Slug(ev.Country) }),
            ["markets"] = markets,
        };
        if (ev.HasTimeline && live) j["timeline"] = Timeline(ev, now);
        return j;
    }

    static string Slug(string s) => s.ToLowerInvariant().Replace(' ', '-');

    JsonObject RunnerJson(Runner r, string status, bool prices, int depth)
    {
        var j = new JsonObject { ["id"] = r.Id, ["name"] = r.Name, ["status"] = status == "closed" ? "closed" : "open", ["sortPriority"] = r.Sort, ["volume"] = Math.Round(r.Volume, 2) };
        if (r.Ltp is { } ltp) j["lastMatchedOdds"] = ltp;
        if (!prices) return j;
        // The book shows the house's liquidity plus every user's resting offers (a resting back offer can be laid, and the other way).
        SortedDictionary<decimal, decimal> Side(SortedDictionary<decimal, decimal> house, bool restingBack)
        {
            var d = new SortedDictionary<decimal, decimal>(house);
            foreach (var o in Offers.Where(o => o.Rn == r && o.Back == restingBack && o.Status == "open" && o.Remaining > 0))
                d[o.Odds] = d.GetValueOrDefault(o.Odds) + o.Remaining;
            return d;
        }
        JsonArray Levels(IEnumerable<KeyValuePair<decimal, decimal>> levels, string side) => new([.. levels.Take(depth).Select(kv =>
            new JsonObject { ["odds"] = kv.Key, ["decimalOdds"] = kv.Key, ["availableAmount"] = Math.Round(kv.Value, 2), ["side"] = side, ["oddsType"] = "DECIMAL" })]);
        j["backPrices"] = Levels(Side(r.Back, restingBack: false).Reverse(), "back");
        j["layPrices"] = Levels(Side(r.Lay, restingBack: true), "lay");
        return j;
    }

    JsonObject Timeline(Event ev, DateTime now)
    {
        var (status, regular, elapsed, _) = ev.Clock(now);
        var seen = ev.Seen(now).ToList();
        JsonObject Team(string side, string name)
        {
            var t = new JsonObject
            {
                ["name"] = name, ["score"] = ev.Goals(now, side),
                ["numberOfYellowCards"] = seen.Count(i => i.Team == side && i.Type == "CARD" && i.Update == "YC"),
                ["numberOfRedCards"] = seen.Count(i => i.Team == side && i.Type == "CARD" && i.Update is "RC" or "Y2C"),
                ["numberOfCorners"] = seen.Count(i => i.Team == side && i.Type == "CORNER"),
            };
            if (status != "FirstHalf") t["halfTimeScore"] = ev.Goals(now, side, 45).ToString();
            return t;
        }
        return new JsonObject
        {
            ["score"] = new JsonObject { ["home"] = Team("home", ev.Home), ["away"] = Team("away", ev.Away) },
            ["elapsedRegularTime"] = regular, ["timeElapsed"] = elapsed, ["inPlayMatchStatus"] = status,
            ["updateDetails"] = new JsonArray([.. seen.Where(i => i.Type != "CORNER").Select(i => new JsonObject
            {
                ["updateId"] = $"{ev.Id}-{ev.Incidents.IndexOf(i) + 1}", ["type"] = i.Type, ["updateType"] = i.Update.Length > 0 ? i.Update : i.Type,
                ["team"] = i.Team, ["teamName"] = i.Team == "away" ? ev.Away : ev.Home, ["elapsedRegularTime"] = i.Minute, ["matchTime"] = i.Minute,
            })]),
        };
    }

    /// <summary>The site's in-play feed: live football with the feed's own spelling of the team names.</summary>
    public JsonArray InPlayFeed(DateTime now)
    {
        lock (Sync)
            return new JsonArray([.. Events.Where(e => e.Football && e.Live(now) && !e.Closed).Select(e =>
            {
                var (status, regular, elapsed, _) = e.Clock(now);
                return new JsonObject
                {
                    ["eventName"] = $"{e.FeedHome} - {e.FeedAway}",
                    ["score"] = new JsonObject
                    {
                        ["home"] = new JsonObject { ["name"] = e.FeedHome, ["score"] = e.Goals(now, "home").ToString() },
                        ["away"] = new JsonObject { ["name"] = e.FeedAway, ["score"] = e.Goals(now, "away").ToString() },
                    },
                    ["inPlayMatchStatus"] = status, ["elapsedRegularTime"] = regular, ["timeElapsed"] = elapsed,
                };
            })]);
    }
}
