/*
 * Builds, in code, the control tree for one game card: a themed border holding a header button, a
 * footer and a list of markets. Every data value comes from bindings that resolve against the
 * card's inherited DataContext, so one builder serves any item exposing properties such as Toggle,
 * IsFavorite, ScoreText and Markets. Colours, radius and fonts are bound to resource keys through
 * BindDynamicResource, so they follow later resource changes instead of being fixed at build time.
 * The header's command and the list's visibility are tied through the data: Toggle is invoked from
 * the header, and the market list shows only while IsExpanded is true.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CyraVan.App.Theme;

namespace CyraVan.App.Main;

public partial class MainWindow : Window
{
    /// <summary>
    /// Binds the property to the resource's observable rather than reading the value once, so the
    /// target updates whenever the resource under that key changes, for example on a theme switch.
    /// </summary>
    private static void BindDynamicResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Static and stateless: it sets no DataContext, so every binding below stays unresolved until
    /// the returned Border sits under an element that supplies one.
    /// </summary>
    private static Control BuildGameCard()
    {
        var card = new Border
        {
            Margin = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(1.5)
        };
        // The style class lets theme styles target cards on top of the dynamic resources bound
        // below.
        card.Classes.Add("gamecard");
        BindDynamicResource(card, Border.CornerRadiusProperty, "Bp.Radius");
        BindDynamicResource(card, Border.BackgroundProperty, "Bp.Surface");
        BindDynamicResource(card, Border.BorderBrushProperty, "Bp.Border");

        var body = new StackPanel();
        card.Child = body;

        // Header button: toggles the card open or closed
        var head = new Button();
        head.Classes.Add("cardhead");
        // The whole header is one button, so a click anywhere on the path, times or team names
        // invokes the DataContext's Toggle command.
        head.Bind(Button.CommandProperty, new Binding("Toggle"));
        body.Children.Add(head);

        var headContent = new StackPanel { Spacing = 3 };
        head.Content = headContent;

        // First row: favourite star and path, score, clock or start time
        var topRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        headContent.Children.Add(topRow);

        var pathPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        topRow.Children.Add(pathPanel);

        // The negative left margin pulls the star slightly to the left of the header's content
        // edge.
        var star = new ToggleButton
        {
            Margin = new Thickness(-4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        star.Classes.Add("star");
        // TwoWay so that checking the star writes IsFavorite back to the data item, not just the
        // reverse.
        star.Bind(ToggleButton.IsCheckedProperty, new Binding("IsFavorite") { Mode = BindingMode.TwoWay });
        star.Bind(ToolTip.TipProperty, new Binding("StarTip"));
        pathPanel.Children.Add(star);

        var path = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        path.Bind(TextBlock.TextProperty, new Binding("Path"));
        BindDynamicResource(path, TextBlock.ForegroundProperty, "Bp.Muted");
        pathPanel.Children.Add(path);

        var livePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // livePanel and the start-time text below both sit in column 1 of the same row and
        // overlap; the HasScore, HasClock and IsNotLive bindings decide which of them is shown.
        Grid.SetColumn(livePanel, 1);
        topRow.Children.Add(livePanel);

        var score = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        score.Bind(TextBlock.TextProperty, new Binding("ScoreText"));
        // The score text takes no space when HasScore is false, and the clock likewise follows
        // HasClock, so the live panel can show neither, one or both.
        score.Bind(Visual.IsVisibleProperty, new Binding("HasScore"));
        BindDynamicResource(score, TextBlock.ForegroundProperty, "Bp.Live");
        livePanel.Children.Add(score);

        var clock = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        clock.Bind(TextBlock.TextProperty, new Binding("ClockText"));
        clock.Bind(Visual.IsVisibleProperty, new Binding("HasClock"));
        BindDynamicResource(clock, TextBlock.ForegroundProperty, "Bp.Muted");
        livePanel.Children.Add(clock);

        var time = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(time, 1);
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        time.Bind(Visual.IsVisibleProperty, new Binding("IsNotLive"));
        BindDynamicResource(time, TextBlock.ForegroundProperty, "Bp.Muted");
        topRow.Children.Add(time);

        // Second row: folder or live marker and the team names
        var teamRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        headContent.Children.Add(teamRow);

        // A Panel stacks its children in one 14 by 14 cell, so the two folder icons and the live
        // ellipses occupy the same spot. Their visibility bindings choose which one appears.
        var marker = new Panel
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        teamRow.Children.Add(marker);

        var folderClosed = new PathIcon { Width = 14, Height = 14 };
        folderClosed.Bind(Visual.IsVisibleProperty, new Binding("IsFolderClosed"));
        BindDynamicResource(folderClosed, TemplatedControl.ForegroundProperty, "Bp.Folder");
        folderClosed.Data = WcIcons.Folder;
        marker.Children.Add(folderClosed);

        var folderOpen = new PathIcon { Width = 14, Height = 14 };
        folderOpen.Bind(Visual.IsVisibleProperty, new Binding("IsFolderOpen"));
        BindDynamicResource(folderOpen, TemplatedControl.ForegroundProperty, "Bp.Accent");
        folderOpen.Data = WcIcons.FolderOpen;
        marker.Children.Add(folderOpen);

        // The 12-pixel halo and the 6-pixel dot have fixed sizes inside the stretching Panel, so
        // both are centred, and the dot is drawn over the halo because it is added later.
        var liveHalo = new Ellipse { Width = 12, Height = 12 };
        liveHalo.Bind(Visual.IsVisibleProperty, new Binding("IsLive"));
        BindDynamicResource(liveHalo, Shape.FillProperty, "Bp.LiveBackground");
        marker.Children.Add(liveHalo);

        var liveDot = new Ellipse { Width = 6, Height = 6 };
        liveDot.Bind(Visual.IsVisibleProperty, new Binding("IsLive"));
        BindDynamicResource(liveDot, Shape.FillProperty, "Bp.Live");
        marker.Children.Add(liveDot);

        var teams = new StackPanel { Spacing = 3 };
        Grid.SetColumn(teams, 1);
        teamRow.Children.Add(teams);

        var home = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        home.Bind(TextBlock.TextProperty, new Binding("Home"));
        // Font family, size and weight come from the Bp.Z.cards keys, so team names follow those
        // resources rather than the size values written on the other texts.
        BindDynamicResource(home, TextBlock.FontFamilyProperty, "Bp.Z.cards.Font");
        BindDynamicResource(home, TextBlock.FontSizeProperty, "Bp.Z.cards.Size");
        BindDynamicResource(home, TextBlock.FontWeightProperty, "Bp.Z.cards.Weight");
        BindDynamicResource(home, TextBlock.ForegroundProperty, "Bp.Text");
        teams.Children.Add(home);

        var away = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        away.Bind(TextBlock.TextProperty, new Binding("Away"));
        // The away line is collapsed when HasAway is false, leaving only the home line.
        away.Bind(Visual.IsVisibleProperty, new Binding("HasAway"));
        BindDynamicResource(away, TextBlock.FontFamilyProperty, "Bp.Z.cards.Font");
        BindDynamicResource(away, TextBlock.FontSizeProperty, "Bp.Z.cards.Size");
        BindDynamicResource(away, TextBlock.FontWeightProperty, "Bp.Z.cards.Weight");
        BindDynamicResource(away, TextBlock.ForegroundProperty, "Bp.Text");
        teams.Children.Add(away);

        // Footer: market count and traded volume
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(10, 0, 10, 6)
        };
        body.Children.Add(footer);

        var marketsText = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(marketsText, 1);
        marketsText.Bind(TextBlock.TextProperty, new Binding("MarketsText"));
        BindDynamicResource(marketsText, TextBlock.ForegroundProperty, "Bp.Muted");
        footer.Children.Add(marketsText);

        var volume = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(volume, 2);
        volume.Bind(TextBlock.TextProperty, new Binding("VolumeText"));
        // Visibility comes from the Bp.ShowVolume resource, not from the data item, so changing
        // that one resource shows or hides the volume on every card at once.
        BindDynamicResource(volume, Visual.IsVisibleProperty, "Bp.ShowVolume");
        BindDynamicResource(volume, TextBlock.ForegroundProperty, "Bp.Muted");
        footer.Children.Add(volume);

        // Expanded market list
        var markets = new ItemsControl { Margin = new Thickness(5, 0, 5, 6) };
        // Each market in the bound collection becomes one item, laid out by MarketItemsPanel and
        // rendered by MarketItemTemplate.
        markets.Bind(ItemsControl.ItemsSourceProperty, new Binding("Markets"));
        // Hidden until IsExpanded becomes true, which is how the header's Toggle command opens and
        // closes the card.
        markets.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        markets.ItemsPanel = MarketItemsPanel;
        markets.ItemTemplate = MarketItemTemplate;
        body.Children.Add(markets);

        return card;
    }
}
