using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CyraVan.App.Infrastructure;
using CyraVan.App.Text;
using CyraVan.App.Theme;

namespace CyraVan.App.Main;

/// <summary>
/// The single floating latency list. It is a frameless window built from its own controls,
/// so it carries the active theme and nothing native skins it. The rolling 5 minutes is
/// drawn beside each line.
/// </summary>
public sealed class LatencyWindow : Window
{
    /// <summary>A window of its own; asking again shows the open one instead.</summary>
    private static LatencyWindow? _open;

    /// <summary>Every line of the panel, refreshed once a second while open.</summary>
    private readonly List<Row> _rows = [];

    /// <summary>How many recent requests the panel lists.</summary>
    private const int RequestRows = 10;

    /// <summary>The "last requests" list; one pre-built row of cells per slot.</summary>
    private readonly Grid _requests;
    private readonly TextBlock _noRequests;
    private readonly List<TextBlock[]> _requestCells = [];

    /// <summary>The filter tabs and the kind being shown — last picked, across reopenings.</summary>
    private readonly List<ToggleButton> _tabs = [];
    /// <summary>
    /// Static, so a reopened panel starts on the last picked kind; Order until one is picked.
    /// </summary>
    private static RequestKind _kind = RequestKind.Order;

    public static void ShowSingle(Window owner)
    {
        if (_open is not null)
        {
            _open.Activate();
            return;
        }

        _open = new LatencyWindow();
        // Clearing the static on close lets the next ShowSingle build a fresh panel.
        _open.Closed += (_, _) => _open = null;
        // At the right edge the panel would be clipped — centre it on the owner then.
        var screen = owner.Screens.ScreenFromWindow(owner);
        // Owner position is in device pixels and Bounds are in DIPs, so the width is scaled first.
        // At 1.5×, a 1000-wide owner puts the panel 1508 px right of its left edge.
        var x = owner.Position.X + (int)(owner.Bounds.Width * owner.RenderScaling) + 8;
        const double windowWidth = 600; // the fixed width declared below
        // With no screen found, the panel is placed beside the owner without the clipping check.
        if (screen is not null && x + windowWidth * owner.RenderScaling > screen.WorkingArea.Right)
            _open.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        else
        {
            _open.WindowStartupLocation = WindowStartupLocation.Manual;
            _open.Position = new PixelPoint(x, owner.Position.Y + 40);
        }
        _open.Show(owner);
    }

    /// <summary>Closes the open panel, if any.</summary>
    public static void CloseOpen() => _open?.Close();

    /// <summary>Binds a control's property to a theme resource: the image follows the theme.</summary>
    private static T Res<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        // A binding rather than a one-off value, so the property changes when the theme does.
        control[!property] = control.GetResourceObservable(key).ToBinding();
        return control;
    }

    private LatencyWindow()
    {
        Title = Loc.I.Pick("Latência", "Latencia", "Latency", "Kašnjenje");
        Width = 600;
        // The width stays fixed at 600 and the height follows the content; ShowSingle's placement
        // check relies on that 600.
        SizeToContent = SizeToContent.Height;
        CanResize = false;

        WindowDecorations = WindowDecorations.None;
        // With a transparent window, the 14 px border margin shows the shadow over whatever lies
        // behind the window.
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Background = Brushes.Transparent;

        ShowInTaskbar = false;

        Res(this, TemplatedControl.FontFamilyProperty, "Bp.Font");

        // This reuses Title, so Title must be set before this line.
        var header = Res(new TextBlock { Text = Title, FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "Bp.Text");

        var scale = Res(new TextBlock
        {
            Text = Loc.I.Pick("ms · últimos 5 minutos", "ms · últimos 5 minutos", "ms · last 5 minutes", "ms · poslednjih 5 minuta"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(10, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, TextBlock.ForegroundProperty, "Bp.Muted");

        var close = new Button { Classes = { "icon", "danger" }, Width = 26, Height = 26, HorizontalAlignment = HorizontalAlignment.Right, Content = new PathIcon { Width = 10, Height = 10, Data = WcIcons.Close } };
        close.Click += (_, _) => Close();

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), Margin = new Thickness(0, 0, 0, 12) };
        top.Children.Add(header);
        Grid.SetColumn(scale, 1);
        top.Children.Add(scale);
        Grid.SetColumn(close, 2);
        top.Children.Add(close);

        // One row per headline number, one line per transport — see LatencySeries.
        var table = new Grid { ColumnDefinitions = new ColumnDefinitions("*,70,70,70,70,130"), RowSpacing = 6 };
        var r = 0;

        void Headings(params string[] texts)
        {
            table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var c = 0; c < texts.Length; c++)
            {
                var head = Res(new TextBlock { Text = texts[c], FontSize = 12.5, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Right }, TextBlock.ForegroundProperty, "Bp.Muted");
                Grid.SetRow(head, r);
                // Column 0 is the label column, so the headings start at column 1.
                Grid.SetColumn(head, c + 1);
                table.Children.Add(head);
            }
            r++;
        }

        void Kind(string text)
        {
            table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // r is 1 only right after the headings, so the first group gets no top gap and later
            // groups get 8.
            var kind = Res(new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, r > 1 ? 8 : 0, 0, 0) }, TextBlock.ForegroundProperty, "Bp.Accent");
            Grid.SetRow(kind, r);
            Grid.SetColumnSpan(kind, 6);
            table.Children.Add(kind);
            r++;
        }

        void Row(LatencySeries series, string label)
        {
            table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var name = Res(new TextBlock { Text = label, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "Bp.Text");
            Grid.SetRow(name, r);
            table.Children.Add(name);
            var spark = new Sparkline(series) { Height = 22, Margin = new Thickness(14, 0, 0, 0) };
            Grid.SetRow(spark, r);
            Grid.SetColumn(spark, 5);
            table.Children.Add(spark);

            TextBlock Cell(int col)
            {
                var text = Res(new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center }, TextBlock.FontFamilyProperty, "Bp.NumericFont");
                Grid.SetRow(text, r);
                Grid.SetColumn(text, col);
                table.Children.Add(text);
                return text;
            }

            // Columns 1–4 follow the heading order: last, median, p95, worst.
            _rows.Add(new Row(series, Cell(1), Cell(2), Cell(3), Cell(4), spark));
            r++;
        }

        Headings(
            Loc.I.Pick("última", "última", "last", "poslednje"),
            Loc.I.Pick("mediana", "mediana", "median", "medijana"),
            "p95",
            Loc.I.Pick("pior", "peor", "worst", "najgore"));
        Kind("WebSocket");
        Row(Latency.Ws, Loc.I.Pick("Ping (ida e volta)", "Ping (ida y vuelta)", "Ping (round trip)", "Ping (tamo-vamo)"));
        Kind("REST");
        Row(Latency.Rest, Loc.I.Pick("Ping (ida e volta)", "Ping (ida y vuelta)", "Ping (round trip)", "Ping (tamo-vamo)"));
        Kind(Loc.I.Pick("Ordens", "Órdenes", "Orders", "Nalozi"));
        Row(Latency.Place, Loc.I.Pick("Colocar (ida e volta)", "Colocar (ida y vuelta)", "Place (round trip)", "Postavi (tamo-vamo)"));
        Row(Latency.Cancel, Loc.I.Pick("Cancelar (ida e volta)", "Cancelar (ida y vuelta)", "Cancel (round trip)", "Otkaži (tamo-vamo)"));

        var requestsHeader = Res(new TextBlock { Text = Loc.I.Pick("Últimos pedidos", "Últimas peticiones", "Last requests", "Poslednji zahtevi"), FontSize = 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 18, 0, 8) }, TextBlock.ForegroundProperty, "Bp.Accent");

        // The kind filter — underlined tabs.
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 10) };
        var filters = new[]
        {
            (RequestKind.Order, Loc.I.Pick("Ordens", "Órdenes", "Orders", "Nalozi")),
            (RequestKind.Cancel, Loc.I.Pick("Cancelamentos", "Cancelaciones", "Cancels", "Otkazivanja")),
            (RequestKind.Balance, Loc.I.Pick("Saldo", "Saldo", "Balance", "Stanje")),
            (RequestKind.Ping, "Ping REST"),
        };
        foreach (var (kind, label) in filters)
        {
            // The initial check follows the remembered kind, matching what Refresh will list.
            var tab = new ToggleButton { Classes = { "navfilter" }, Content = label, IsChecked = kind == _kind, Height = 28 };
            tab.Click += (_, _) =>
            {
                _kind = kind;
                // A ToggleButton flips itself on click, so clicking the active tab would uncheck
                // it. Resetting every tab keeps exactly one checked.
                foreach (var other in _tabs) other.IsChecked = ReferenceEquals(other, tab);
                Refresh();
            };
            _tabs.Add(tab);
            tabs.Children.Add(tab);
        }

        // One pre-built row per slot, newest first: time, roundtrip, outcome. Pre-built so a
        // refresh is a text change and not a rebuild.
        _requests = new Grid { ColumnDefinitions = new ColumnDefinitions("90,90,*"), RowSpacing = 4 };
        // Row 0 holds the headings, so request slot n goes in row n + 1.
        _requests.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        string[] requestHeads = [Loc.I.Pick("hora", "hora", "time", "vreme"), "total", Loc.I.Pick("resultado", "resultado", "result", "rezultat")];
        for (var c = 0; c < requestHeads.Length; c++)
        {
            var head = Res(new TextBlock { Text = requestHeads[c], FontSize = 12.5, FontWeight = FontWeight.SemiBold, HorizontalAlignment = c == 1 ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new Thickness(c == 2 ? 24 : 0, 0, 0, 2) }, TextBlock.ForegroundProperty, "Bp.Muted");
            Grid.SetColumn(head, c);
            _requests.Children.Add(head);
        }
        for (var n = 0; n < RequestRows; n++)
        {
            _requests.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var cells = new TextBlock[3];
            for (var c = 0; c < 3; c++)
            {
                var cell = Res(new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = c == 1 ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new Thickness(c == 2 ? 24 : 0, 0, 0, 0) }, TextBlock.FontFamilyProperty, c == 2 ? "Bp.Font" : "Bp.NumericFont");
                // Theme brushes, so the colors turn with the theme.
                Res(cell, TextBlock.ForegroundProperty, "Bp.Text");
                Grid.SetRow(cell, n + 1);
                Grid.SetColumn(cell, c);
                _requests.Children.Add(cell);
                cells[c] = cell;
            }
            _requestCells.Add(cells);
        }
        _noRequests = Res(new TextBlock { Text = Loc.I.Pick("Nenhum ainda.", "Ninguno aún.", "None yet.", "Još nijedan."), FontSize = 13, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) }, TextBlock.ForegroundProperty, "Bp.Muted");

        var body = new StackPanel();
        body.Children.Add(top);
        body.Children.Add(table);
        body.Children.Add(requestsHeader);
        body.Children.Add(tabs);
        body.Children.Add(_noRequests);
        body.Children.Add(_requests);

        // No in-window title bar: the window is frameless and the panel drags from any spot
        // not covered by a control (the close box stays clickable; drag is a left-button
        // gesture beginning anywhere else on the window).
        var border = new Border
        {
            Margin = new Thickness(14),
            Padding = new Thickness(20, 14, 14, 16),
            CornerRadius = new CornerRadius(0),
            BorderThickness = new Thickness(1.5),
            BoxShadow = BoxShadows.Parse("0 8 24 0 #66000000"),
            Child = body,
        };
        Res(border, Border.BackgroundProperty, "Bp.Background");
        Res(border, Border.BorderBrushProperty, "Bp.Border");
        border.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
        Content = border;

        // Only while open: when closed there's nothing to refresh.
        _timer.Tick += (_, _) => Refresh();
        // Refresh at once so the numbers don't sit blank for the first second.
        Opened += (_, _) =>
        {
            Refresh();
            _timer.Start();
        };
        // Each panel owns its timer; stopping it here ends the refreshes of a closed panel.
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the timer already exists when the
    /// constructor hooks Tick.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>A theme brush by key (null when the key is missing).</summary>
    private IBrush? Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var value) ? value as IBrush : null;

    private void Refresh()
    {
        foreach (var row in _rows)
        {
            // This captures row so each cell is graded with its own series' Heavy flag.
            void Set(TextBlock t, double? v)
            {
                t.Text = Latency.Ms(v);
                // Good/attention/bad, mapped onto the theme.
                t.Foreground = Brush(Latency.GradeBrushKey(Latency.Grade(v, row.Series.Heavy)));
            }

            var stats = row.Series.Stats();
            Set(row.Last, stats.Last);
            Set(row.Median, stats.Median);
            Set(row.P95, stats.P95);
            Set(row.Worst, stats.Worst);
            // Render reads the stats itself, so the line only moves when it is invalidated here
            // each tick.
            row.Line.InvalidateVisual();
        }

        // The kind's own list: cancels and balance polls don't crowd the orders out.
        var recent = Latency.LastRequests(_kind);
        // Either the list or the "None yet" line shows, never both.
        _noRequests.IsVisible = recent.Count == 0;
        _requests.IsVisible = recent.Count > 0;
        // Balance polls are the rate limit's own cadence: the lenient grades.
        var heavy = _kind is RequestKind.Balance or RequestKind.Ping;
        for (var i = 0; i < RequestRows; i++)
        {
            var cells = _requestCells[i];
            // Slots past the end of the list are hidden, and entries beyond RequestRows are not
            // shown.
            var entry = i < recent.Count ? recent[i] : null;
            foreach (var cell in cells) cell.IsVisible = entry is not null;
            if (entry is null) continue;
            // Invariant culture keeps the colon-separated HH:mm:ss form whatever the user's locale
            // is.
            cells[0].Text = entry.At.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            cells[1].Text = Latency.Ms(entry.Ms) + " ms";
            cells[1].Foreground = Brush(Latency.GradeBrushKey(Latency.Grade(entry.Ms, heavy)));
            // Outcome precedence: OK, then a timeout, then an error with its status code, else a
            // plain failure.
            cells[2].Text = entry.Ok ? "OK" : entry.Error == "timeout" ? Loc.I.Pick("sem resposta", "sin respuesta", "no answer", "bez odgovora") : entry.Status is { } status ? Loc.I.Pick($"erro {status}", $"error {status}", $"error {status}", $"greška {status}") : Loc.I.Pick("falhou", "falló", "failed", "neuspelo");
            cells[2].Foreground = Brush(entry.Ok ? "Bp.Ok" : "Bp.Live");
        }
    }

    /// <summary>A rolling line — the drawing lives here, the stats in the model.</summary>
    private sealed class Sparkline(LatencySeries series) : Control
    {
        public override void Render(DrawingContext ctx)
        {
            var bounds = Bounds;
            // Bp.Border: a quiet axis, so the line (Bp.Accent) is what the eye takes.
            if (this.TryFindResource("Bp.Border", ActualThemeVariant, out var border) && border is IBrush brush)
                ctx.DrawLine(new Pen(brush), new Point(0, bounds.Height - 0.5), new Point(bounds.Width, bounds.Height - 0.5));
            var points = series.Stats().Line;
            // A line needs two points; with fewer, only the axis shows.
            if (points.Length < 2) return;

            var now = DateTime.UtcNow;
            // The vertical scale never drops below 200 ms (400 ms for heavy series), so a quiet
            // link stays low on the chart. For example, a series peaking at 80 ms draws that peak
            // at 40% height, and a 900 ms spike becomes the new top.
            var top = Math.Max(series.Heavy ? 400.0 : 200.0, points.Max(p => p.Ms));
            // The x position is age: now sits at the right edge and 300 s ago at the left, so a
            // point 150 s old lands mid-width; older points are clamped to the left edge. The y
            // position keeps 1 px below and 2 px above, so with Height 22 a value of zero sits at
            // y=21 and a value at the top sits at y=2.
            var drawn = points.Select(p => new Point(bounds.Width * (1 - Math.Clamp((now - p.At).TotalSeconds / 300.0, 0, 1)), bounds.Height - 1 - (bounds.Height - 3) * Math.Clamp(p.Ms / top, 0, 1))).ToList();

            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(drawn[0], false);
                foreach (var point in drawn.Skip(1)) g.LineTo(point);
                g.EndFigure(false);
            }
            // The trend is the ornament, not the data: the theme's accent, one hue for
            // every line.
            var color = this.TryFindResource("Bp.Accent", ActualThemeVariant, out var accent) ? accent as IBrush : Brushes.Orange;
            ctx.DrawGeometry(null, new Pen(color, 1.5, null, PenLineCap.Flat, PenLineJoin.Round), geometry);
        }
    }

    /// <summary>One line of the latency list, bound to its series.</summary>
    private sealed record Row(
        LatencySeries Series,
        TextBlock Last,
        TextBlock Median,
        TextBlock P95,
        TextBlock Worst,
        Sparkline Line);
}
