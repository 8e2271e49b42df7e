/*
 * Builds the window's shared Avalonia templates in code: a navigation tree row, a vertical scroll
 * host for item lists, a virtualizing items panel and a one-row strip of cards. Each template is a
 * static field whose factory calls a builder method, so each use gets freshly created controls.
 * Data comes from the item's data context through reflection bindings by property name. Brushes
 * and fonts come from resource keys through BindResource, so later resource changes reach controls
 * already built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CyraVan.App.Main
{
    public partial class MainWindow : Window
    {
        // Tree row: guide lines behind a clickable row with star toggle, title and volume.
        internal static readonly IDataTemplate NavRowTemplate =
            new FuncDataTemplate<object>((_, _) => BuildNavRow());

        // Vertical-only scrolling host for item lists.
        internal static readonly IControlTemplate ItemsScrollTemplate =
            new FuncControlTemplate<ItemsControl>((owner, _) => BuildItemsScroll(owner));

        /// <summary>
        /// Each list that uses this panel gets its own VirtualizingStackPanel, which creates
        /// containers only for the items in view.
        /// </summary>
        internal static readonly ITemplate<Panel> VirtualizingItemsPanel =
            new FuncTemplate<Panel>(() => new VirtualizingStackPanel());

        // Cards laid out in a single row of equally sized columns.
        internal static readonly IDataTemplate CardStripTemplate =
            new FuncDataTemplate<object>((_, _) => BuildCardStrip());

        static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            // The lookup starts at the target's place in the visual tree and pushes a new value
            // whenever the resource under that key changes.
            target.Bind(property, target.GetResourceObservable(key));
        }

        static Control BuildNavRow()
        {
            var root = new Panel();
            // The guides and the button share this panel, so this one height sizes both.
            root.Bind(Layoutable.HeightProperty, new ReflectionBinding("RowHeight"));

            // Added first, so it is drawn behind the button that covers the same area.
            var guides = new TreeGuides();
            root.Children.Add(guides);
            BindResource(guides, TreeGuides.GuideBrushProperty, "Bp.TreeGuides");
            BindResource(guides, TreeGuides.FolderBrushProperty, "Bp.Folder");
            BindResource(guides, TreeGuides.FolderOpenBrushProperty, "Bp.Accent");
            BindResource(guides, TreeGuides.PanelBrushProperty, "Bp.Panel");

            var row = new Button();
            root.Children.Add(row);
            row.Classes.Add("navrow");
            // The margin comes from the item, so the clickable area can sit offset inside the
            // full-width guide layer.
            row.Bind(Layoutable.MarginProperty, new ReflectionBinding("RowMargin"));
            row.Bind(Button.CommandProperty, new ReflectionBinding("Activate"));

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Content = grid;

            // The negative left margin pulls the star 2 pixels toward the button's edge, in the
            // Auto-sized first column.
            var star = new ToggleButton
            {
                Margin = new Thickness(-2, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(star);
            star.Classes.Add("star");
            star.Classes.Add("small");
            // TwoWay, so clicking the star writes the new state back to the item's IsFavorite.
            star.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsFavorite") { Mode = BindingMode.TwoWay });
            star.Bind(ToolTip.TipProperty, new ReflectionBinding("StarTip"));

            var title = new TextBlock();
            grid.Children.Add(title);
            // Column 1 is star-sized and takes the width the other two columns leave, so a long
            // title is cut with an ellipsis.
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            BindResource(title, TextBlock.FontFamilyProperty, "Bp.Z.tree.Font");
            BindResource(title, TextBlock.FontSizeProperty, "Bp.Z.tree.Size");
            BindResource(title, TextBlock.FontWeightProperty, "Bp.Z.tree.Weight");
            title.VerticalAlignment = VerticalAlignment.Center;
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var volume = new TextBlock();
            grid.Children.Add(volume);
            Grid.SetColumn(volume, 2);
            volume.Bind(TextBlock.TextProperty, new ReflectionBinding("VolumeText"));
            volume.FontSize = 12.5;
            volume.FontWeight = FontWeight.SemiBold;
            volume.Margin = new Thickness(6, 0, 0, 0);
            // When the resource hides the volume, its Auto column shrinks to zero and the title
            // gets the space.
            BindResource(volume, Visual.IsVisibleProperty, "Bp.ShowVolume");
            BindResource(volume, TextBlock.ForegroundProperty, "Bp.Muted");
            volume.VerticalAlignment = VerticalAlignment.Center;

            return root;
        }

        static Control BuildItemsScroll(ItemsControl owner)
        {
            var scroll = new ScrollViewer();
            // Disabled keeps the content no wider than the viewport, so rows trim instead of
            // scrolling sideways.
            scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled, BindingPriority.Template);

            var presenter = new ItemsPresenter();
            scroll.Content = presenter;
            // Passes on the owning control's ItemsPanel, so a list can choose a panel such as
            // VirtualizingItemsPanel.
            presenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
            // The padding sits inside the scrolled content, so it scrolls along with the items.
            presenter.SetValue(Layoutable.MarginProperty, new Thickness(8, 2, 8, 12), BindingPriority.Template);

            return scroll;
        }

        static Control BuildCardStrip()
        {
            var strip = new ItemsControl();
            strip.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Cards"));
            strip.ItemsPanel = new FuncTemplate<Panel>(BuildCardColumns);
            strip.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildGameCard());
            return strip;
        }

        static Panel BuildCardColumns()
        {
            var columns = new UniformGrid();
            columns.Bind(UniformGrid.ColumnsProperty, new ReflectionBinding("Columns"));
            // With one fixed row, the width is split evenly: Columns of 4 on an 800-wide strip
            // gives each card 200.
            columns.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return columns;
        }
    }
}
