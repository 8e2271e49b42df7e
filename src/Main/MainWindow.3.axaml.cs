using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using CyraVan.App.Catalog;
using CyraVan.App.Ladder;
using CyraVan.App.Infrastructure;
using CyraVan.App.Text;

namespace CyraVan.App.Main;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        App.SettingsApplied += ApplyScale;
        App.SettingsApplied += RenderHeader;

        var catalog = ICatalog.Resolve<ICatalog>();
        ILadderSource ladders = new VelvavoLadderSource(catalog);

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

        // Bounds.Width is read before the first layout, so the SizeChanged handler below supplies
        // the real card width.
        var navigator = new NavigatorViewModel(catalog, AppLinks.Instance, ladders,
            (eventId, marketId, eventName, marketName) =>
                LadderWindow.Open(this, ladders, eventId, marketId, eventName, marketName,
                    LoadMarketsAsync, LoadScore),
            pageWidth: Bounds.Width);
        DataContext = navigator;

        // keep the card rows filling the page when the window is resized
        CardsView.SizeChanged += (_, e) => navigator.SetCardsWidth(e.NewSize.Width);

        Closed += (_, _) =>
        {
            // Cancel the funds loop and stop the latency timer first, so nothing updates this
            // window while it is being torn down.
            _fundsCts.Cancel();
            _latencyTimer.Stop();
            _latency?.Dispose();
            LatencyWindow.CloseOpen();
            Loc.I.PropertyChanged -= OnLanguageChanged;
            // App.SettingsApplied is static and would keep this closed window alive unless both
            // handlers are removed.
            App.SettingsApplied -= ApplyScale;
            App.SettingsApplied -= RenderHeader;
            // save the navigator's state before disposing it
            navigator.SaveState();
            navigator.Dispose();
        };
    }

    // Money in the user's currency

    public static string FmtMoney(decimal? v)
    {
        var rate = HeaderRates.I.Rate;
        var code = HeaderRates.I.Code();
        // Null prints "-"; a missing rate leaves the amount unconverted. At rate 2 in an en-US
        // culture, 1234.5 gives "2,469.00" plus a space and the code when one is set.
        return v is { } x
            ? (x * (rate ?? 1m)).ToString("N2", CultureInfo.CurrentCulture)
              + (code is { Length: > 0 } c ? " " + c : "")
            : "-";
    }

    // Item panels and templates of the window's chip bars and lists

    private static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() => new WrapPanel());

    private static readonly FuncTemplate<Panel?> SingleRowItemsPanel = new(() => new SingleRowPanel());

    private static readonly FuncTemplate<Panel?> VirtualItemsPanel = new(() => new VirtualizingStackPanel());

    private static readonly FuncDataTemplate<object> SortChipTemplate = new((_, _) => SortChip());

    private static readonly FuncControlTemplate<ItemsControl> ScrollingItemsTemplate = new((_, _) =>
    {
        var presenter = new ItemsPresenter { Margin = new Thickness(0, 2, 4, 12) };
        // TemplateBinding makes each list's own ItemsPanel (wrap, single row or virtual) the one
        // that is used.
        presenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
        // With horizontal scrolling disabled, the panel is held to the viewer's width, so a
        // WrapPanel wraps instead of growing sideways.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = presenter,
        };
    });

    private static Button SortChip()
    {
        var chip = new Button { Classes = { "navchip" } };
        chip.BindClass("selected", new Binding("IsSelected"), null!);
        chip.Bind(Button.IsEnabledProperty, new Binding("IsEnabled"));
        chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // Clicking passes the chip's Key to its Select command.
        chip.Bind(Button.CommandProperty, new Binding("Select"));
        chip.Bind(Button.CommandParameterProperty, new Binding("Key"));
        return chip;
    }
}
