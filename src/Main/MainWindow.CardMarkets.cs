/*
 * Builds the market list's panel and item template in code. Each market item becomes a button
 * whose content is a three-column grid: a favorite star, the name, and a volume label. Values come
 * from reflection bindings that resolve property names against the current DataContext at runtime,
 * so those names must match the bound objects.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CyraVan.App.Main;

public partial class MainWindow : Window
{
    // --------------------------------------------------------
    // Market list layout

    static readonly FuncTemplate<Panel?> MarketItemsPanel = new(() =>
    {
        var grid = new UniformGrid();
        // The column count tracks MarketColumns, so items reflow when that value changes.
        grid.Bind(UniformGrid.ColumnsProperty, new ReflectionBinding("MarketColumns"));
        return grid;
    });

    static readonly FuncDataTemplate<object> MarketItemTemplate = new((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("cardmarket");
        button.Bind(Button.CommandProperty, new ReflectionBinding("Open"));

        // The star and volume columns take their natural width, and the name fills the rest and
        // wraps within it.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        button.Content = grid;

        var star = new ToggleButton();
        star.Classes.Add("star");
        star.Classes.Add("small");
        // TwoWay, so clicking the star writes IsFavorite back to the item.
        star.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsFavorite") { Mode = BindingMode.TwoWay });
        star.Bind(ToolTip.TipProperty, new ReflectionBinding("StarTip"));
        grid.Children.Add(star);

        var name = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 3),
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        // The resource observable re-applies the foreground whenever the Bp.Text resource changes.
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("Bp.Text"));
        grid.Children.Add(name);

        var volume = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(volume, 2);
        volume.Bind(TextBlock.TextProperty, new ReflectionBinding("VolumeText"));
        // Visibility follows the Bp.ShowVolume resource, not item data.
        volume.Bind(Visual.IsVisibleProperty, volume.GetResourceObservable("Bp.ShowVolume"));
        volume.Bind(TextBlock.ForegroundProperty, volume.GetResourceObservable("Bp.Muted"));
        grid.Children.Add(volume);

        return button;
    });
}
