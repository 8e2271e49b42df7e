using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CyraVan.App.Catalog;
using CyraVan.App.Infrastructure;
using CyraVan.App.Provider.Mm;
using CyraVan.App.Settings;
using CyraVan.App.Text;

namespace CyraVan.App.Ladder;

/// <summary>
/// The ladder window: one market, one painted pane per runner (head, presets, price grid,
/// bets and graph footer) under the painted top. Borderless; the book and the offers are
/// polled once a second while it is open, and pushed offers are merged as they come.
/// </summary>
public sealed partial class LadderWindow : Window
{
    /// <summary>The open ladders, oldest first. Previews are never listed.</summary>
    private static readonly List<LadderWindow> Ladders = new();

    public static LadderWindow? Last => Ladders.LastOrDefault();
    public static IEnumerable<LadderWindow> All => Ladders.ToList();

    private readonly ILadderSource _source;
    private readonly string _eventId;
    private string _marketId;
    private readonly Func<string, Task<IReadOnlyList<(string Id, string Name)>>>? _loadMarkets;
    private readonly Func<string, LiveScore?>? _loadScore;
    private readonly AppSettings _settings;
    private IProfile _profile;
    /// <summary>The profile picked for this slot by name; null lets the rules (or the main settings) decide.</summary>
    private string? _profileName;
    /// <summary>The market's sport as the catalog keys it (e.g. "SportSoccer"), for the automatic rules.</summary>
    private string? _sportKey;
    private List<SlotColumn>? _slotColumns;

    private List<RunnerPane> _panes = new();
    /// <summary>This market's offers by id, and what each looked like last time (for the sounds).</summary>
    private readonly Dictionary<string, MmOffer> _offers = new();
    private readonly Dictionary<string, (decimal Matched, decimal Remaining, string Status)> _seen = new();
    private bool _primed;
    private IReadOnlyList<(string Id, string Name)> _markets = Array.Empty<(string, string)>();
    private CancellationTokenSource? _cts;
    private bool _closeConfirmed;

    private readonly LadderBody _body;
    private readonly Border _frame = new();
    private readonly Border _notice;
    private readonly TextBlock _noticeText = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly List<PaintedPart> _parts = new();
    private MatchTimelineBar? _timelineBar;

    public string EventName { get; private set; }
    public string MarketName { get; private set; }
    public MarketBook? Book { get; private set; }
    public LiveScore? Score { get; private set; }
    public bool IsLive => _source.IsLive;
    public bool IsPreview { get; }
    public int Slot { get; private set; }
    public bool GraphOn { get; private set; }
    /// <summary>The match timeline bar, where the market has one.</summary>
    public bool TimelineOn { get; private set; } = true;
    public bool Compact { get; private set; }
    public LadderStyle CurrentLook => _profile.Ladder;
    public AppSettings? Settings => _settings;
    /// <summary>The pane whose stake box takes the typed digits.</summary>
    internal RunnerPane? KeysPane { get; private set; }

    private LadderWindow(ILadderSource source, string eventId, string marketId, string eventName, string marketName,
        AppSettings settings, IProfile profile, string? profileName, bool preview,
        Func<string, Task<IReadOnlyList<(string Id, string Name)>>>? loadMarkets, Func<string, LiveScore?>? loadScore)
    {
        _source = source;
        _eventId = eventId;
        _marketId = marketId;
        EventName = eventName;
        MarketName = marketName;
        _settings = settings;
        _profileName = profileName;
        _profile = profile;
        _loadMarkets = loadMarkets;
        _loadScore = loadScore;
        IsPreview = preview;

        Title = marketName.Length > 0 ? $"{eventName} - {marketName}" : eventName;
        SizeToContent = SizeToContent.Width;
        Height = 760;
        MinWidth = 320;
        MinHeight = 320;

        _notice = new Border
        {
            Child = _noticeText, IsVisible = false, Padding = new Thickness(10, 6),
            Margin = new Thickness(8), CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); _notice.IsVisible = false; };
        _body = new LadderBody(this) { Child = new Panel { Children = { _frame, _notice } } };
        Content = _body;
        LadderStyle.Changed += OnStyleChanged;
        App.SettingsApplied += OnSettingsApplied;
        Relayout();

        if (preview) return;
        WindowChrome.Borderless(this);
        Opened += (_, _) => { _ = Start(); _ = LoadMarketsAsync(); };
        Closing += OnClosing;
        // Guardado antes de fechar: depois a janela já não sabe onde estava (a posição volta a 0,0).
        Closing += (_, e) => { if (!e.Cancel) SaveLayout(); };
        Closed += (_, _) =>
        {
            Stop();
            Ladders.Remove(this);
            _settings.Save();
        };
        // Com a opção ligada, a ladder vem para a frente quando o rato entra.
        PointerEntered += (_, _) => { if (_settings.FrontOnHover && !IsActive) Activate(); };
    }

    /// <summary>
    /// Opens a ladder on the market, in the lowest slot no open ladder holds, with that slot's
    /// stored layout. loadMarkets lists the event's markets (switching and line stepping);
    /// loadScore gives the live score shown in the info row; sportKey (the catalog's
    /// <see cref="Sport.NameKey"/>) lets the automatic profile rules see the sport.
    /// </summary>
    public static void Open(Window owner, ILadderSource source, string eventId, string marketId, string eventName, string marketName,
        Func<string, Task<IReadOnlyList<(string Id, string Name)>>>? loadMarkets = null, Func<string, LiveScore?>? loadScore = null,
        string? sportKey = null)
    {
        var settings = (Application.Current as App)?.Settings ?? new AppSettings();
        int slot = 0;
        while (Ladders.Any(w => w.Slot == slot)) slot++;
        var stored = slot < settings.LadderSlots.Count ? settings.LadderSlots[slot] : null;
        var w = new LadderWindow(source, eventId, marketId, eventName, marketName, settings,
            ProfileFor(settings, stored?.Profile, sportKey, AutoProfileRule.KindOf(marketName)), stored?.Profile, false, loadMarkets, loadScore)
        {
            Slot = slot,
            _sportKey = sportKey,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        if (stored != null) w.ApplyLayout(stored);
        Ladders.Add(w);
        Log.Info("LADDER", $"aberta {eventName} / {marketName} no slot {slot}");
        w.Show(owner);
    }

    /// <summary>Closes every ladder without the close warnings (sign-out).</summary>
    public static void CloseAll()
    {
        foreach (var w in Ladders.ToList())
        {
            w._closeConfirmed = true;
            w.Close();
        }
    }

    public static Color StakeColor(LadderColors colors, StakeType type) => type switch
    {
        StakeType.L => colors.StakeL,
        StakeType.P => colors.StakeP,
        StakeType.M => colors.StakeM,
        _ => colors.StakeS,
    };

    // --- a pré-visualização das opções: o corpo de uma ladder demo, com o perfil em edição ---

    public static LadderWindow CreatePreview(AppSettings settings, IProfile profile) =>
        new(new DemoLadderSource(), "e", "m", "Arsenal v Liverpool", "Match Odds", settings, profile, null, true, null, null);

    /// <summary>Hands the body over to the preview; the window itself is never shown.</summary>
    public Control TakeBody()
    {
        Content = null;
        return _body;
    }

    public Task StartPreviewAsync() => Start();

    public void ReleasePreview()
    {
        Stop();
        // Never shown, but its platform window exists: closing frees it.
        Close();
    }

    // --- feed ---

    private Task Start()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _source.OffersPushed -= OnOffersPushed;
        _source.OffersPushed += OnOffersPushed;
        return FeedAsync(_marketId, _cts.Token);
    }

    private void Stop()
    {
        _cts?.Cancel();
        _source.OffersPushed -= OnOffersPushed;
        LadderStyle.Changed -= OnStyleChanged;
        App.SettingsApplied -= OnSettingsApplied;
        _noticeTimer.Stop();
    }

    private async Task FeedAsync(string marketId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var book = await _source.BookAsync(_eventId, marketId, ct);
                var offers = await _source.OffersAsync(ct);
                // A market switched while the answer was on its way drops the answer.
                if (ct.IsCancellationRequested || marketId != _marketId) return;
                ApplyBook(book);
                Merge(offers, full: true, sound: true);
                Recalc();
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { Log.Info("LADDER", $"book {marketId} falhou: {ex.GetType().Name} {ex.Message}"); }
            try { await Task.Delay(1000, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    // O push chega na thread do socket: passa para a da interface antes de mexer no estado.
    private void OnOffersPushed(List<MmOffer> offers) => Dispatcher.UIThread.Post(() =>
    {
        Merge(offers, full: false, sound: true);
        Recalc();
    });

    private void ApplyBook(MarketBook book)
    {
        Book = book;
        Score = _loadScore?.Invoke(_eventId);
        if (EventName.Length == 0) EventName = book.EventName;
        if (MarketName.Length == 0) MarketName = book.Name;
        var runners = book.Runners.OrderBy(r => r.SortPriority).ToList();
        bool relayout = !runners.Select(r => r.Id).SequenceEqual(_panes.Select(p => p.Id))
                        || (book.Timeline != null && TimelineOn && !Compact) != (_timelineBar != null);
        if (relayout)
        {
            var old = _panes.ToDictionary(p => p.Id);
            _panes = runners.Select((r, i) => old.GetValueOrDefault(r.Id) ?? NewPane(r, i)).ToList();
        }
        var now = DateTime.UtcNow;
        foreach (var p in _panes)
        {
            var rb = runners.First(r => r.Id == p.Id);
            p.Name = rb.Name;
            p.Runner = rb;
            p.Record(rb, now);
        }
        if (relayout) Relayout();
        if (_timelineBar != null) _timelineBar.Timeline = book.Timeline;
    }

    private RunnerPane NewPane(RunnerBook rb, int index)
    {
        var p = new RunnerPane(this, rb.Id, rb.Name) { Type = CurrentLook.StakeType };
        p.SetStake(_profile.LadderStake);
        ApplyColumn(p, index);
        return p;
    }

    // A coluna guardada neste slot para este lugar: stake, tipo, apostas e intervalo do gráfico.
    private void ApplyColumn(RunnerPane p, int index)
    {
        if (_slotColumns == null || index >= _slotColumns.Count || _slotColumns[index] is not { } col) return;
        if (decimal.TryParse(col.Stake, NumberStyles.Number, CultureInfo.InvariantCulture, out var stake)) p.SetStake(stake);
        p.Type = (StakeType)Math.Clamp(col.StakeType, 0, 3);
        p.BetsOn = col.Bets;
        p.GraphSpan = GraphStrip.SpanOf(col.GraphSpan);
    }

    /// <summary>Works out every pane's P/L from the matched offers, and repaints.</summary>
    private void Recalc()
    {
        var mine = _offers.Values.ToList();
        var market = PnL.IfWins(_panes.Select(p => p.Id), mine);
        foreach (var p in _panes)
        {
            p.Mine = mine.Where(o => o.RunnerId == p.Id).ToList();
            p.OwnWin = PnL.IfWins(new[] { p.Id }, p.Mine)[p.Id];
            p.OwnLose = p.Mine.Where(o => o.Matched > 0).Sum(o => o.IsBack ? -o.Matched : o.Matched);
            p.MarketIfWin = market[p.Id];
            // If it loses, the worst of the others winning; alone in the market, its own book.
            var others = _panes.Where(x => x != p).Select(x => market[x.Id]).ToList();
            p.IfLose = others.Count > 0 ? others.Min() : p.OwnLose;
            p.WhatIf = WhatIfFor(p);
        }
        Repaint();
    }

    private void Repaint()
    {
        foreach (var part in _parts) part.InvalidateVisual();
    }

    private void OnStyleChanged()
    {
        // A pré-visualização segue também o stake e o tipo por omissão do perfil em edição.
        if (IsPreview) foreach (var p in _panes) { p.SetStake(_profile.LadderStake); p.Type = CurrentLook.StakeType; }
        Relayout();
    }

    // Cancelar nas opções repõe perfis novos (outros objectos): o da janela volta a ser procurado pelo nome.
    private void OnSettingsApplied()
    {
        if (_profile is Profile p) _profile = ProfileBook.Find(_settings.Profiles, p.Name) ?? (IProfile)_settings;
        Relayout();
    }

    // --- layout ---

    /// <summary>Builds the body again: top, timeline, and one column of parts per runner.</summary>
    private void Relayout()
    {
        _parts.Clear();
        var look = CurrentLook;
        var c = look.Colors();
        _frame.Background = new SolidColorBrush(c.WindowBg);
        _notice.Background = new SolidColorBrush(c.HeaderBg);
        _noticeText.Foreground = new SolidColorBrush(c.HeaderText);

        var dock = new DockPanel();
        var top = Part(new LadderTop());
        top.Pressed += (id, _) => OnTopPressed(id, top);
        DockPanel.SetDock(top, Dock.Top);
        dock.Children.Add(top);
        _timelineBar = null;
        if (!Compact && TimelineOn && Book?.Timeline is { } tl)
        {
            _timelineBar = Part(new MatchTimelineBar { Timeline = tl });
            DockPanel.SetDock(_timelineBar, Dock.Top);
            dock.Children.Add(_timelineBar);
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var p in _panes) row.Children.Add(PaneView(p, look));
        dock.Children.Add(row);
        _frame.Child = dock;
    }

    private T Part<T>(T part) where T : PaintedPart
    {
        _parts.Add(part);
        return part;
    }

    private Control PaneView(RunnerPane p, LadderStyle look)
    {
        var view = new Grid { Width = p.Width, RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto") };
        var head = Part(new RunnerHead { Pane = p });
        head.Pressed += (id, e) => OnHeadPressed(p, id, head);
        view.Children.Add(head);

        var grid = Part(new PriceGrid(p));
        grid.Pressed += (id, e) => OnGridPressed(p, grid, id, e);
        grid.Released += id => OnGridReleased(p, id);
        grid.HoverChanged += _ => { p.WhatIf = WhatIfFor(p); head.InvalidateVisual(); };
        grid.PointerEntered += (_, _) => _hoverPane = p;
        p.Grid = grid;
        Grid.SetRow(grid, 2);
        view.Children.Add(grid);
        if (Compact) return view;

        var presets = Part(new PresetStrip { Pane = p });
        presets.Pressed += (id, _) =>
        {
            if (presets.Preset(id, CurrentLook) is not { } chosen) return;
            p.Type = chosen.t;
            p.SetStake(chosen.v);
            Repaint();
        };
        Grid.SetRow(presets, look.PresetsBelowGrid ? 3 : 1);
        view.Children.Add(presets);

        if (!p.BetsOn && !GraphOn) return view;
        // O rodapé: as apostas e/ou o gráfico; com os dois ligados, o gráfico por cima das apostas.
        var footer = new Grid
        {
            Height = look.FooterHeight > 0 ? look.FooterHeight : 170,
            RowDefinitions = new RowDefinitions(p.BetsOn && GraphOn ? "*,*" : "*"),
        };
        if (GraphOn)
        {
            var graph = Part(new GraphStrip { Pane = p });
            graph.Pressed += (id, _) =>
            {
                if (!id.StartsWith("span:", StringComparison.Ordinal)) return;
                p.GraphSpan = int.Parse(id[5..], CultureInfo.InvariantCulture);
                graph.InvalidateVisual();
            };
            footer.Children.Add(graph);
        }
        if (p.BetsOn)
        {
            var bets = Part(new BetsPanel { Pane = p });
            bets.Pressed += (id, e) =>
            {
                if (id.StartsWith("cancel:", StringComparison.Ordinal))
                    _ = CancelAsync(p.Mine.Where(o => o.Id == id[7..]));
            };
            Grid.SetRow(bets, GraphOn ? 1 : 0);
            footer.Children.Add(bets);
        }
        Grid.SetRow(footer, 4);
        view.Children.Add(footer);
        return view;
    }

    public void ToggleCompact()
    {
        Compact = !Compact;
        Relayout();
    }

    private void ToggleGraph()
    {
        GraphOn = !GraphOn;
        Relayout();
    }

    private void ToggleTimeline()
    {
        TimelineOn = !TimelineOn;
        Relayout();
    }

    private void OnTopPressed(string id, Control anchor)
    {
        switch (id)
        {
            case "markets": TitleMenu(anchor); break;
            case "cashout": _ = CashOutAsync(); break;
            case "lineup" or "linedown":
                if (LineStepTarget(id == "lineup" ? 1 : -1) is { } line) SwitchMarket(line.Id, line.Name);
                break;
            case "close" when !IsPreview: Close(); break;
            case "min" when !IsPreview: WindowState = WindowState.Minimized; break;
        }
    }

    // --- markets and lines ---

    private async Task LoadMarketsAsync()
    {
        if (_loadMarkets == null) return;
        try { _markets = await _loadMarkets(_eventId); }
        catch (Exception ex) { Log.Info("LADDER", $"mercados de {_eventId} falharam: {ex.GetType().Name}"); }
        Repaint();
    }

    private void SwitchMarket(string marketId, string marketName)
    {
        if (marketId == _marketId) return;
        _marketId = marketId;
        MarketName = marketName;
        Title = $"{EventName} - {marketName}";
        Book = null;
        _panes = new();
        _offers.Clear();
        _seen.Clear();
        _primed = false;
        KeysPane = null;
        Relayout();
        _ = Start();
    }

    /// <summary>A market name with its line number blanked: "Over/Under 2.5 Goals" gives "Over/Under # Goals".</summary>
    internal static string LineKey(string name) => Regex.Replace(name, @"\d+(?:[.,]\d+)?", "#");

    internal static decimal? LineOf(string name)
    {
        var m = Regex.Match(name, @"\d+(?:[.,]\d+)?");
        return m.Success && decimal.TryParse(m.Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>The event's markets that are this one at another line, lowest line first.</summary>
    private List<(string Id, string Name)> Lines()
    {
        if (LineOf(MarketName) == null) return new();
        var key = LineKey(MarketName);
        return _markets.Where(m => LineKey(m.Name) == key && LineOf(m.Name) != null).OrderBy(m => LineOf(m.Name)).ToList();
    }

    public bool HasLines => Lines().Count > 1;

    /// <summary>The next line up (+1) or down (-1), or null at the end of the lines.</summary>
    public (string Id, string Name)? LineStepTarget(int direction)
    {
        var lines = Lines();
        int at = lines.FindIndex(m => m.Id == _marketId) + direction;
        return at >= 0 && at < lines.Count && lines[at].Id != _marketId ? lines[at] : null;
    }

    // --- menus ---

    private static void Item(ContextMenu menu, string header, Action act, bool? check = null)
    {
        var item = new MenuItem { Header = check is { } on ? (on ? "✓  " : "     ") + header : header };
        item.Click += (_, _) => act();
        menu.Items.Add(item);
    }

    /// <summary>The event's markets to switch to, and the window's own switches.</summary>
    public void TitleMenu(Control anchor)
    {
        if (IsPreview) return;
        var menu = new ContextMenu();
        if (_markets.Count == 0)
            menu.Items.Add(new MenuItem { Header = Loc.I.Pick("Sem outros mercados", "Sin otros mercados", "No other markets", "Nema drugih tržišta"), IsEnabled = false });
        foreach (var (id, name) in _markets)
            Item(menu, name, () => SwitchMarket(id, name), id == _marketId);
        menu.Items.Add(new Separator());
        Item(menu, Loc.I.Pick("Sempre à frente", "Siempre delante", "Always on top", "Uvek na vrhu"), () => Topmost = !Topmost, Topmost);
        Item(menu, Loc.I.Pick("Modo compacto", "Modo compacto", "Compact mode", "Kompaktni režim"), ToggleCompact, Compact);
        Item(menu, Loc.I.Pick("Fechar", "Cerrar", "Close", "Zatvori"), Close);
        menu.Open(anchor);
    }

    /// <summary>The profile, the graph, centring, and the market-wide cash out and cancel.</summary>
    public void BodyMenu(Control anchor)
    {
        if (IsPreview) return;
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = Loc.I.Pick("Perfil", "Perfil", "Profile", "Profil"), IsEnabled = false });
        Item(menu, Loc.I.Pick("Principal", "Principal", "Main", "Glavni"), () => UseProfile(null), _profile is AppSettings);
        foreach (var prof in _settings.Profiles)
            Item(menu, prof.Name, () => UseProfile(prof), ReferenceEquals(_profile, prof));
        menu.Items.Add(new Separator());
        Item(menu, Loc.I.Pick("Gráfico", "Gráfico", "Graph", "Grafikon"), ToggleGraph, GraphOn);
        Item(menu, Loc.I.Pick("Linha do jogo", "Línea del partido", "Match timeline", "Tok utakmice"), ToggleTimeline, TimelineOn);
        ViewItems(menu);
        Item(menu, Loc.I.Pick("Centrar as ladders", "Centrar las ladders", "Centre the ladders", "Centriraj lestvice"), CentreAll);
        Item(menu, Loc.I.Pick("Fechar a posição (cash out)", "Cerrar la posición (cash out)", "Close the position (cash out)", "Zatvori poziciju (cash out)"), () => _ = CashOutAsync());
        Item(menu, Loc.I.Pick("Cancelar todas as por casar", "Cancelar todas las no casadas", "Cancel all unmatched", "Otkaži sve neuparene"),
            () => _ = CancelAsync(_panes.SelectMany(p => p.Mine)));
        menu.Open(anchor);
    }

    private void UseProfile(Profile? profile)
    {
        _profileName = profile?.Name;
        _profile = profile ?? (IProfile)_settings;
        Relayout();
    }

    private void CentreAll()
    {
        foreach (var p in _panes) p.Grid?.Centre();
        Repaint();
    }

    // --- profile and slot ---

    /// <summary>
    /// The slot's profile by name, else the first automatic rule that matches the market's sport
    /// and kind and names a profile that exists, else the main settings.
    /// </summary>
    internal static IProfile ProfileFor(AppSettings s, string? name, string? sportKey, string kind)
    {
        if (!string.IsNullOrEmpty(name) && ProfileBook.Find(s.Profiles, name) is { } named) return named;
        foreach (var rule in s.AutoProfiles.Where(r => r.Matches(sportKey, kind)))
            if (ProfileBook.Find(s.Profiles, rule.Profile) is { } byRule) return byRule;
        return s;
    }

    /// <summary>Writes this window's live layout into its slot of the settings (not to disk).</summary>
    public void SaveLayout()
    {
        while (_settings.LadderSlots.Count <= Slot) _settings.LadderSlots.Add(null!);
        var old = _settings.LadderSlots[Slot];
        _settings.LadderSlots[Slot] = new LadderSlot
        {
            Bounds = new[] { Position.X, Position.Y, (int)Math.Round(Bounds.Width), (int)Math.Round(Bounds.Height) },
            TopMost = Topmost,
            Maximized = WindowState == WindowState.Maximized,
            Compact = Compact,
            GraphOn = GraphOn,
            Profile = _profileName,
            Columns = _panes.Count == 0 ? _slotColumns : _panes.Select(p => new SlotColumn
            {
                Stake = p.Stake.ToString("0.##", CultureInfo.InvariantCulture),
                StakeType = (int)p.Type,
                Bets = p.BetsOn,
                GraphSpan = GraphStrip.Minutes(p.GraphSpan),
            }).ToList(),
            // Estes não se mexem aqui: ficam como estavam.
            RunnerCounts = old?.RunnerCounts,
            RunnerColumns = old?.RunnerColumns,
            TimelineOn = TimelineOn,
        };
    }

    /// <summary>Takes a stored layout live: place, size, on-top, compact, graph, timeline, profile and the panes' stakes.</summary>
    public void ApplyLayout(LadderSlot slot)
    {
        if (slot.Bounds is { Length: 4 } b && b[2] > 0 && b[3] > 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(b[0], b[1]);
            SizeToContent = SizeToContent.Manual;
            Width = b[2];
            Height = b[3];
        }
        Topmost = slot.TopMost;
        WindowState = slot.Maximized ? WindowState.Maximized : WindowState.Normal;
        Compact = slot.Compact;
        GraphOn = slot.GraphOn;
        TimelineOn = slot.TimelineOn;
        _profileName = slot.Profile;
        _profile = ProfileFor(_settings, slot.Profile, _sportKey, AutoProfileRule.KindOf(MarketName));
        _slotColumns = slot.Columns;
        for (int i = 0; i < _panes.Count; i++) ApplyColumn(_panes[i], i);
        Relayout();
    }

    // --- closing ---

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only a close asked for here warns; the owner closing or the app ending does not.
        if (_closeConfirmed || e.CloseReason != WindowCloseReason.WindowClosing) return;
        var warnings = new List<string>();
        if (_profile.WarnCloseUnmatched && _offers.Values.Any(o => o.IsUnmatched))
            warnings.Add(Loc.I.Pick("Há ordens por casar neste mercado.", "Hay órdenes sin casar en este mercado.",
                "There are unmatched orders in this market.", "Na ovom tržištu ima neuparenih naloga."));
        if (_profile.WarnCloseNotHedged && _panes.Any(p => Math.Abs(p.OwnWin - p.OwnLose) >= 0.01m))
            warnings.Add(Loc.I.Pick("A posição não está coberta (sem hedge).", "La posición no está cubierta (sin hedge).",
                "The position is not hedged.", "Pozicija nije pokrivena (bez hedža)."));
        if (warnings.Count == 0) return;
        e.Cancel = true;
        var close = Loc.I.Pick("Fechar", "Cerrar", "Close", "Zatvori");
        if (!await Dialogs.Confirm(this, Title ?? close, string.Join("\n", warnings), close, Loc.I["Cancel"])) return;
        _closeConfirmed = true;
        Close();
    }

    /// <summary>A short message over the bottom of the ladder, gone after a few seconds.</summary>
    private void Notice(string text)
    {
        _noticeText.Text = text;
        _notice.IsVisible = true;
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }
}
