using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using CyraVan.App.Catalog;
using CyraVan.App.Infrastructure;

namespace CyraVan.App.Provider.Mm;

/// <summary>
/// Catálogo real: as páginas de lista da API de eventos saem da rede em
/// paralelo e ficam em memória — atualizar é substituição atómica. Se uma
/// página falhar, os eventos que já estavam em memória ficam.
/// </summary>
public sealed class MmCatalog(MmClient client, Func<TimeSpan>? refreshEvery = null) : ICatalog, IDisposable
{
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(2);
    // O detalhe (todos os mercados do evento) fica em cache até este prazo.
    private static readonly TimeSpan DetailFresh = TimeSpan.FromMinutes(2);
    private const int Parallel = 6;
    private const string ListQuery =
        "/api/events?per-page=100&sort-by=start&sort-direction=asc&include-prices=false";

    private readonly MmClient _client = client;
    private readonly Func<TimeSpan> _refreshEvery = refreshEvery ?? (() => RefreshEvery);
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, (EventInfo Event, DateTime At)> _details = [];
    private IReadOnlyList<Sport> _sports = [];
    private IReadOnlyList<Competition> _competitions = [];
    private IReadOnlyList<EventInfo> _events = [];
    private IReadOnlyDictionary<string, LiveScore> _scores = new Dictionary<string, LiveScore>();
    /// <summary>Quem acorda, cada um na sua cadência: parciais a cada ~10 s, catálogo a cada 2 min.</summary>
    private readonly SemaphoreSlim _scoresWake = new(0);
    private readonly SemaphoreSlim _scoresGate = new(1, 1);
    // Acorda o refrescamento antes do prazo: «Atualizar».
    private readonly SemaphoreSlim _refreshWake = new(0);
    private TaskCompletionSource? _refreshDone;
    private int _loggedScores;

    public bool IsDemo => false;
    public CatalogState State { get; private set; }
    public IReadOnlyList<Sport> Sports { get { lock (_gate) return _sports; } }
    public IReadOnlyList<Competition> Competitions { get { lock (_gate) return _competitions; } }
    public IReadOnlyList<EventInfo> Events { get { lock (_gate) return _events; } }
    public IReadOnlyDictionary<string, LiveScore> Scores { get { lock (_gate) return _scores; } }
    public event Action? Changed;
    public event Action? ScoresChanged;

    public void Start()
    {
        Task.Run(LoopAsync);
        Task.Run(ScoresLoopAsync);
    }

    /// <summary>Os resultados andam separados do catálogo: «ao vivo agora» precisa de segundos, os estados e os mercados não.</summary>
    private async Task ScoresLoopAsync()
    {
        CancellationToken ct = _cts.Token;
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RefreshScoresAsync(ct).ConfigureAwait(false);
                failures = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Only the first failure in a run is logged; a success resets the count.
                if (failures++ == 0) Log.Info("SCORES", "resultados falharam: " + ex.GetType().Name + ": " + ex.Message);
            }
            // Depois de uma falha, a próxima leitura vem mais devagar.
            try { await _scoresWake.WaitAsync(TimeSpan.FromSeconds(failures > 0 ? 30 : 10), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Refresca o catálogo: descarta os detalhes e devolve a conclusão da
    /// próxima carga — «Atualizar» acaba quando os dados novos estão em
    /// memória.
    /// </summary>
    public Task RefreshAsync()
    {
        Log.Info("CATALOG", "refrescar pedido");
        TaskCompletionSource done;
        lock (_gate)
        {
            _details.Clear();
            // Concurrent requests share one completion source until a load finishes. Continuations
            // run asynchronously so awaiters never resume inline on the loop when it completes the
            // task.
            done = _refreshDone ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // Release only when no wake-up is pending, so repeated clicks collapse into one early load
        // instead of queuing several.
        if (_refreshWake.CurrentCount == 0) _refreshWake.Release();
        return done.Task;
    }

    /// <summary>Lê os resultados dos eventos ao vivo; devolve se mudaram.</summary>
    private async Task<bool> RefreshScoresAsync(CancellationToken ct)
    {
        // With no live events, no request is made and the previous scores are left in place.
        List<EventInfo> live = Events.Where(e => e.IsLive).ToList();
        if (live.Count == 0) return false;
        // Serialises the score loop and the inline call from LoadAllAsync, so two reads never
        // overwrite each other's result.
        await _scoresGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Dictionary<string, LiveScore> scores = await MmLiveScores.ReadAsync(_client, live, ct).ConfigureAwait(false);
            bool changed;
            lock (_gate)
            {
                changed = scores.Count != _scores.Count
                    || scores.Any(kv => !_scores.TryGetValue(kv.Key, out LiveScore? old) || old != kv.Value);
                _scores = scores;
            }
            if (changed) ScoresChanged?.Invoke();
            // Logged once, the first time any score arrives.
            if (changed && scores.Count > 0 && _loggedScores++ == 0)
                Log.Info("SCORES", $"{scores.Count} de {live.Count} jogos ao vivo com resultado");
            return changed;
        }
        finally { _scoresGate.Release(); }
    }

    /// <summary>
    /// Only cancels; both loops exit at their next await.
    /// </summary>
    public void Dispose() => _cts.Cancel();

    private async Task LoopAsync()
    {
        CancellationToken ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            try { await LoadAllAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                Log.Info("CATALOG", "carga falhou: " + ex.GetType().Name + ": " + ex.Message);
                // Failed is shown only before any successful load. Once Ready, an error keeps the
                // state and the old data.
                if (State != CatalogState.Ready) { State = CatalogState.Failed; Changed?.Invoke(); }
            }

            // Uma carga completa termina o refrescamento pedido — ok ou falha;
            // a seguinte só pode concluir um pedido posterior.
            TaskCompletionSource? done;
            // Take and clear under the lock. A request arriving after this point gets a new
            // source, which only the next load completes.
            lock (_gate) { done = _refreshDone; _refreshDone = null; }
            done?.TrySetResult();

            // Contado a partir do fim: um refrescamento que durou (ou uma falha)
            // nunca deixa a próxima carga «já devida». «Atualizar» acorda a
            // carga antes do prazo.
            try
            {
                // The delegate is read on every cycle. Until the first success, retries come every
                // 15 s.
                await _refreshWake.WaitAsync(State == CatalogState.Ready ? _refreshEvery() : TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Lê as páginas de lista em paralelo e transita o novo catálogo de uma vez.</summary>
    private async Task LoadAllAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // A failure of the first page is not isolated. It aborts the whole load and leaves the old
        // lists untouched.
        JsonNode first = await _client.GetExchangeJsonAsync($"{ListQuery}&offset=0", ct).ConfigureAwait(false);
        int total = Int(first?["total"]);
        // A missing or zero perPage becomes 1, so the offset loop always advances.
        int perPage = Math.Max(1, Int(first?["perPage"]));

        // Cada página isola as próprias falhas: se a rede ou o timeout dela
        // morrerem, não contaminam o WhenAll. O que falhar fica de fora da
        // transição, e a lista antiga mantém-se intacta.
        var pages = new List<JsonNode?> { first };
        var offsets = new List<int>();
        // For example, total 450 and perPage 100 give offsets 100, 200, 300 and 400, which makes
        // five pages with the first.
        for (int off = perPage; off < total; off += perPage) offsets.Add(off);

        // At most six page requests are in flight at once.
        using var gate = new SemaphoreSlim(Parallel);
        int failed = 0;
        List<Task<JsonNode?>> tasks = offsets.Select(async off =>
        {
            // The wait sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try { return await _client.GetExchangeJsonAsync($"{ListQuery}&offset={off}", ct).ConfigureAwait(false); }
            catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                Interlocked.Increment(ref failed);
                return null;
            }
            finally { gate.Release(); }
        }).ToList();

        // WhenAll keeps offset order; failed pages appear as null and are skipped below.
        pages.AddRange(await Task.WhenAll(tasks).ConfigureAwait(false));

        var byId = new Dictionary<string, EventInfo>(StringComparer.Ordinal);
        var sportNames = new Dictionary<string, (string Name, string? UrlName)>();   // id → (nome, urlName)
        var comps = new Dictionary<string, Competition>(StringComparer.Ordinal);
        foreach (JsonNode? page in pages)
        {
            if (page?["events"] is not JsonArray events) continue;
            foreach (JsonNode? e in events)
            {
                EventInfo? ev = ParseEvent(e, sportNames, comps);
                // If pages shift between requests, the same id can appear twice; the later page
                // wins.
                if (ev is not null) byId[ev.Id] = ev;
            }
        }

        // TryAdd keeps the freshly read version when an id is in both. Events that vanished from
        // the API stay until a load with no failed pages.
        if (failed > 0)
        {
            // Uma captura incompleta não apaga eventos: o que já está em
            // memória fica até nova leitura confirmar o contrário.
            lock (_gate)
                foreach (EventInfo prev in _events)
                    byId.TryAdd(prev.Id, prev);
        }

        lock (_gate)
        {
            // O que já foi aberto em detalhe mantém os seus mercados: a página
            // da lista traz só os do resumo.
            foreach ((string key, (EventInfo detailEvent, _)) in _details)
                if (byId.TryGetValue(key, out EventInfo? inList))
                    byId[key] = inList with
                    {
                        Markets = Merge(detailEvent.Markets, inList.Markets),
                        MarketsComplete = true,   // este evento já foi aberto em detalhe
                    };

            // Transição atómica, sem estado parcial.
            _events = byId.Values.ToList();
            _competitions = comps.Values.ToList();
            // Sports are ordered by how many events they have, most first. A sport with no SPORT
            // tag uses its id as name and has no resource key.
            _sports = _events
                .GroupBy(e => e.SportId)
                .OrderByDescending(g => g.Count())
                .Select(g => sportNames.TryGetValue(g.Key, out (string Name, string? UrlName) m)
                    ? new Sport(g.Key, m.Name, SportKey(m.UrlName))
                    : new Sport(g.Key, g.Key, null))
                .ToList();
        }

        // Os resultados entram com a própria lista, antes do Changed: o primeiro
        // painel já vem com marcador, sem depender da cadência lenta.
        if (State != CatalogState.Ready && Scores.Count == 0)
        {
            try
            {
                using CancellationTokenSource quick = CancellationTokenSource.CreateLinkedTokenSource(ct);
                quick.CancelAfter(TimeSpan.FromSeconds(2));
                await RefreshScoresAsync(quick.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log.Info("SCORES", "resultados com a lista: " + ex.GetType().Name);
            }
        }
        else
        {
            if (_scoresWake.CurrentCount == 0) _scoresWake.Release();
        }

        State = CatalogState.Ready;
        Log.Info("CATALOG", $"{byId.Count} eventos, {_sports.Count} desportos, {pages.Count} páginas de {perPage}"
            + (failed > 0 ? $", {failed} falharam" : "")
            + $" ({sw.ElapsedMilliseconds} ms)");
        Changed?.Invoke();
    }

    /// <summary>Funde os mercados do detalhe com os da lista nova: os da lista substituem os do detalhe com o mesmo id.</summary>
    private static IReadOnlyList<MarketInfo> Merge(IReadOnlyList<MarketInfo> detail,
        IReadOnlyList<MarketInfo> fresh)
    {
        Dictionary<string, MarketInfo> map = detail.ToDictionary(m => m.Id, StringComparer.Ordinal);
        // When an id is in both, the list's copy replaces the detail's.
        foreach (MarketInfo m in fresh) map[m.Id] = m;
        return Sorted(map.Values);
    }

    /// <summary>A ordem do mercado dentro de um evento (sortPriority, depois nome).</summary>
    private static IReadOnlyList<MarketInfo> Sorted(IEnumerable<MarketInfo> markets) =>
        markets.OrderBy(m => m.SortPriority).ThenBy(m => m.Name, StringComparer.CurrentCulture).ToList();

    // ---------- detalhe por evento ----------

    /// <summary>
    /// Carrega o evento completo com todos os mercados; a lista de eventos traz
    /// só um resumo. A ficha substitui o evento na lista e fica válida durante
    /// um par de minutos.
    /// </summary>
    public async Task<EventInfo?> LoadEventAsync(string eventId)
    {
        // A fresh cache hit returns the list version, which may carry merged markets, and falls
        // back to the cached record only if the event left the list.
        lock (_gate)
            if (_details.TryGetValue(eventId, out (EventInfo Event, DateTime At) cached) && DateTime.UtcNow - cached.At < DetailFresh)
                // A lista vigente, se o evento ainda lá estiver; senão a ficha.
                return _events.FirstOrDefault(e => e.Id == eventId) ?? cached.Event;

        try
        {
            var sw = Stopwatch.StartNew();
            JsonNode? json = await _client.GetExchangeJsonAsync($"/api/events/{Uri.EscapeDataString(eventId)}?include-prices=false", _cts.Token)
                .ConfigureAwait(false);
            // Throwaway maps keep detail parsing from touching the catalog's sport and competition
            // names.
            EventInfo? ev = ParseEvent(json, new(), new());
            if (ev is null) return null;
            ev = ev with { MarketsComplete = true };  // o detalhe traz o tabuleiro todo

            lock (_gate)
            {
                // Keyed by the requested id, which is what the cache lookup and the merge in
                // LoadAllAsync use.
                _details[eventId] = (ev, DateTime.UtcNow);
                // Only replaces an event already in the list; a detail for an unlisted event is
                // not added.
                _events = _events.Select(e => e.Id == eventId ? ev : e).ToList();   // a lista mostra também os adicionais
            }
            Log.Info("CATALOG", $"evento {eventId}: {ev.Markets.Count} mercados ({sw.ElapsedMilliseconds} ms)");
            return ev;
        }
        catch (Exception ex) { Log.Info("CATALOG", "evento " + eventId + " falhou: " + ex.GetType().Name); return null; }
    }

    /// <summary>Um evento da API: metaTags traz desporto e competição, markets os mercados.</summary>
    private static EventInfo? ParseEvent(JsonNode? node,
        Dictionary<string, (string Name, string? UrlName)> sportNames,
        Dictionary<string, Competition> comps)
    {
        if (node is not JsonObject o) return null;
        string? id = o["id"]?.ToString(), name = o["name"]?.ToString();
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) return null;

        // A missing status is treated as open.
        string status = o["status"]?.ToString() ?? "open";
        // Finished events are dropped entirely, not shown as closed.
        if (status is "closed" or "settled" or "graded" or "cancelled" or "canceled") return null;

        string sportId = o["sportId"]?.ToString() ?? "?";
        string? competitionId = null, competitionName = null, country = null;
        if (o["metaTags"] is JsonArray tags)
            foreach (JsonObject tag in tags.OfType<JsonObject>())
            {
                switch (tag["type"]?.ToString())
                {
                    case "SPORT":
                        // The first SPORT tag seen for a sport id fixes its name.
                        sportNames.TryAdd(sportId, (tag["name"]?.ToString() ?? sportId, tag["urlName"]?.ToString()));
                        break;
                    case "COMPETITION":
                        competitionId = tag["id"]?.ToString();
                        competitionName = tag["name"]?.ToString();
                        break;
                    case "COUNTRY":
                        country = tag["name"]?.ToString();
                        break;
                }
            }
        // The competition key is composite, e.g. sportId "1" with no COMPETITION tag gives "1:-".
        // All such events of a sport share one bucket.
        string competitionKey = sportId + ":" + (competitionId ?? "-");
        // The first event seen for a key fixes the competition's name and country.
        comps.TryAdd(competitionKey, new Competition(competitionKey, sportId, competitionName ?? "—", country ?? "International"));

        // An unparseable start falls back to the current UTC time.
        DateTime startTime = DateTime.TryParse(o["start"]?.ToString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t) ? t : DateTime.UtcNow;
        bool inRunning = o["inRunningFlag"]?.GetValue<bool>() ?? false;

        var markets = new List<MarketInfo>();
        if (o["markets"] is JsonObject marketNodes)
            foreach ((_, JsonNode? marketNode) in marketNodes)
                if (marketNode is JsonObject mo)
                {
                    string? marketStatus = mo["status"]?.ToString();
                    if (marketStatus is "closed" or "settled" or "graded") continue;
                    // Only an explicit false hides the market; a missing or non-boolean flag keeps
                    // it.
                    if (mo["activeMarket"] is JsonValue av && av.TryGetValue(out bool active) && !active) continue;
                    string? mid = mo["id"]?.ToString(), mname = mo["name"]?.ToString();
                    if (string.IsNullOrEmpty(mid) || string.IsNullOrEmpty(mname)) continue;
                    // A missing sortPriority becomes 999, placing the market after any lower
                    // priority.
                    markets.Add(new MarketInfo(mid, id, mname, Dec(mo["volume"]), Int(mo["sortPriority"], 999)));
                }
        return new EventInfo(id, sportId, competitionKey, name, startTime, inRunning, null,
            Sorted(markets), MarketsComplete: false);   // a lista traz só os mercados do resumo
    }

    private static int Int(JsonNode? n, int fallback = 0) =>
        n is not null && int.TryParse(n.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;

    private static decimal Dec(JsonNode? n) =>
        n is not null && decimal.TryParse(n.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal v) ? v : 0m;

    /// <summary>O urlName do desporto → a chave de recurso do desporto.</summary>
    public static string? SportKey(string? url) => url switch
    {
        "football" or "soccer" => "SportSoccer",
        "tennis" => "SportTennis",
        "basketball" => "SportBasketball",
        "ice-hockey" => "SportIceHockey",
        "american-football" => "SportAmericanFootball",
        "rugby-union" => "SportRugbyUnion",
        "rugby-league" => "SportRugbyLeague",
        "cricket" => "SportCricket",
        "golf" => "SportGolf",
        "mma" => "SportMma",
        "australian-rules" => "SportAussieRules",
        "baseball" => "SportBaseball",
        "boxing" => "SportBoxing",
        "handball" => "SportHandball",
        "darts" => "SportDarts",
        "snooker" => "SportSnooker",
        _ => null
    };
}
