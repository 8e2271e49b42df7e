using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CyraVan.App.Text;
using System;
using System.Linq;

namespace CyraVan.App.Ladder;

// ODDS OVER TIME — the one thing the ladder and its ticker can't show: where
// this runner has been traded, by you or anyone. The ladder is the live BOOK
// and the ticker is the TAPE OF NOW; this is the RECORD, drawn from the
// runner's recorded history.
//
// Time runs left-to-right. The line is a STEP line — an odds price STANDS
// until the next traded one, it doesn't slope between trades. A still market
// is widened by one tick either way, so the plot never has a zero-height scale.

public sealed class GraphStrip : PaintedPart
{
    /// <summary>The span presets, shortest first (null = the whole history).</summary>
    private static readonly (string Label, TimeSpan? Span)[] Spans =
        { ("15m", TimeSpan.FromMinutes(15)), ("1h", TimeSpan.FromHours(1)),
          ("4h", TimeSpan.FromHours(4)), ("*", null) };

    internal LadderWindow.RunnerPane? Pane { get; set; }

    /// <summary>A span as the slot keeps it, in whole minutes (0 = all)…</summary>
    internal static int Minutes(int span) => Spans[Math.Clamp(span, 0, Spans.Length - 1)].Span is { } d ? (int)d.TotalMinutes : 0;

    /// <summary>…and back: the shortest span that holds those minutes (1 gives 15m, 300 gives all).</summary>
    internal static int SpanOf(int minutes) =>
        minutes <= 0 ? Spans.Length - 1 : Array.FindIndex(Spans, s => s.Span is not { } d || d.TotalMinutes >= minutes);

    private Point? _mouse;

    protected override Size MeasureOverride(Size availableSize) =>
        new(0, Owner?.CurrentLook.FooterHeight ?? 170);   // the footer row, overlaid on the left

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Every move repaints, so the crosshair follows the pointer.
        _mouse = e.GetPosition(this);
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _mouse = null;          // the crosshair doesn't outlive the pointer
        InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        Hits.Clear();
        if (Owner is not { } w || Pane is not { } p) return;
        var s = w.CurrentLook;
        var c = s.Colors();
        ctx.FillRectangle(new SolidColorBrush(c.WindowBg), new Rect(0, 0, Bounds.Width, Bounds.Height));
        var box = new Rect(2, 1, Bounds.Width - 4, Bounds.Height - 3);
        ctx.FillRectangle(new SolidColorBrush(c.GraphBg), box);
        var face = Face(s, s.BetsWeight);
        // A lighter face for small labels, never below weight 300.
        var sub = Face(s, Math.Max(300, s.BetsWeight - 300));

        // THE SPAN PILLS along the top right, laid out right to left.
        {
            var px = box.Right - 4;
            // Walking from the last span backwards puts "All" at the right edge. Each pill is
            // measured and set 3px left of the previous one.
            for (var i = Spans.Length - 1; i >= 0; i--)
            {
                var label = Spans[i].Label == "*" ? Loc.I.Pick("Tudo", "Todo", "All", "Sve") : Spans[i].Label;
                var pw = Measure(label, sub, 9) + 12;
                px -= pw;
                var hr = Hit("span:" + i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    new Rect(px, box.Y + 4, pw, 15));
                px -= 3;
                var on = p.GraphSpan == i;
                Round(ctx, hr, 2, on ? c.GraphSpanOn : c.GraphSpanBg);
                DrawIn(ctx, label, sub, 9, hr, on ? c.GraphSpanOnText : c.GraphSpanText, 0);
            }
        }

        // the runner's name, top-left
        DrawIn(ctx, p.Name, face, 8, new Rect(box.X + 8, box.Y + 4, box.Width / 2, 15), c.GraphText);
        // The clamp keeps an out-of-range GraphSpan from indexing past Spans.
        var span = Spans[Math.Clamp(p.GraphSpan, 0, Spans.Length - 1)].Span;
        // "All" starts at the first recorded point. A missing history starts now and so shows the
        // empty message.
        var from = span is { } d ? DateTime.UtcNow - d : p.History.Count > 0 ? p.History[0].T : DateTime.UtcNow;
        var pts = p.History.Where(h => h.T >= from).ToList();
        // 52px is 8px of left inset plus the right column where the 36px-wide hi/lo labels sit.
        var plot = new Rect(box.X + 8, box.Y + 24, box.Width - 52, box.Height - 32);  // the odds column width
        // horizontal gridlines: four bands, no labels, full plot width
        for (var i = 1; i < 4; i++)
            ctx.FillRectangle(new SolidColorBrush(c.GraphGrid),
                new Rect(plot.X, plot.Y + plot.Height * i / 4, plot.Width, 1));
        // A line needs at least two points, and a plot under 10px tall is too small to read.
        if (pts.Count < 2 || plot.Height < 10)
        {
            DrawIn(ctx, Loc.I.Pick("Ainda sem negociação", "Aún sin negociación", "No trades yet", "Još nema trgovine"), sub, 11, plot, c.GraphText, 0);
            return;
        }
        var now = DateTime.UtcNow;
        var lo = pts.Min(p => p.Odds);
        var hi = pts.Max(p => p.Odds);
        if (hi == lo)   // a still market: NEVER a zero-height scale — give it at least one tick either way
        {
            // The index is clamped, so a price at either end of the tick table widens only on the
            // other side.
            hi = Ticks.All[Math.Min(Ticks.All.Length - 1, Ticks.IndexOf(hi) + 1)];
            lo = Ticks.All[Math.Max(0, Ticks.IndexOf(lo) - 1)];
        }
        // A floor of 1 avoids dividing by zero when nothing traded. For example, 100 against a
        // busiest 500 draws a bar 7% of the plot height.
        var vmax = Math.Max(1m, pts.Max(p => p.TradedVol));
        // TRADED VOLUME first — a faint bar behind each trade, bottom ~35%
        // of the plot, scaled to the busiest trade in the span.
        var volBrush = new SolidColorBrush(c.GraphVolume);
        foreach (var h in pts.Where(h => h.TradedVol > 0))
        {
            var x = Sx(h.T, plot, from, now);
            var bh = plot.Height * 0.35 * (double)(h.TradedVol / vmax);
            ctx.FillRectangle(volBrush, new Rect(x - 1.5, plot.Bottom - bh, 3, bh));
        }

        // Maps odds linearly, with lo on the bottom edge and hi on the top.
        Point S(double x, decimal o) => new(x, plot.Bottom - plot.Height * (double)((o - lo) / (hi - lo)));
        // Gives a trade's x across the span, with a one-second floor on the span. For example, in
        // a 15m span, a trade 5 minutes ago sits two-thirds across.
        double Sx(DateTime t, Rect r, DateTime start, DateTime end) =>
            r.X + r.Width * (t - start).TotalSeconds / Math.Max(1, (end - start).TotalSeconds);

        // a STEP line: each price holds until the next trade prints a new one
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(new Point(Sx(pts[0].T, plot, from, now), S(0, pts[0].Odds).Y), false);
            for (var i = 1; i < pts.Count; i++)
            {
                // Go across at the old price first, then up or down at the trade's time. Reversing
                // these two lines would draw slopes.
                g.LineTo(new Point(Sx(pts[i].T, plot, from, now), S(0, pts[i - 1].Odds).Y), true);
                g.LineTo(new Point(Sx(pts[i].T, plot, from, now), S(0, pts[i].Odds).Y), true);
            }
            g.LineTo(new Point(plot.Right, S(0, pts[^1].Odds).Y), true);   // the price NOW
        }
        ctx.DrawGeometry(null, new Pen(new SolidColorBrush(c.GraphLine), 1.6), geo);
        DrawIn(ctx, LadderText.Odds(hi), sub, 9, new Rect(plot.Right + 4, plot.Y - 7, 36, 14), c.GraphAxisText);
        DrawIn(ctx, LadderText.Odds(lo), sub, 9, new Rect(plot.Right + 4, plot.Bottom - 7, 36, 14), c.GraphAxisText);

        // the watcher: a 1px line along the hovered pixel, and the trade
        // under the pointer as "odds · HH:mm:ss" at the top, beside the pointer.
        if (_mouse is { } m && plot.Contains(m))
        {
            ctx.FillRectangle(new SolidColorBrush(c.GraphCursor), new Rect(m.X, plot.Y, 1, plot.Height));
            // The inverse of Sx: the time under the pointer's x.
            var at = from + TimeSpan.FromSeconds((m.X - plot.X) / plot.Width * (now - from).TotalSeconds);
            // The last trade at or before that time is the price standing there.
            var near = pts.LastOrDefault(h => h.T <= at);
            // A default timestamp means no trade lies at or before the pointer, so no readout is
            // drawn.
            if (near.T != default)
            {
                var tip = $"{LadderText.Odds(near.Odds)} · {near.T.ToLocalTime():HH:mm:ss}";
                var tw = Measure(tip, sub, 9) + 10;
                // The tip is pulled left so it never runs past the plot into the odds labels.
                var tr = new Rect(Math.Min(m.X + 4, plot.Right - tw), plot.Y + 2, tw, 16);
                Round(ctx, tr, 2, c.GraphTipBg);
                DrawIn(ctx, tip, sub, 9, tr, c.GraphTipText, 0);
            }
        }
    }
}
