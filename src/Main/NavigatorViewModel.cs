using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Input;
using Avalonia.Threading;
using CyraVan.App.Catalog;
using CyraVan.App.Infrastructure;
using CyraVan.App.Text;

namespace CyraVan.App.Main;

/// <summary>The navigator window: sport tabs, a country › competition › event › market tree over
/// the cached catalogue, filtered by the chips and the search box.</summary>
public sealed class NavigatorViewModel : ViewModelBase, IDisposable
{
    private readonly ICatalog _catalog;
    private readonly AppSettings _settings;
    private readonly HashSet<string> _favMarkets;
    private readonly HashSet<string> _favMarketNames;
    private readonly HashSet<string> _favEvents;
    private readonly HashSet<string> _favLeagues;
    private readonly Action _onCatalogChanged;
    private readonly PropertyChangedEventHandler _onLanguageChanged;
    private string _selectedSport;
    private DayFilter _day;
    private NavTab _tab;
    private bool _favOnly;
    private bool _liveOnly;
    private readonly HashSet<string> _open = new(StringComparer.Ordinal);    // tree rows opened by hand
    private readonly HashSet<string> _closed = new(StringComparer.Ordinal);  // rows closed by hand over the auto-open
    private readonly HashSet<string> _openCards = new(StringComparer.Ordinal); // grid cards opened by hand
    private bool _autoOpen;                                                  // ← search / live / favourites
    private bool _autoOpenCountries;                                         // ← that, or the AutoOpenCountries setting
    private string _search = "";
    private double _cardsWidth;
    private int _columns = 1;
    private int _marketColumns = 1;
    private bool _refreshing;
    private string _navigatorSignature;
    private List<EventInfo> _tabEvents = [];
    private Dictionary<string, Competition> _comps = new();
    private bool _isGridView;
    private bool _sportChipsExpanded;

    public ObservableCollection<ChipItem> DayChips { get; } = [];
    public ObservableCollection<ChipItem> SportChips { get; } = [];

    private ObservableCollection<NavRow> _rows = [];
    private ObservableCollection<CardRowItem> _cardRows = [];

    /// <summary>Open a market's ladder: (eventId, marketId, eventName, marketName).</summary>
    public event Action<string, string, string, string> OpenLadder;

    public bool FilterFavorites
    {
        get => _favOnly;
        set { if (_favOnly != value) { _favOnly = value; Raise(nameof(FilterFavorites)); Rebuild(); } }
    }

    public bool FilterLiveOnly
    {
        get => _liveOnly;
        set { if (_liveOnly != value) { _liveOnly = value; Raise(nameof(FilterLiveOnly)); Rebuild(); } }
    }

    /// <summary>The "Favorites" filter chip label — follows the app language, like the sport chips.</summary>
    public string FavoritesText => Loc.I.Pick("Favoritos", "Favoritos", "Favourites", "Omiljeni");

    public ObservableCollection<NavRow> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public ObservableCollection<CardRowItem> CardRows
    {
        get => _cardRows;
        private set => Set(ref _cardRows, value);
    }

    public ICommand SelectDayCommand { get; }
    public ICommand SelectSportCommand { get; }
    public ICommand SelectTabCommand { get; }
    public ICommand ToggleSportChipsCommand { get; }
    public ICommand SetViewCommand { get; }
    public ICommand ToggleViewCommand { get; }
    public ICommand RefreshCommand { get; }

    public bool IsRefreshing
    {
        get => _refreshing;
        private set => Set(ref _refreshing, value);
    }

    private async Task RefreshAsync()
    {
        // Presses during a refresh are ignored; the flag only clears on the UI thread.
        if (IsRefreshing) return;
        IsRefreshing = true;
        var sw = Stopwatch.StartNew();
        try
        {
            await _catalog.RefreshAsync();
        }
        catch (Exception e)
        {
            Log.Info("NAV", "refrescar falhou: " + e.GetType().Name);
        }
        // The rebuild and the reset of IsRefreshing run on the UI thread even when the refresh
        // failed. The button stays busy until the tree is rebuilt.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _catalogSignature = null;     // force the rebuild whatever the signature says
            OnCatalogChanged();
            IsRefreshing = false;
            Log.Info("NAV", $"refrescado em {sw.ElapsedMilliseconds} ms");
        });
    }

    private string _catalogSignature;

    // The last persisted sport — applied once the catalogue carries the sport list that holds it,
    // then cleared; a sport picked before then clears it too.
    private string _lastSport;

    public NavigatorViewModel(ICatalog catalog, AppSettings settings)
    {
        _catalog = catalog;
        _settings = settings;
        // Ids compare exactly. Market names are trimmed and compare ignoring case, the same rule
        // IsFavoriteMarket and SetMarketFavorite use.
        _favMarkets = new HashSet<string>(settings.FavoriteMarketIds, StringComparer.Ordinal);
        // the bare-name set drives every screen; the ids left are migrated once resolved
        _favMarketNames = new HashSet<string>(settings.FavoriteMarketNames.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        _favEvents = new HashSet<string>(settings.FavoriteEventIds, StringComparer.Ordinal);
        _favLeagues = new HashSet<string>(settings.FavoriteCompetitionIds, StringComparer.Ordinal);
        // the first sport until the saved one is known
        _selectedSport = catalog.Sports.FirstOrDefault()?.Id;

        _isGridView = settings.NavigatorGrid;

        // Where this session starts: the settings' start tab and day, then the remembered
        // choices over them.
        if (Enum.TryParse(settings.NavigatorStartTab, out NavTab startTab))
        {
            _tab = startTab;
            _favOnly = startTab is NavTab.Favorites or NavTab.FavoriteMarkets;
            _liveOnly = startTab == NavTab.Live;
        }
        if (Enum.TryParse(settings.NavigatorStartDay, out DayFilter startDay))
            _day = startDay;

        // Applied after the start settings, so the remembered choices override them.
        if (settings.NavigatorLast is { } last)
        {
            _favOnly = last.FavoritesOnly;
            _liveOnly = last.LiveOnly;
            if (Enum.TryParse(last.Day, out DayFilter savedDay))
                _day = savedDay;
            if (Enum.TryParse(last.Tab, out NavTab savedTab))
                _tab = savedTab;
            _lastSport = last.Sport;               // applied once the sport list is loaded
            // _lastSport stays set here as well, and OnCatalogChanged applies it again on the
            // first change that carries it.
            if (catalog.Sports.Any(s => s.Id == last.Sport)) _selectedSport = last.Sport;
            _open.UnionWith(last.Open);
            _closed.UnionWith(last.Closed);
            _openCards.UnionWith(last.OpenCards);
        }

        // Density is static and shared by every row.
        NavRow.Density = DensityOf(settings.RowDensity);

        SelectDayCommand = new RelayCommand(p => { if (Enum.TryParse(p as string, out DayFilter d)) { _day = d; Rebuild(); } });
        SelectSportCommand = new RelayCommand(p => { if (p is string s) { _selectedSport = s; _lastSport = null; IsSportChipsExpanded = false; Rebuild(); } });
        SelectTabCommand = new RelayCommand(p => { if (Enum.TryParse(p as string, out NavTab t)) { _tab = t; Rebuild(); } });
        ToggleSportChipsCommand = new RelayCommand(_ => IsSportChipsExpanded = !IsSportChipsExpanded);
        SetViewCommand = new RelayCommand(p => IsGridView = p as string == "grid");
        ToggleViewCommand = new RelayCommand(_ => IsGridView = !IsGridView);
        RefreshCommand = new RelayCommand(_ => _ = RefreshAsync());
        // The catalogue may raise Changed off the UI thread, so the work is posted there. The
        // delegate is kept in a field so Dispose removes the same instance it added.
        _onCatalogChanged = () => Dispatcher.UIThread.Post(OnCatalogChanged);
        _onLanguageChanged = (_, _) => Rebuild();   // labels, the relative start texts, the day chips
        Loc.I.PropertyChanged += _onLanguageChanged;
        _catalog.Changed += _onCatalogChanged;
        App.SettingsApplied += OnSettingsApplied;
        // scores arrive apart from the rebuild — repaint the live labels in place
        _catalog.ScoresChanged += OnScoresChanged;
        // Taken before any save, so a later apply that leaves the navigator keys alone skips the
        // rebuild.
        _navigatorSignature = NavigatorSignature();
        Rebuild();
        // Started only after the handlers are attached, so its first change is not missed.
        _catalog.Start();
    }

    public void Dispose()
    {
        Loc.I.PropertyChanged -= _onLanguageChanged;
        _catalog.Changed -= _onCatalogChanged;
        App.SettingsApplied -= OnSettingsApplied;
        _catalog.ScoresChanged -= OnScoresChanged;
        // This view model disposes the catalogue it was given.
        _catalog.Dispose();
    }

    /// <summary>The settings that shape the navigator's rebuild (not the shell, not sound). Settings
    /// are applied on every save; the signature keeps the saves that don't touch the navigator from
    /// rebuilding it.</summary>
    private string NavigatorSignature()
    {
        // Every key not listed in NotNavigator counts. A new setting therefore triggers a rebuild
        // on each change unless it is added there. Settings that do not serialize to a JSON object
        // give an empty signature.
        if (JsonSerializer.SerializeToNode(_settings) is not JsonObject node) return "";
        foreach (var k in NotNavigator) node.Remove(k);
        return node.ToJsonString();
    }

    private void OnSettingsApplied()
    {
        string sig = NavigatorSignature();
        if (sig == _navigatorSignature) return;
        _navigatorSignature = sig;
        NavRow.Density = DensityOf(_settings.RowDensity);
        if (_isGridView != _settings.NavigatorGrid)
        {
            _isGridView = _settings.NavigatorGrid;
            Raise(nameof(IsGridView));
            Raise(nameof(IsTreeView));
            Raise(nameof(ViewTip));
        }
        // The minimum card width or the markets-per-card setting may have changed. This only
        // happens once the view has measured a width.
        if (_cardsWidth > 0) ComputeCardLayout(_cardsWidth);
        Rebuild();
    }

    private static double DensityOf(string d) => d switch
    {
        "compact" => 0.85,
        "relaxed" => 1.15,
        _ => 1.0,
    };

    public bool IsDemo => _catalog.IsDemo;
    /// <summary>
    /// Both states apply only while no events are cached. Once events exist, a failed refresh keeps
    /// showing them.
    /// </summary>
    public bool IsLoading => _catalog.State == CatalogState.Idle && _catalog.Events.Count == 0;
    public bool IsFailed => _catalog.State == CatalogState.Failed && _catalog.Events.Count == 0;
    public bool IsEmpty => !IsLoading && !IsFailed && _tabEvents.Count == 0;

    /// <summary>An empty result attributes itself: a tab says what it lists, the favourites filter
    /// that nothing is in the favourites, the live filter that nothing is live.</summary>
    public string EmptyText => _tab switch
    {
        NavTab.Games => Loc.I.NoGames,
        NavTab.Leagues => Loc.I.NoLeagues,
        NavTab.Live => Loc.I.NoLive,
        _ => _favOnly ? Loc.I.NoLeagues : _liveOnly ? Loc.I.NoLive : Loc.I.NoEvents,
    };

    // Keyed by index so a RadioButton tab bar can bind its state directly.
    public int TabIndex => (int)_tab;

    /// <summary>Per-tab visibility: which of the tabs the screen shows.</summary>
    public bool IsTabMarkets => _tab == NavTab.Markets;
    public bool IsTabGames => _tab == NavTab.Games;
    public bool IsTabLeagues => _tab == NavTab.Leagues;
    public bool IsTabLive => _tab == NavTab.Live;

    public bool IsGridView
    {
        get => _isGridView;
        set
        {
            // Set reports no change for the same value, so nothing is saved or rebuilt.
            if (!Set(ref _isGridView, value)) return;
            Raise(nameof(IsTreeView));
            Raise(nameof(ViewTip));
            _settings.NavigatorGrid = value;
            _settings.Save();
            Log.Info("NAV", value ? "vista grelha" : "vista árvore");
            // The tree rows are rebuilt on every Rebuild, but cards only in grid view, so
            // switching to grid builds them here.
            if (value) BuildCards();
        }
    }

    public bool IsTreeView => !_isGridView;

    /// <summary>What pressing the view button switches from and to.</summary>
    public string ViewTip => _isGridView ? Loc.I.GridView + "  →  " + Loc.I.TreeView : Loc.I.TreeView + "  →  " + Loc.I.GridView;

    public bool IsSportChipsExpanded
    {
        get => _sportChipsExpanded;
        set { if (Set(ref _sportChipsExpanded, value)) Raise(nameof(IsSportChipsCollapsed)); }
    }

    public bool IsSportChipsCollapsed => !_sportChipsExpanded;

    public string SearchText
    {
        get => _search;
        set { if (Set(ref _search, value ?? "")) Rebuild(); }
    }

    /// <summary>Width of the tab's cards area, measured by the view. The markets-per-card
    /// count respects the user's minimum card width and the 1-or-2 markets policy.</summary>
    public void SetCardsWidth(double width)
    {
        _cardsWidth = width;
        // In tree view the new layout is only stored, and cards built later on the switch to grid
        // use it.
        if (ComputeCardLayout(width) && _isGridView) BuildCards();
    }

    /// <summary>Recomputes the grid geometry for <paramref name="width"/>; reports a change in
    /// the number of cards per row or of markets per card.</summary>
    private bool ComputeCardLayout(double width)
    {
        double inner = Math.Max(1, width - 16);
        // For example, with width 1000 and CardMinWidth 300, inner is 984, giving 3 columns of
        // 328. In auto mode that means 1 market per card, since 328 is below 380. A minimum below
        // 160 counts as 160, and columns stay between 1 and 8.
        int columns = Math.Clamp((int)(inner / Math.Max(160, _settings.CardMinWidth)), 1, 8);
        double cardWidth = inner / columns;
        // Only 1 and 2 are forced. Any other stored value means automatic.
        int marketColumns = _settings.CardMarketColumns is 1 or 2 ? _settings.CardMarketColumns
                          : cardWidth >= 380 ? 2 : 1;
        if (columns == _columns && marketColumns == _marketColumns) return false;
        _columns = columns;
        _marketColumns = marketColumns;
        return true;
    }

    /// <summary>A compact fingerprint of the catalogue: the navigator rebuilds only when it
    /// changes.</summary>
    private string CatalogSignature()
    {
        // HashCode is seeded per process, so this fingerprint is only comparable within one
        // session.
        var hash = new HashCode();
        foreach (var e in _catalog.Events)
        {
            hash.Add(e.Id); hash.Add(e.StartUtc); hash.Add(e.IsLive); hash.Add(e.Score);
            hash.Add(e.Markets.Count);
            // Matched is bucketed to hundreds so small volume ticks do not rebuild the tree. 1,234
            // and 1,249 both add 12, and 1,260 adds 13.
            foreach (var m in e.Markets) hash.Add(Math.Round(m.Matched / 100));
        }
        return $"{_catalog.Events.Count}:{hash.ToHashCode()}:{_catalog.Sports.Count}:{_catalog.Competitions.Count}";
    }

    /// <summary>Close-time write: the filters, the day, the sport and the open rows and cards, so
    /// the relaunch lands where this session was.</summary>
    public void SaveState()
    {
        // sport: the chosen one, or — when the catalogue has not carried the saved sport yet — the
        // one about to be chosen (just opening and closing must not erase the stored choice)
        _settings.NavigatorLast = new NavigatorState
        {
            Tab = _tab.ToString(),
            FavoritesOnly = _favOnly,
            LiveOnly = _liveOnly,
            Day = _day.ToString(),
            Sport = _lastSport ?? _selectedSport,
            Open = [.. _open],
            Closed = [.. _closed],
            OpenCards = [.. _openCards],
        };
        _settings.Save();
        Log.Info("NAV", $"escolhas guardadas: favoritos={_favOnly} live={_liveOnly}, {_day}, {_selectedSport}, {_open.Count} pasta(s) abertas, {_openCards.Count} cartão(ões)");
    }

    private void OnCatalogChanged()
    {
        // persisted sport: applied on the first change the sport list carries it (held back
        // until then)
        if (_lastSport is not null && _catalog.Sports.Any(s => s.Id == _lastSport))
        {
            _selectedSport = _lastSport;
            _lastSport = null;
        }
        // a vanished selection falls back to the first sport
        if (_catalog.Sports.All(s => s.Id != _selectedSport))
            _selectedSport = _catalog.Sports.FirstOrDefault()?.Id;
        MigrateFavoriteMarkets();
        string signature = CatalogSignature();
        if (signature != _catalogSignature)
        {
            _catalogSignature = signature;
            Rebuild();
        }
        // favourites still missing their markets; the loads it starts repaint after
        ResolveFavoritesAsync();
    }

    private void OnScoresChanged()
    {
        Dispatcher.UIThread.Post(ApplyScores);
    }

    private void ApplyScores()
    {
        // Nothing built off a score — the rows own a LiveScore each — so the scoreline just lands.
        var scores = _catalog.Scores;
        foreach (var card in CardRows.SelectMany(r => r.Cards))
            card.Live = card.Info.IsLive ? ScoreOf(card.Info.Id) : null;
        foreach (var row in Rows.OfType<EventRow>())
            row.Live = row.Info.IsLive ? ScoreOf(row.Info.Id) : null;
        LiveScore ScoreOf(string id) => scores.TryGetValue(id, out var s) ? s : null;
    }

    /// <summary>Whether a market is favourite: by its bare name, whatever the case.</summary>
    private bool IsFavoriteMarket(MarketInfo m)
        => _favMarketNames.Contains(m.Name.Trim());

    /// <summary>Favourited markets first.</summary>
    private IEnumerable<MarketInfo> FavoritesFirst(IEnumerable<MarketInfo> markets)
        => markets.OrderBy(m => IsFavoriteMarket(m) ? 0 : 1);

    /// <summary>Re-keys the saved favourites that still carry opaque market ids into bare names. A
    /// favourite no loaded event carries stays an id until its event is loaded.</summary>
    private void MigrateFavoriteMarkets()
    {
        if (_favMarkets.Count == 0) return;
        // Grouping tolerates the same market id appearing more than once across events, where
        // ToDictionary alone would throw on the duplicate key. The first name seen wins.
        var byId = _catalog.Events.SelectMany(e => e.Markets)
            .GroupBy(m => m.Id)
            .ToDictionary(g => g.Key, g => g.First().Name);
        // Ids that no loaded event carries stay in _favMarkets and are retried on a later
        // catalogue change.
        var migrated = _favMarkets.Where(byId.ContainsKey).ToList();
        if (migrated.Count == 0) return;
        foreach (var id in migrated)
        {
            _favMarketNames.Add(byId[id].Trim());
            _favMarkets.Remove(id);
            // Dropping the id's event link also keeps ResolveFavoritesAsync from loading for it
            // again.
            _settings.FavoriteMarketEvents.Remove(id);
        }
        _settings.FavoriteMarketIds = [.. _favMarkets];
        _settings.FavoriteMarketNames = [.. _favMarketNames];
        _settings.Save();
        Log.Info("NAV", "favoritos de mercado passados a nomes: " + string.Join(", ", migrated.Select(id => byId[id])));
    }

    /// <summary>Loads the events of the starred markets still missing from the catalogue (up to
    /// 20 at a time), then migrates the ids those loads resolved.</summary>
    private async Task ResolveFavoritesAsync()
    {
        var events = _catalog.Events.ToDictionary(e => e.Id, StringComparer.Ordinal);
        var toLoad = new List<string>();
        foreach (var market in _favMarkets)
        {
            // A starred id with no recorded event is never loaded here.
            if (!_settings.FavoriteMarketEvents.TryGetValue(market, out var eventId)) continue;
            if (!events.TryGetValue(eventId, out var ev)) continue;
            var listed = ev.Markets.Any(m => m.Id == market);
            // Skipped when the market is already present (migration handles it), when the event's
            // list is complete so a reload cannot add it, or when the event is already queued.
            if (listed || ev.MarketsComplete || toLoad.Contains(eventId)) continue;
            toLoad.Add(eventId);
            if (toLoad.Count == 20) break;      // the rest are loaded on a later change
        }
        if (toLoad.Count == 0) return;
        foreach (var eventId in toLoad)
            await _catalog.LoadEventAsync(eventId);
        // a favourite the loads resolved is recorded by name; new names earn a repaint
        int before = _favMarketNames.Count;
        MigrateFavoriteMarkets();
        if (_favMarketNames.Count != before) Rebuild();
    }

    private void Rebuild()
    {
        var sw = Stopwatch.StartNew();
        RebuildChips();

        // state of the world
        string q = _search.Trim();
        // Search, live or favourites open countries and leagues by themselves. Events never open
        // by themselves.
        _autoOpen = q.Length > 0 || _liveOnly || _favOnly;
        // countries also open on their own when the setting asks for it
        _autoOpenCountries = _autoOpen || _settings.AutoOpenCountries;
        _comps = _catalog.Competitions.ToDictionary(c => c.Id, StringComparer.Ordinal);
        // Read once per rebuild, so every row is filtered and labelled against the same day.
        var today = DateTime.Today;

        bool MatchesSearch(EventInfo e)
        {
            // A search that is blank after trimming matches everything. Otherwise it matches on
            // the event name, the competition's name or country, or any market name.
            if (q.Length == 0) return true;
            bool hit = e.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase);
            if (!hit && _comps.TryGetValue(e.CompetitionId, out var c))
                hit = c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                      || c.Country.Contains(q, StringComparison.CurrentCultureIgnoreCase);
            if (!hit)
                hit = e.Markets.Any(m => m.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase));
            return hit;
        }

        bool OnDay(EventInfo e)
        {
            DateTime day = e.StartUtc.ToLocalTime().Date;
            return _day switch
            {
                DayFilter.Today => e.IsLive || day == today,
                DayFilter.Tomorrow => day == today.AddDays(1),
                DayFilter.Futures => day > today.AddDays(1),
                _ => true,
            };
        }

        // Games: the starred games and those with a starred market; Leagues: the games of the
        // starred leagues; Live: the live games; Markets: all.
        bool OnTab(EventInfo e) => _tab switch
        {
            NavTab.Games => _favEvents.Contains(e.Id) || e.Markets.Any(IsFavoriteMarket),
            NavTab.Leagues => _favLeagues.Contains(e.CompetitionId),
            NavTab.Live => e.IsLive,
            _ => true,
        };

        // tab filter
        _tabEvents =
        [
            .. SortEvents(_catalog.Events.Where(e => MatchesSearch(e) && OnTab(e))
                .Where(e => e.SportId == _selectedSport && OnDay(e) && (!_liveOnly || e.IsLive)
                                  && (!_favOnly || _favLeagues.Contains(e.CompetitionId)))),
        ];

        var nodes = CountryNodes(_tabEvents, _comps);
        var flat = new List<NavRow>();
        Flatten(nodes, [], flat);
        long tRows = sw.ElapsedMilliseconds;
        // the watchdog names whichever stage hangs
        UiWatchdog.Stage = "navegador: árvore";
        Rows = new ObservableCollection<NavRow>(flat);
        long tTree = sw.ElapsedMilliseconds;
        UiWatchdog.Stage = "navegador: cartões";
        if (_isGridView) BuildCards();
        UiWatchdog.Stage = "";
        if (sw.ElapsedMilliseconds > 50)
            Log.Info("NAV", $"partes: listas {tRows} ms, árvore {tTree - tRows} ms, cartões {sw.ElapsedMilliseconds - tTree} ms");
        Raise(nameof(IsLoading));
        Raise(nameof(IsFailed));
        Raise(nameof(IsEmpty));
        Raise(nameof(EmptyText));
        Raise(nameof(TabIndex));
        Raise(nameof(IsTabMarkets));
        Raise(nameof(IsTabGames));
        Raise(nameof(IsTabLeagues));
        Raise(nameof(IsTabLive));
        if (sw.ElapsedMilliseconds > 50)
            Log.Info("NAV", $"navegador reconstruído: {flat.Count} linhas, {_tabEvents.Count} jogos ({sw.ElapsedMilliseconds} ms)");
    }

    private void RebuildChips()
    {
        DayChips.Clear();
        bool first = true;
        foreach (var (filter, label) in new[]
        {
            (DayFilter.All, Loc.I.FilterAll),
            (DayFilter.Today, Loc.I.FilterToday),
            (DayFilter.Tomorrow, Loc.I.FilterTomorrow),
            (DayFilter.Futures, Loc.I.FilterFutures),
        })
        {
            DayChips.Add(new ChipItem(filter.ToString(), label, filter == _day, first, SelectDayCommand));
        }

        SportChips.Clear();
        first = true;
        // The selected sport comes first, and the stable ordering keeps the rest in catalogue
        // order.
        foreach (var s in _catalog.Sports.OrderByDescending(s => s.Id == _selectedSport))
        {
            SportChips.Add(new ChipItem(s.Id, s.DisplayName, s.Id == _selectedSport, first, SelectSportCommand));
        }
    }

    public string Sort => _settings.NavigatorSort;

    /// <summary>Switch the ordering of the navigator and persist it. "start": by kick-off, with
    /// alphabetical as tie-breaker; "volume": by traded amount (highest first);
    /// "name": alphabetical.</summary>
    public void SetSort(string sort)
    {
        if (_settings.NavigatorSort == sort) return;
        _settings.NavigatorSort = sort;
        _settings.Save();
        _navigatorSignature = NavigatorSignature();   // the rebuild below carries it — not another
        Log.Info("NAV", "ordem: " + sort);
        Rebuild();
    }

    /// <summary>Orders events by the chosen <see cref="Sort">mode</see>.</summary>
    private IEnumerable<EventInfo> SortEvents(IEnumerable<EventInfo> events)
        => _settings.NavigatorSort switch
        {
            "volume" => events
                .OrderByDescending(e => e.Markets.Count == 0 ? 0 : e.Markets.Max(m => m.Matched))
                .ThenBy(e => e.StartUtc),
            // Alphabetical by name, culture-aware via CurrentCulture so accents sort sensibly.
            "name" => events.OrderBy(e => e.Name, StringComparer.CurrentCulture),
            _ => events
                .OrderBy(e => e.StartUtc)
                .ThenBy(e => e.Name, StringComparer.CurrentCulture),
        };

    // ---- tree (pure build, stable per filter state) ----

    private List<NavRow> CountryNodes(IEnumerable<EventInfo> events, Dictionary<string, Competition> comps)
    {
        // Group leaves first by country (each country owns its own leagues — never the flat list).
        return events
            .GroupBy(e => comps.TryGetValue(e.CompetitionId, out var c) ? c.Country : "")
            .OrderBy(g => g.Key, StringComparer.CurrentCulture)
            .Select(g =>
            {
                var list = g.ToList();
                // The sport is part of the country key, so opening a country under one sport
                // leaves it closed under another. League and event keys carry no sport.
                string key = $"c:{_selectedSport}:{g.Key}";
                // Events without a known competition gather under the empty country, shown as "—".
                var row = new CountryRow(key, 0, g.Key.Length > 0 ? g.Key : "—", list.Count)
                {
                    IsOpen = IsOpen(key, _autoOpenCountries),
                    Children = () => list.GroupBy(e => e.CompetitionId)
                        .Select(lg => (comp: comps.GetValueOrDefault(lg.Key), lg.Key, list: lg.ToList()))
                        .OrderBy(x => x.comp?.Name ?? "", StringComparer.CurrentCulture)
                        .Select(x => LeagueNode(x.comp, x.Key, x.list, 1) as NavRow)
                        .ToList(),
                };
                // Activate is set after construction because the command captures the row itself.
                row.Activate = new RelayCommand(_ => Toggle(row));
                return row as NavRow;
            })
            .ToList();
    }

    private LeagueRow LeagueNode(Competition comp, string compId, List<EventInfo> events, int level)
    {
        string key = "l:" + compId;
        var row = new LeagueRow(key, level, comp?.Name ?? "—", events.Count, compId, _favLeagues.Contains(compId), OnRowFavorite)
        {
            IsOpen = IsOpen(key, _autoOpen),
            Children = () => SortEvents(events).Select(e => EventNode(e, level + 1) as NavRow).ToList(),
        };
        row.Activate = new RelayCommand(_ => Toggle(row));
        return row;
    }

    private EventRow EventNode(EventInfo e, int level)
    {
        string key = "e:" + e.Id;
        var row = new EventRow(key, level, e, e.IsLive ? Loc.I.LiveBadge : StartText(e.StartUtc), _favEvents.Contains(e.Id), OnRowFavorite)
        {
            IsOpen = IsOpen(key, false), // markets start closed
        };
        // Children is set after construction because it reads row.Info, which LoadMarketsAsync
        // replaces. Each call builds fresh market rows from whatever Info holds then.
        row.Children = () => FavoritesFirst(row.Info.Markets)
            .Select(m => MarketNode(m, row.Info, level + 1) as NavRow).ToList();
        if (e.IsLive && _catalog.Scores.TryGetValue(e.Id, out var s)) row.Live = s;
        row.Activate = new RelayCommand(_ => Toggle(row));
        // An event left open by hand reloads its markets on every rebuild while its list is
        // incomplete.
        if (row.IsOpen && !e.MarketsComplete) _ = LoadMarketsAsync(row);
        return row;
    }

    private MarketRow MarketNode(MarketInfo m, EventInfo e, int level)
        => new("m:" + m.Id, level, m, e, VolumeText(m.Matched), IsFavoriteMarket(m), false, OnRowFavorite)
        {
            Activate = new RelayCommand(_ => OpenLadder?.Invoke(e.Id, m.Id, e.Name, m.Name)),
        };

    // ---- tree (imperative, demand-driven) ----

    private static void Flatten(IReadOnlyList<NavRow> siblings, bool[] ancestors, List<NavRow> output)
    {
        for (int i = 0; i < siblings.Count; i++)
        {
            var row = siblings[i];
            row.IsFirst = i == 0;
            row.IsLast = i == siblings.Count - 1;
            row.AncestorLines = ancestors;
            output.Add(row);
            if (row.IsOpen && row.Children is not null)
            {
                var childAncestors = ancestors.Append(!row.IsLast).ToArray();
                Flatten(row.Children(), childAncestors, output);
            }
        }
    }

    /// <summary>
    /// Two ways to be open. Where a level opens on its own (auto), a row is open unless the user
    /// closed it; elsewhere it is open only if the user opened it. A key can sit in both sets, and
    /// auto decides which one is read.
    /// </summary>
    private bool IsOpen(string key, bool auto) => auto ? !_closed.Contains(key) : _open.Contains(key);

    private void Toggle(NavRow row)
    {
        row.IsOpen = !row.IsOpen;
        // The hand toggle goes into whichever set IsOpen reads for this row right now. Countries
        // and leagues under auto-open record closings, and everything else records openings. Event
        // rows never auto-open, so they always record in _open.
        if ((row is CountryRow && _autoOpenCountries) || (row is LeagueRow && _autoOpen))
        {
            if (row.IsOpen) _closed.Remove(row.Key); else _closed.Add(row.Key);
        }
        else if (row.IsOpen) _open.Add(row.Key);
        else _open.Remove(row.Key);

        ReplaceChildren(row);

        // more markets landed on the server since the list cached
        if (row is EventRow { IsOpen: true } toggled && !toggled.Info.MarketsComplete)
            _ = LoadMarketsAsync(toggled);
    }

    private void ReplaceChildren(NavRow row)
    {
        int i = Rows.IndexOf(row);
        // A row from an earlier build is no longer listed once Rows has been replaced, for example
        // when a market load finishes after a rebuild. There is nothing to patch then.
        if (i < 0) return;
        while (i + 1 < Rows.Count && Rows[i + 1].Level > row.Level) Rows.RemoveAt(i + 1);
        if (!row.IsOpen || row.Children is null) return;

        var flat = new List<NavRow>();
        // A child's guide lines are its parent's plus one flag: whether the parent has siblings
        // below it. For example, ancestors [true] on a row that is not last give the children
        // [true, true].
        var childAncestors = row.AncestorLines.Append(!row.IsLast).ToArray();
        Flatten(row.Children(), childAncestors, flat);
        for (int k = 0; k < flat.Count; k++)
            Rows.Insert(i + 1 + k, flat[k]);
    }

    private async Task LoadMarketsAsync(EventRow row)
    {
        // The flag belongs to this row object, so a second toggle during the load does not start
        // another one.
        if (row.IsLoading) return;
        row.IsLoading = true;
        row.MarketsText = Loc.I.LoadingShort;
        var info = await _catalog.LoadEventAsync(row.Info.Id);
        row.IsLoading = false;
        if (info is not null) row.Info = info;
        row.MarketsText = "";
        // If the user closed the row while the load ran, its children stay out.
        if (row.IsOpen) ReplaceChildren(row);
    }

    // ---- cards ----

    private void BuildCards()
    {
        // the rows show only the visible events — the search and day filters apply to cards too
        var rows = new List<CardRowItem>();
        // _columns is at least 1, so the loop ends. For example, 7 events in 3 columns give rows
        // of 3, 3 and 1.
        for (int i = 0; i < _tabEvents.Count; i += _columns)
        {
            var cards = _tabEvents.Skip(i).Take(_columns).Select(BuildCard).ToList();
            rows.Add(new CardRowItem(cards, _columns));
        }
        CardRows = new ObservableCollection<CardRowItem>(rows);
    }

    private GameCard BuildCard(EventInfo e)
    {
        var comp = _comps.GetValueOrDefault(e.CompetitionId);
        string meta = comp is null ? "" : string.Join(" · ", new[] { comp.Country, comp.Name }.Where(s => s.Length > 0));
        var card = new GameCard(e, meta, e.IsLive ? Loc.I.LiveBadge : StartText(e.StartUtc),
                                e.Markets.FirstOrDefault() is { } first ? VolumeText(first.Matched) : "",
                                _favLeagues.Contains(e.CompetitionId),
                                (leagueId, on) => SetLeagueFavorite(e.CompetitionId, on))
        {
            MarketColumns = _marketColumns,
        };
        card.Toggle = new RelayCommand(_ => _ = ToggleCardAsync(card));
        if (e.IsLive && _catalog.Scores.TryGetValue(e.Id, out var s)) card.Live = s;
        // Cards remembered as open reopen on every card build, and each incomplete one starts a
        // load.
        if (_openCards.Contains(e.Id)) _ = ToggleCardAsync(card, forceOpen: true);
        return card;
    }

    private async Task ToggleCardAsync(GameCard card, bool forceOpen = false)
    {
        // forceOpen keeps a card open even if it already is, rather than flipping it shut.
        card.IsExpanded = forceOpen || !card.IsExpanded;
        if (!card.IsExpanded)
        {
            _openCards.Remove(card.Info.Id);
            card.Markets.Clear();
            return;
        }
        _openCards.Add(card.Info.Id);
        // The cached markets show at once, and the load below refills the card when it lands.
        FillCard(card);
        if (card.Info.MarketsComplete || card.IsLoading) return;
        card.IsLoading = true;
        card.MarketsText = Loc.I.LoadingShort;
        var info = await _catalog.LoadEventAsync(card.Info.Id);
        card.IsLoading = false;
        if (info is not null) card.Info = info;
        card.MarketsText = "";
        // The user may have collapsed the card during the load.
        if (card.IsExpanded) FillCard(card);
    }

    private void FillCard(GameCard card)
    {
        card.Markets.Clear();
        var evInfo = card.Info;
        foreach (var m in FavoritesFirst(evInfo.Markets))
        {
            card.Markets.Add(new CardMarket(m.Id, evInfo.Id, m.Name, VolumeText(m.Matched),
                                            IsFavoriteMarket(m), (_, _, on) => SetMarketFavorite(m.Name, on))
            {
                Open = new RelayCommand(_ => OpenLadder?.Invoke(evInfo.Id, m.Id, evInfo.Name, m.Name)),
            });
        }
    }

    // ---- favourites ----

    /// <summary>One star's press: market, event or league — each toggle keeps every visible row
    /// of the key in step.</summary>
    private void OnRowFavorite(FavoriteRow row)
    {
        switch (row)
        {
            case MarketRow m: SetMarketFavorite(m.Market.Name, m.IsFavorite); break;
            case EventRow e: SetEventFavorite(e.FavoriteId, e.IsFavorite); break;
            case LeagueRow l: SetLeagueFavorite(l.FavoriteId, l.IsFavorite); break;
        }
    }

    /// <summary>Stars by name: every market carrying <paramref name="name"/> is favourite, in the
    /// tree and on the cards alike; the bare name is what is persisted.</summary>
    private void SetMarketFavorite(string name, bool on)
    {
        name = name.Trim();
        if (on) _favMarketNames.Add(name); else _favMarketNames.Remove(name);
        // Only the name list is rewritten. Ids still waiting for migration are left as they are.
        _settings.FavoriteMarketNames = [.. _favMarketNames];
        // Every visible tree row and card market with the same trimmed name follows, ignoring
        // case.
        foreach (var m in Rows.OfType<MarketRow>())
            if (string.Equals(m.Market.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))
                m.SetFavoriteSilently(on);
        foreach (var card in CardRows.SelectMany(r => r.Cards))
            foreach (var cm in card.Markets)
                if (string.Equals(cm.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))
                    cm.SetFavoriteSilently(on);
        SavedFavorite("m:" + name, on);
    }

    /// <summary>Stars by event id.</summary>
    private void SetEventFavorite(string eventId, bool on)
    {
        if (on) _favEvents.Add(eventId); else _favEvents.Remove(eventId);
        _settings.FavoriteEventIds = [.. _favEvents];
        SavedFavorite("e:" + eventId, on);
    }

    /// <summary>The leagues the cards can reach carry the star too, kept in step across views.</summary>
    private void SetLeagueFavorite(string compId, bool on)
    {
        if (on) _favLeagues.Add(compId); else _favLeagues.Remove(compId);
        _settings.FavoriteCompetitionIds = [.. _favLeagues];
        foreach (var card in CardRows.SelectMany(r => r.Cards).Where(c => c.Info.CompetitionId == compId))
            card.SetFavoriteSilently(on);
        foreach (var l in Rows.OfType<LeagueRow>().Where(r => r.FavoriteId == compId))
            l.SetFavoriteSilently(on);
        SavedFavorite("l:" + compId, on);
    }

    /// <summary>The shared tail of the three favourite toggles: persist and, in favourites-only
    /// mode or on a tab of starred games or leagues, rebuild.</summary>
    private void SavedFavorite(string key, bool on)
    {
        _settings.Save();
        Log.Info("NAV", "favorito " + (on ? "+" : "-") + " " + key);
        // Posted, so the rebuild runs after the current star handler returns.
        if (_favOnly || _tab is NavTab.Games or NavTab.Leagues) Dispatcher.UIThread.Post(Rebuild);
    }

    // ---- screenshot support ----

    /// <summary>Opens the first country, league and event of the tree in turn so the screenshot
    /// shows an open event; in grid view the first card is opened too.</summary>
    internal async Task OpenFirstPathForSnapshotAsync()
    {
        foreach (var kind in new[] { typeof(CountryRow), typeof(LeagueRow), typeof(EventRow) })
        {
            // This is an exact type match, and Rows is searched again each round because the
            // previous Toggle inserted the children.
            var target = Rows.FirstOrDefault(r => r.GetType() == kind);
            if (target is null) break;
            if (!target.IsOpen) Toggle(target);
            await Task.Delay(150);
        }
        // grid snapshots show one open card
        if (_isGridView)
        {
            var card = CardRows.FirstOrDefault()?.Cards.FirstOrDefault();
            if (card is { IsExpanded: false }) await ToggleCardAsync(card);
        }
    }

    // ---- formatting ----

    /// <summary>Time of a start, local clock — just the time today, date and time otherwise.</summary>
    private static string StartText(DateTime startUtc)
    {
        var local = startUtc.ToLocalTime();
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // The invariant culture gives the same layout in every language: "HH:mm" today, day/month
        // and time otherwise.
        return local.Date == DateTime.Today ? local.ToString("HH:mm", culture) : local.ToString("dd/MM HH:mm", culture);
    }

    /// <summary>
    /// For example, 1,240 shows as "1.2k", 2,500,000 as "2.5M" and 999 as "999". The invariant
    /// culture keeps the decimal point fixed.
    /// </summary>
    private static string VolumeText(decimal v) => v switch
    {
        >= 1_000_000 => (v / 1_000_000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M",
        >= 1_000 => (v / 1_000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "k",
        _ => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>Settings keys the navigator does not shape the rebuild by — the shell's visuals, the
    /// ladder and order policies, shortcuts, sound, profiles, the login remembering and the like.</summary>
    private static readonly string[] NotNavigator =
    [
        nameof(AppSettings.DarkTheme), nameof(AppSettings.Accent), nameof(AppSettings.ThemeColors),
        nameof(AppSettings.UiFontFamily), nameof(AppSettings.UiNumericFamily), nameof(AppSettings.UiFontScale),
        nameof(AppSettings.UiFontWeight), nameof(AppSettings.TextRendering), nameof(AppSettings.TextHinting),
        nameof(AppSettings.CornerRadius), nameof(AppSettings.ThemeType), nameof(AppSettings.SavedThemes),
        nameof(AppSettings.ThemeName), nameof(AppSettings.FontsVersion),
        nameof(AppSettings.Ladder), nameof(AppSettings.LadderStake), nameof(AppSettings.PlaceOnRelease), nameof(AppSettings.AutoCentreOnLeave),
        nameof(AppSettings.ConfirmBets), nameof(AppSettings.CancelOnHedge), nameof(AppSettings.CountClosingFee),
        nameof(AppSettings.CancelNewestOnClick), nameof(AppSettings.WarnCloseNotHedged), nameof(AppSettings.WarnCloseUnmatched),
        nameof(AppSettings.CrossMatchBinary), nameof(AppSettings.CancelKeysWholeLadder), nameof(AppSettings.BrushWithoutKey),
        nameof(AppSettings.Shortcuts),
        nameof(AppSettings.Sounds), nameof(AppSettings.SoundsOn), nameof(AppSettings.SoundVolume),
        nameof(AppSettings.Profiles), nameof(AppSettings.AutoProfiles), nameof(AppSettings.RecentColours),
        nameof(AppSettings.ConfirmExit), nameof(AppSettings.FrontOnHover), nameof(AppSettings.ShowTooltips),
        nameof(AppSettings.RememberMe), nameof(AppSettings.RememberedUsername),
        nameof(AppSettings.ShowCounts), nameof(AppSettings.ShowVolume), nameof(AppSettings.ShowGuides),
    ];
}
