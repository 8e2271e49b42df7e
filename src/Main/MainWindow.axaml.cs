using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using CyraVan.App.Provider.Mm;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CyraVan.App.Catalog;
using CyraVan.App.Infrastructure;
using CyraVan.App.Settings;
using CyraVan.App.Text;
using CyraVan.App.Ladder;
using CyraVan.App.Tree;

namespace CyraVan.App.Main;

public partial class MainWindow : Window
{
    readonly MmSession? _session;
    readonly string _user;
    readonly AppSettings _settings;
    decimal? _balance;
    MmFunds _funds;
    readonly CancellationTokenSource _fundsCts = new();
    readonly string _currency;   // a moeda da conta, já resolvida — única fonte da verdade
    DispatcherTimer _scaleSave;
    bool _closeConfirmed;   // o utilizador já confirmou; vai fechar de seguida
    bool _signingOut;       // "sair da conta": fechar e voltar ao ecrã de login, sem perguntar

    public event Action? SignedOut;

    public MainWindow() : this(null) { }

    public MainWindow(MmSession session)
    {
        _session = session;
        _user = session?.DisplayName ?? "";
        _balance = session?.Balance;
        _currency = session?.Currency;
        // The account currency is published globally before any header or amount is rendered.
        Currency.AccountCurrency = _currency;
        _settings = (Avalonia.Application.Current as App)?.Settings ?? new AppSettings();
        InitializeComponent();
        BindLists();
        WindowChrome.Borderless(this);

        // The refresh interval is read through a lambda, so a settings change applies without
        // rebuilding the catalog. It is kept between 1 and 15 minutes.
        var catalog = session is null
            ? (ICatalog)new DemoCatalog()
            : new MmCatalog(session.Client, () => TimeSpan.FromMinutes(Math.Clamp(_settings.CatalogRefreshMinutes, 1, 15)));
        _catalog = catalog;
        var navigator = new NavigatorViewModel(catalog, _settings);
        DataContext = navigator;
        ILadderSource ladders = session is null ? new DemoLadderSource() : new MmLadderSource(session.Client);

        async Task<IReadOnlyList<(string Id, string Name)>> LoadMarketsAsync(string id)
        {
            var ev = await catalog.LoadEventAsync(id);
            // An event that fails to load gives an empty market list rather than null.
            return ev?.Markets.Select(m => (m.Id, m.Name)).ToList()
                   ?? new List<(string, string)>();
        }

        // Events without a live score give null.
        LiveScore? LoadScore(string id) =>
            catalog.Scores.TryGetValue(id, out var s) ? s : null;

        // The event's sport, as the catalog keys it, picks the ladder's automatic profile.
        string? SportKey(string id) =>
            catalog.Sports.FirstOrDefault(s => s.Id == catalog.Events.FirstOrDefault(e => e.Id == id)?.SportId)?.NameKey;

        navigator.OpenLadder += (eventId, marketId, eventName, marketName) =>
            LadderWindow.Open(this, ladders, eventId, marketId, eventName, marketName, LoadMarketsAsync, LoadScore, SportKey(eventId));
        RenderHeader();

        // O ecrã pode ser maior que a janela: nada é fixo em pixéis, o conteúdo
        // simplesmente recalcula as colunas quando o espaço muda.
        CardsHost.SizeChanged += (_, e) => navigator.SetCardsWidth(e.NewSize.Width);

        // O idioma pode mudar a meio da sessão — a barra recompõe-se, seguindo
        // essa escolha sem reiniciar nada.
        Loc.I.PropertyChanged += OnLanguageChanged;
        // Idem para as opções (escala, montantes...): reaplicar a escala ao mudar.
        App.SettingsApplied += ApplyScale;
        App.SettingsApplied += RenderHeader;   // a divisa pode ter mudado nas opções
        ApplyScale();

        RefreshFxAsync();   // busca a taxa, se a moeda pedida estiver a faltar

        // Ctrl + roda a qualquer altura — mais direto que ir às opções para
        // afinar o tamanho do que estamos a ler.
        AddHandler(PointerWheelChangedEvent, OnCtrlWheel, RoutingStrategies.Tunnel);
        Closing += OnClosing;

        if (session is not null)
        {
            // Loop completo: fetchFunds a cada 10s. Uma falha ou timeout não mata o ciclo.
            FundsLoopAsync(session.Client, _fundsCts.Token);

            // Latência na barra do título + painel detalhado ao clicar.
            _latency = new MmLatencyProbe(session.Client);
            // The latency button shows only with a live session; the demo mode has no probe.
            LatencyButton.IsVisible = true;
            ToolTip.SetTip(LatencyButton, Loc.I.Pick("Latência à exchange em ms (ping do WebSocket, ping REST, última ordem) — clica para o painel", "Latencia al exchange en ms (ping del WebSocket, ping REST, última orden) — clic para el panel", "Latency to the exchange in ms (WebSocket ping, REST ping, last order) — click for the panel", "Kašnjenje do berze u ms (WebSocket ping, REST ping, poslednji nalog) — klikni za panel"));
            _latencyTimer.Tick += (_, _) => RenderLatency();
            _latencyTimer.Start();
            RenderLatency();
        }

        Closed += (_, _) =>
        {
            _fundsCts.Cancel();
            _latencyTimer.Stop();
            // These are static events, so they must be unsubscribed here. Otherwise the closed
            // window stays referenced and keeps repainting on every language or settings change.
            Loc.I.PropertyChanged -= OnLanguageChanged;
            App.SettingsApplied -= ApplyScale;
            App.SettingsApplied -= RenderHeader;
            _latency?.Dispose();
            LatencyWindow.CloseOpen();
            // save the navigator's state before disposing it
            navigator.SaveState();
            navigator.Dispose();
            // The navigator has disposed the catalog just above, on sign-out too; on any other close
            // the sources are also disposed here with the window.
            if (!_signingOut)
            {
                catalog.Dispose();
                (ladders as IDisposable)?.Dispose();
            }
            if (Avalonia.Application.Current is not App app) return;
            if (app.Settings.CloseTreeWithMain)
                foreach (var child in app.Tree.Windows.ToArray()) child.Close();
            // Sign-out returns before both the shutdown and the LoggedOut reopen below.
            if (_signingOut) { SignedOut?.Invoke(); return; }
            // With no client the app shuts down. With a client and no tree open, it reopens the
            // configured LoggedOut window, if settings hold one.
            if (session?.Client == null) app.Shutdown(); else if (!app.Tree.IsOpen)
            {
                var w = app.Settings.Windows.FirstOrDefault(x => x.Role == WindowRole.LoggedOut);
                if (w != null) app.Tree.OpenFromSettings(new WindowSettings { Role = WindowRole.LoggedOut, Id = w.Id }, 0, 0, 1, session?.DisplayName ?? "", session, app);
            }
        };
    }

    MmLatencyProbe? _latency;
    readonly DispatcherTimer _latencyTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    string _latencyShown = "";

    void ApplyScale()
    {
        // At a scale of 1 the ScaleHost is left out of the tree entirely, instead of applying an
        // identity transform.
        double s = Math.Clamp(_settings.UiFontScale, 0.8, 1.5);
        if (Math.Abs(s - 1) < 0.001)
        {
            // A control can have only one parent. RootGrid is detached from ScaleHost before Frame
            // takes it, and the same order applies in reverse below.
            if (!ReferenceEquals(Frame.Child, RootGrid)) { ScaleHost.Child = null; Frame.Child = RootGrid; }
            return;
        }
        // O Frame em si mantém-se estável — só o seu interior troca.
        if (!ReferenceEquals(Frame.Child, ScaleHost)) { Frame.Child = null; ScaleHost.Child = RootGrid; Frame.Child = ScaleHost; }
        ScaleHost.LayoutTransform = new ScaleTransform(s, s);
    }

    // Ctrl + roda: a escala sobe/baixa em passos de 5%. Guardar a cada passo
    // seria martelar o disco enquanto se faz scroll — guarda-se já depois,
    // com uma pausa curta sem mexidas.
    void OnCtrlWheel(object sender, PointerWheelEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0) return;
        e.Handled = true;
        // Each wheel step moves 0.05 within 0.8–1.5, for example 1.00 → 1.05. Rounding to two
        // decimals stops repeated steps from drifting in floating point.
        double next = Math.Round(Math.Clamp(_settings.UiFontScale + (e.Delta.Y > 0 ? 0.05 : -0.05), 0.8, 1.5), 2);
        // At a limit the clamped value equals the current one, so nothing is reapplied or saved.
        if (Math.Abs(next - _settings.UiFontScale) < 0.001) return;
        _settings.UiFontScale = next;
        ApplyScale();
        // The timer is restarted on every step, so the save happens 600 ms after the last step.
        _scaleSave ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _scaleSave.Stop();
        // Removing the handler before adding it keeps exactly one SaveScale subscription, however
        // many steps occur.
        _scaleSave.Tick -= SaveScale;
        _scaleSave.Tick += SaveScale;
        _scaleSave.Start();
    }

    void SaveScale(object sender, EventArgs e)
    {
        // Stopping makes each burst of steps save once, not every 600 ms.
        _scaleSave?.Stop();
        _settings.Save();
        Log.Info("UI", $"escala {_settings.UiFontScale:0.00}× (Ctrl + roda)");
    }

    async void OnClosing(object sender, WindowClosingEventArgs e)
    {
        // The handler is async void, so Cancel must be set before the first await. A confirmed
        // close then calls Close() again, and _closeConfirmed lets that second pass through
        // without asking.
        if (_closeConfirmed || _signingOut || !_settings.ConfirmExit || _settings.ReadOnly) return;
        e.Cancel = true;
        var product = "CyraVan";
        var title = Loc.I.Pick("Fechar o " + product, "Cerrar " + product, "Close " + product, "Zatvori " + product);
        if (!await Dialogs.Confirm(this, title, Loc.I.Pick("Fechar a app?", "¿Cerrar la app?", "Close the app?", "Zatvoriti aplikaciju?"),
            Loc.I.Close, Loc.I["Cancel"])) return;
        _closeConfirmed = true;
        Close();
    }

    void RenderLatency()
    {
        double? ws = Latency.WsConnected ? Latency.Ws.Last : null;
        double? rest = Latency.Rest.Last;
        double? order = Latency.Place.Last;

        // The language is part of the key because the ORDER label is localised.
        var key = $"{Latency.Ms(ws)}|{Latency.Ms(rest)}|{Latency.Ms(order)}|{Loc.I.Language}";
        if (key == _latencyShown) return;          // só repinta quando muda de verdade
        _latencyShown = key;

        var muted = (IBrush)Application.Current!.FindResource("Bp.Muted")!;
        var runs = new InlineCollection();
        void Seg(string label, double? value, bool trailing = false)
        {
            runs.Add(new Run(label + " ") { Foreground = muted });
            runs.Add(new Run(Latency.Ms(value)));
            if (!trailing) runs.Add(new Run("  ·  ") { Foreground = muted });
        }
        Seg("WS", ws);
        Seg("REST", rest, trailing: !order.HasValue);
        // The order segment appears only once an order latency exists.
        if (order.HasValue) Seg(Loc.I.Pick("ORDEM", "ORDEN", "ORDER", "NALOG"), order, trailing: true);
        LatencyText.Inlines = runs;
    }

    void Latency_Click(object sender, RoutedEventArgs e) => LatencyWindow.ShowSingle(this);

    // "ROTULO valor" — o número fica partido em dois: o rótulo discreto e o
    // valor na cor que lhe couber (âmbar para a exposição, por exemplo).
    void Pair(TextBlock block, string label, decimal? value, Func<decimal, string> money, string? valueBrush = null)
    {
        // A missing value hides the whole block, label included.
        block.IsVisible = value.HasValue;
        if (!value.HasValue) return;
        block.Inlines = new InlineCollection
        {
            new Run(label + " ") { Foreground = Brush("Bp.Muted") },
            valueBrush is null ? new Run(money(value.Value))
                               : new Run(money(value.Value)) { Foreground = Brush(valueBrush) }
        };
    }

    // Saldo actual: loop fetchFunds cada 10s enquanto esta barra principal viver.
    // Uma falha ou timeout não mata o ciclo — volta tentar no próximo tick.
    async Task FundsLoopAsync(MmClient client, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A null result (failure or timeout) keeps the last shown funds and just waits for the
            // next tick.
            MmFunds funds = await client.TryFundsAsync(ct);   // o completo: saldo + exposição
            if (funds != null && !ct.IsCancellationRequested)
                await Dispatcher.UIThread.InvokeAsync(() => { _funds = funds; _balance = funds.Balance; RenderHeader(); });
            // Cancellation from the Closed handler interrupts the delay and ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch (OperationCanceledException) { break; }
        }
    }

    readonly ICatalog _catalog;

    void OnLanguageChanged(object sender, PropertyChangedEventArgs e) => RenderHeader();

    async Task RefreshFxAsync()
    {
        if (_settings.Currency == "account") return;   // é provider-native, sem conversão
        if (await Currency.RefreshAsync(_settings)) RenderHeader();
    }

    void RenderHeader()
    {
        UserText.Text = _user.Length > 0 ? Loc.I.Welcome(_user) : "";

        // O que manda é a CONTA. O rodapé, as stakes e o do topo escrevem-se
        // todos na mesma moeda ou não se percebe nada. Sem conversão activa é
        // só a da conta; noutra moeda, ou ela é esta ou a FX provou.
        decimal? rate = Currency.Rate(_settings);
        // With no rate the account currency is shown at factor 1. With a rate, 100 at 1.1 shows as
        // 110 in the chosen currency.
        string code = rate is null ? _currency : _settings.Currency;
        string Money(decimal v) => FormatAmount(v * (rate ?? 1), code);

        BalanceText.Text = !_balance.HasValue ? "" : Loc.I.Balance(Money(_balance.Value));

        // Exposição e o que sobra para apostar, à maneira do rodapé do ecrã.
        Pair(ExposureText, Loc.I.Pick("Exp.", "Exp.", "Exp.", "Izl."), _funds?.Exposure, Money, "Bp.Accent");
        ToolTip.SetTip(ExposureText, Loc.I.Pick("Exposição: o que perdes se tudo correr mal", "Exposición: lo que pierdes si todo sale mal", "Exposure: what you lose if everything goes wrong", "Izloženost: koliko gubiš ako sve krene loše"));
        ToolTip.SetTip(AvailableText, Loc.I.Pick("Disponível: saldo − exposição", "Disponible: saldo − exposición", "Available: balance − exposure", "Dostupno: stanje − izloženost"));
        Pair(AvailableText, Loc.I.Pick("Disp.", "Disp.", "Avail.", "Dost."),
             _funds is null ? null : _funds.Free ?? (_funds.Balance - _funds.Exposure), Money);

        AccountStrip.IsVisible = true;
    }

    // Montante com o código da moeda, na cultura dos montantes da ladder.
    static string FormatAmount(decimal amount, string? currencyCode) =>
        amount.ToString("N2", LadderText.MoneyCulture) + (currencyCode is { Length: > 0 } c ? " " + c : "");

    void Settings_Click(object sender, RoutedEventArgs e) =>
        CyraVan.App.Settings.SettingsWindow.ShowSingle(this);

    void Navigator_ContextRequested(object sender, Avalonia.Input.ContextRequestedEventArgs e)
    {
        if (DataContext is not NavigatorViewModel nav || sender is not Control anchor) return;
        e.Handled = true;
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = Loc.I["SortBy"], IsEnabled = false });
        foreach (var (key, label) in new[] {
            ("time", Loc.I.Pick("Horário", "Horario", "Start time", "Vreme početka")),
            ("volume", Loc.I.Pick("Liquidez (volume)", "Liquidez (volumen)", "Liquidity (matched)", "Likvidnost (promet)"))})
        {
            // Unchecked entries are padded with spaces so their labels line up with the checked
            // one.
            var item = new MenuItem { Header = (nav.Sort == key ? "✓  " : "     ") + label };
            item.Click += (_, _) => nav.SetSort(key);
            menu.Items.Add(item);
        }
        menu.Open(anchor);
    }

    void Tables_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        var save = new MenuItem { Header = Loc.I.Pick("Guardar mesa…", "Guardar mesa…", "Save table…", "Sačuvaj sto…") };
        save.Click += async (_, _) => await SaveTableAsync();
        menu.Items.Add(save);

        // Tables are sorted by name, case-insensitive in the current culture. The open list and
        // the delete submenu use this same order.
        var tables = _settings.Workspaces.OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (tables.Count > 0) menu.Items.Add(new Separator());
        foreach (var table in tables)
        {
            // Only non-null slots count as windows.
            var item = new MenuItem { Header = $"{table.Name}  ·  {Loc.I.Pick($"{table.Slots.Count(s => s != null)} janela(s)", $"{table.Slots.Count(s => s != null)} ventana(s)", $"{table.Slots.Count(s => s != null)} window(s)", $"{table.Slots.Count(s => s != null)} prozor(a)")}" };
            item.Click += (_, _) => UseTable(table);
            menu.Items.Add(item);
        }
        if (tables.Count > 0)
        {
            menu.Items.Add(new Separator());
            var delete = new MenuItem { Header = Loc.I.Pick("Apagar mesa", "Borrar mesa", "Delete table", "Obriši sto") };
            foreach (var table in tables)
            {
                var item = new MenuItem { Header = table.Name };
                item.Click += async (_, _) =>
                {
                    var t = Loc.I.Pick("Apagar mesa", "Borrar mesa", "Delete table", "Obriši sto");
                    if (!await Dialogs.Confirm(this, t, Loc.I.Pick($"Apagar a mesa \"{table.Name}\"?", $"¿Borrar la mesa \"{table.Name}\"?", $"Delete the table \"{table.Name}\"?", $"Obrisati sto \"{table.Name}\"?"), t, Loc.I["Cancel"])) return;
                    // The menu is rebuilt on every open, so the deleted table disappears next
                    // time.
                    _settings.Workspaces.Remove(table);
                    _settings.Save();
                };
                delete.Items.Add(item);
            }
            menu.Items.Add(delete);
        }
        menu.Open(TablesButton);
    }
}
