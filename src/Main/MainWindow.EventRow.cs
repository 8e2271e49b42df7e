/*
 * Builds in code the control tree for one event row: a panel that layers tree guide lines under a
 * button, whose content stacks a title band over a status line. Every data value is a reflection
 * binding by property name against the inherited data context, so the row object must expose
 * properties such as RowHeight, IsOpen, Activate and IsLive. Theme values come from resource
 * observables, so colours and fonts follow resource changes. Build assembles and returns the root,
 * and the two private helpers wrap the two kinds of binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CyraVan.App.Main;

public partial class MainWindow : Avalonia.Controls.Window
{
    private partial class EventRowBuilder
    {
        /// <summary>
        /// No binding here names a source, so all of them resolve only once a data context reaches
        /// the returned panel.
        /// </summary>
        public static object Build(System.IServiceProvider serviceProvider)
        {
            var row = new Panel();
            BindPath(row, Layoutable.HeightProperty, "RowHeight");

            // Tree guide lines behind the row
            var guides = new TreeGuides();
            // Added first, so it is drawn beneath the button; a Panel gives each child the full
            // row area and draws later children on top.
            row.Children.Add(guides);
            BindResource(guides, TreeGuides.GuideBrushProperty, "Bp.TreeGuides");
            BindResource(guides, TreeGuides.FolderBrushProperty, "Bp.Folder");
            BindResource(guides, TreeGuides.FolderOpenBrushProperty, "Bp.Accent");
            BindResource(guides, TreeGuides.PanelBrushProperty, "Bp.Panel");

            var button = new Button();
            row.Children.Add(button);
            button.Classes.Add("navrow");
            // Adds the open style class while IsOpen is true and removes it when false, so navrow
            // styles can show the open state.
            button.BindClass("open", new ReflectionBinding("IsOpen"), null);
            // The margin comes from the row, so the button's inset can differ per row while the
            // guides still span the whole panel.
            BindPath(button, Layoutable.MarginProperty, "RowMargin");
            // A click runs the row's Activate command, whose CanExecute also decides whether the
            // button is enabled.
            BindPath(button, Button.CommandProperty, "Activate");

            var content = new Grid();
            button.Content = content;
            // The title band takes its own height and the status line gets whatever height remains
            // below it.
            content.RowDefinitions = new RowDefinitions("Auto,*");

            // Title band: star, event title and market count
            var titleBand = new Grid();
            content.Children.Add(titleBand);
            // The star and the market count keep their natural width and the title takes what is
            // left, trimming with an ellipsis.
            titleBand.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
            BindPath(titleBand, Layoutable.HeightProperty, "TitleBandHeight");

            var star = new ToggleButton();
            titleBand.Children.Add(star);
            star.Classes.Add("star");
            // The negative left margin pulls the star 3 pixels past the column edge, and 4 pixels
            // separate it from the title.
            star.Margin = new Thickness(-3, 0, 4, 0);
            star.VerticalAlignment = VerticalAlignment.Center;
            // TwoWay, so a click on the star writes IsFavorite back to the row.
            star.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsFavorite") { Mode = BindingMode.TwoWay });
            BindPath(star, ToolTip.TipProperty, "StarTip");

            var title = new TextBlock();
            titleBand.Children.Add(title);
            Grid.SetColumn(title, 1);
            BindPath(title, TextBlock.TextProperty, "Title");
            BindResource(title, TextBlock.FontFamilyProperty, "Bp.Z.tree.Font");
            BindResource(title, TextBlock.FontSizeProperty, "Bp.Z.tree.Size");
            title.FontWeight = FontWeight.SemiBold;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var markets = new TextBlock();
            titleBand.Children.Add(markets);
            Grid.SetColumn(markets, 2);
            BindPath(markets, TextBlock.TextProperty, "MarketsText");
            markets.FontSize = 12.5;
            markets.FontWeight = FontWeight.SemiBold;
            markets.Margin = new Thickness(6, 0, 0, 0);
            BindResource(markets, TextBlock.ForegroundProperty, "Bp.Muted");
            markets.VerticalAlignment = VerticalAlignment.Center;

            // Status line: live score and clock, or start time
            var status = new StackPanel();
            content.Children.Add(status);
            Grid.SetRow(status, 1);
            status.Orientation = Orientation.Horizontal;
            status.Spacing = 6;
            status.VerticalAlignment = VerticalAlignment.Top;

            // Visible only while IsLive is true, while the start time uses IsNotLive, so the row
            // has to keep the two opposite for exactly one of them to show.
            var live = new StackPanel();
            status.Children.Add(live);
            live.Orientation = Orientation.Horizontal;
            live.Spacing = 6;
            BindPath(live, Visual.IsVisibleProperty, "IsLive");

            // Two concentric ellipses: a 10 by 10 halo and a 5 by 5 core, which the Grid centres
            // because its fixed size is smaller than the cell.
            var dot = new Grid();
            live.Children.Add(dot);
            dot.Width = 10;
            dot.Height = 10;
            dot.VerticalAlignment = VerticalAlignment.Center;

            var dotHalo = new Ellipse();
            dot.Children.Add(dotHalo);
            dotHalo.Width = 10;
            dotHalo.Height = 10;
            BindResource(dotHalo, Shape.FillProperty, "Bp.LiveBackground");

            var dotCore = new Ellipse();
            dot.Children.Add(dotCore);
            dotCore.Width = 5;
            dotCore.Height = 5;
            BindResource(dotCore, Shape.FillProperty, "Bp.Live");

            var score = new TextBlock();
            live.Children.Add(score);
            BindPath(score, TextBlock.TextProperty, "ScoreText");
            // Score and clock hide on their own flags, so a live event with neither shows only the
            // dot.
            BindPath(score, Visual.IsVisibleProperty, "HasScore");
            score.FontSize = 12;
            score.FontWeight = FontWeight.Bold;
            BindResource(score, TextBlock.ForegroundProperty, "Bp.Live");
            score.VerticalAlignment = VerticalAlignment.Center;

            var clock = new TextBlock();
            live.Children.Add(clock);
            BindPath(clock, TextBlock.TextProperty, "ClockText");
            BindPath(clock, Visual.IsVisibleProperty, "HasClock");
            clock.FontSize = 12;
            clock.FontWeight = FontWeight.SemiBold;
            BindResource(clock, TextBlock.ForegroundProperty, "Bp.Muted");
            clock.VerticalAlignment = VerticalAlignment.Center;

            var time = new TextBlock();
            status.Children.Add(time);
            BindPath(time, TextBlock.TextProperty, "TimeText");
            BindPath(time, Visual.IsVisibleProperty, "IsNotLive");
            time.FontSize = 12;
            time.FontWeight = FontWeight.SemiBold;
            BindResource(time, TextBlock.ForegroundProperty, "Bp.Muted");
            time.VerticalAlignment = VerticalAlignment.Center;

            return row;
        }

        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
        {
            // The path is resolved by reflection at run time, so a misspelt name is not caught at
            // compile time.
            target.Bind(property, new ReflectionBinding(path));
        }

        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            // The key is looked up from the control's place in the tree, and a new value is pushed
            // whenever the matching resource changes, such as on a theme switch.
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
