/*
 * Formats money amounts for display and gives the navigator's chip bars, tree list and card host
 * their item panels and templates. FmtMoney reads the current app settings on each call, so a
 * changed currency affects the next value it formats. The static panels and templates are created
 * once and shared by every control they are assigned to in BindLists.
 */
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
    // Money in the user's currency

    public static string FmtMoney(decimal? v)
    {
        // When Application.Current is not an App, default settings are used instead.
        var settings = (Application.Current as App)?.Settings ?? new AppSettings();
        var rate = Currency.Rate(settings);
        // Without a rate, the amount stays unconverted and is labelled with the account currency
        // rather than the chosen one.
        var code = rate is null ? Currency.AccountCurrency : settings.Currency;
        // Example: 12.5 at rate 2 gives "25.00" in an English culture, followed by a space and the
        // code. A null amount gives "-", and a null or empty code adds no suffix.
        return v is { } x
            ? (x * (rate ?? 1m)).ToString("N2", CultureInfo.CurrentCulture)
              + (code is { Length: > 0 } c ? " " + c : "")
            : "-";
    }

    // Item panels and templates of the window's chip bars and lists

    private static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() => new WrapPanel());

    private static readonly FuncTemplate<Panel?> SingleRowItemsPanel = new(() => new SingleRowPanel());

    private static readonly FuncTemplate<Panel?> VirtualItemsPanel = new(() => new VirtualizingStackPanel());

    private static readonly FuncDataTemplate<object> FilterChipTemplate = new((_, _) => FilterChip());

    private static readonly FuncControlTemplate<ItemsControl> ScrollingItemsTemplate = new((_, _) =>
    {
        var presenter = new ItemsPresenter { Margin = new Thickness(0, 2, 4, 12) };
        // The presenter takes its panel from the control's ItemsPanel, so the panel assigned to
        // the control is the one that lays out its items.
        presenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
        // Horizontal scrolling is disabled, so items are measured against the viewport's width.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = presenter,
        };
    });

    // The navigator's lists: chips, tree rows (events, countries and the starred rows each in
    // their own row) and card strips.
    private void BindLists()
    {
        DayChipList.ItemTemplate = FilterChipTemplate;
        SportChipRow.ItemTemplate = SportChipWrap.ItemTemplate = FilterChipTemplate;
        SportChipRow.ItemsPanel = SingleRowItemsPanel;
        SportChipWrap.ItemsPanel = WrapItemsPanel;
        TreeList.ItemsPanel = VirtualizingItemsPanel;
        TreeList.Template = ItemsScrollTemplate;
        // The template is chosen by row type, and any other row falls back to NavRowTemplate. Both
        // resource keys must exist in the window's resources when a row is built.
        TreeList.ItemTemplate = new FuncDataTemplate<NavRow>((row, _) => row switch
        {
            EventRow => (Control)EventRowBuilder.Build(null!),
            CountryRow => ((IDataTemplate)Resources["TreeRowTemplate"]!).Build(row),
            LeagueRow => ((IDataTemplate)Resources["FavoriteRowTemplate"]!).Build(row),
            _ => NavRowTemplate.Build(row),
        });
        CardsHost.ItemsPanel = VirtualItemsPanel;
        CardsHost.Template = ScrollingItemsTemplate;
        CardsHost.ItemTemplate = CardStripTemplate;
    }

    private static Button FilterChip()
    {
        var chip = new Button { Classes = { "navchip" } };
        // Each chip binds to its item. IsSelected toggles the "selected" style class, and a click
        // runs the item's Select command with its Key as the parameter.
        chip.BindClass("selected", new Binding("IsSelected"), null!);
        chip.Bind(Button.IsEnabledProperty, new Binding("IsEnabled"));
        chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
        chip.Bind(Button.CommandProperty, new Binding("Select"));
        chip.Bind(Button.CommandParameterProperty, new Binding("Key"));
        return chip;
    }
}
