/*
 * Paints the ladder's top strip and routes presses on it to the owning window. Each Render clears
 * and re-registers the hit regions: a markets mark, minimise and close buttons, a title, a
 * cash-out pill, and line-step arrows. Hover state from PaintedPart picks hover colours, so any
 * hover change triggers a repaint. The info row uses two cursors: leftX moves right past the pill
 * and volume, and rightX moves left past the arrows. Whatever space lies between them holds the
 * live score or the market state.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CyraVan.App.Catalog;
using CyraVan.App.Provider.Mm;
using CyraVan.App.Text;
using CyraVan.App.Theme;

namespace CyraVan.App.Ladder;

/// <summary>The ladder's top: a painted title row over a painted info row
/// (cashout, volume, line stepping, score or market state).</summary>
public sealed class LadderTop : PaintedPart
{
    /// <summary>
    /// Heights in pixels: the title row is 32 tall, and the info row sits under it at y = 32.
    /// </summary>
    public const double TitleH = 32, InfoH = 28;

    /// <summary>
    /// Asks for height 32 + 28 = 60 and zero width, so the parent decides the width.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, TitleH + InfoH);

    /// <summary>
    /// Reached only for presses outside every hit region. Below the title row, only a right click
    /// does anything, and it opens the body menu.
    /// </summary>
    protected override void Unhandled(PointerPressedEventArgs e)
    {
        var w = Owner;
        if (w == null) return;
        var pt = e.GetCurrentPoint(this);
        if (pt.Position.Y > TitleH)
        {
            if (pt.Properties.IsRightButtonPressed) w.BodyMenu(this);
            return;
        }
        // In the title row, a right click opens the title menu; other buttons besides left are
        // ignored.
        if (pt.Properties.IsRightButtonPressed) { w.TitleMenu(this); return; }
        if (!pt.Properties.IsLeftButtonPressed) return;
        // A left double click toggles compact mode; a single left press starts dragging the
        // window.
        if (e.ClickCount == 2) w.ToggleCompact(); else w.BeginMoveDrag(e);
    }

    public override void Render(DrawingContext ctx)
    {
        // Cleared before the owner check, so with no owner nothing stays pressable from an earlier
        // frame.
        Hits.Clear();
        if (Owner is not { } w) return;
        var look = w.CurrentLook;
        var c = look.Colors();
        var settings = w.Settings;
        double width = Bounds.Width;

        ctx.FillRectangle(new SolidColorBrush(c.WindowBg), new Rect(0, 0, width, Bounds.Height));

        var markBox = Hit("markets", new Rect(2, 0, 34, TitleH));
        // Example: TitleFontSize 12 gives round(12 * 1.4) = 17, already inside the 14..28 clamp,
        // and it becomes 19 while hovered. Font sizes below 7 are treated as 7.
        double markSize = Math.Clamp(Math.Round(Math.Max(7, look.TitleFontSize) * 1.4), 14, InfoH) + (Hover == "markets" ? 2 : 0);
        if (Brand.IsObvidex)
        {
            // The brand symbol, scaled and centred in the markets box.
            double h = markSize * 0.95;
            // The scale is applied before the translation, so x and y are plain pixel offsets that
            // centre the scaled symbol in markBox.
            double s = h / 202.02, x = markBox.X + (markBox.Width - 200 * s) / 2, y = markBox.Y + (markBox.Height - h) / 2;
            using var _ = ctx.PushTransform(Matrix.CreateScale(s, s) * Matrix.CreateTranslation(x, y));
            ctx.DrawGeometry(new SolidColorBrush(Hover == "markets" ? c.Active : Brand.ArbGreen),
                null, Brand.ArbSymbol);
        }
        else
        {
            // The generic 'b' mark in the heavy weight.
            var faceHeavy = new Typeface(UiFonts.Get(look.GridFont), FontStyle.Normal, FontWeight.Black);
            DrawIn(ctx, "b", faceHeavy, markSize, markBox,
                Hover == "markets" ? c.Active : c.TitleText);
        }

        // Buttons are laid out right to left from an 8 px margin: close at width-32..width-8, then
        // minimise at width-56..width-32. buttonX ends at width-56.
        double buttonX = width - 8;
        foreach (string id in new[] { "close", "min" })
        {
            buttonX -= 24;
            var r = Hit(id, new Rect(buttonX, 0, 24, TitleH));
            bool hov = Hover == id;
            Color col = id == "close"
                ? hov ? Color.FromRgb(231, 75, 75) : c.TitleText
                : hov ? Colors.White : c.TitleText;
            // On hover the glyph grows a little.
            int gs = hov ? 15 : 12;
            // The glyph box is centred in both its button and the title row, 12 px square or 15 px
            // while hovered.
            var gr = new Rect(r.X + (r.Width - gs) / 2, (TitleH - gs) / 2, gs, gs);
            var pen = new Pen(new SolidColorBrush(col), 1.5, lineCap: PenLineCap.Round);
            if (id == "close")
            {
                double inset = gr.Width * .12;
                ctx.DrawLine(pen, new Point(gr.X + inset, gr.Y + inset), new Point(gr.Right - inset, gr.Bottom - inset));
                ctx.DrawLine(pen, new Point(gr.Right - inset, gr.Y + inset), new Point(gr.X + inset, gr.Bottom - inset));
            }
            else // the minimise dash
                ctx.DrawLine(pen,
                    new Point(gr.X + gr.Width * .1, gr.Y + gr.Height / 2),
                    new Point(gr.Right - gr.Width * .1, gr.Y + gr.Height / 2));
        }

        var titleFace = Face(look, look.TitleWeight);
        // The title runs from 8 px past the mark to 6 px before the minimise button. It is skipped
        // entirely when that leaves 20 px or less.
        double titleEnd = buttonX - 6, titleStart = markBox.Right + 8;
        if (titleEnd - titleStart > 20)
        {
            // Only the event name is used when the market name is empty or equals it ignoring
            // case; otherwise the title is "event - market".
            string line = string.Equals(w.MarketName, w.EventName, StringComparison.OrdinalIgnoreCase)
                          || w.MarketName.Length == 0
                              ? w.EventName : $"{w.EventName} - {w.MarketName}";
            // If the combined text is too wide, only the event name is drawn, and DrawIn clips it
            // if even that overflows.
            string shown = Measure(line, titleFace, look.TitleFontSize) <= titleEnd - titleStart
                ? line : w.EventName;
            DrawIn(ctx, shown, titleFace, look.TitleFontSize,
                new Rect(titleStart, 0, titleEnd - titleStart, TitleH), c.TitleText, align: -1);
        }

        // --- info row: cashout, score, market state ---
        var infoBox = new Rect(0, TitleH, width, InfoH);
        var face = Face(look, look.InfoWeight);
        double infoSize = Math.Max(6, look.TitleFontSize - 1);

        decimal cashOut = w.CashOutValue();
        string pill = LadderText.Cents(cashOut, settings);
        // The pill is 20 tall and centred in the 28 px row, so it sits 4 px below TitleH. Its
        // width is the text width plus 20, but never less than 60.
        var cashRect = Hit("cashout", new Rect(10, infoBox.Y + (infoBox.Height - 20) / 2,
            Math.Max(60, Measure(pill, face, infoSize) + 20), 20));
        Color fill = LadderText.Shade(cashOut, settings, c.CashoutWin, c.CashoutLose, c.CashoutEven);
        // Hovering darkens the shaded fill by an 8% blend toward black.
        if (Hover == "cashout") fill = LadderText.Blend(fill, Colors.Black, 0.08);
        Round(ctx, cashRect, 6, fill);
        DrawIn(ctx, pill, face, infoSize, cashRect, c.PillText);

        // leftX is the left-side cursor. The traded volume moves it right; the DEMO badge does not.
        double leftX = cashRect.Right + 10;
        var b = w.Book;
        // Turnover is fact, not mood — available even with the market suspended.
        if (b != null && b.Volume > 0)
        {
            string traded = LadderText.Traded(b.Volume, settings);
            // DrawIn returns the text width, so leftX moves past the volume plus a 12 px gap.
            // Without a book or with zero volume, nothing is drawn.
            leftX += DrawIn(ctx, traded, face, infoSize,
                new Rect(leftX, infoBox.Y, width, infoBox.Height), c.TitleText, align: -1) + 12;
        }
        // The badge is shown when the window is neither live nor preview. It takes the pill's top
        // and height and is placed at leftX, but leftX is not advanced past it.
        if (!w.IsLive && !w.IsPreview)
        {
            // A visible badge, not an easter egg: demo stakes are imaginary and
            // the flavor must never be mistakable for a real position.
            double bw = Measure("DEMO", face, infoSize) + 12;
            var tag = new Rect(leftX, cashRect.Y, bw, cashRect.Height);
            var amber = Color.FromRgb(0xD9, 0x8E, 0x1F);
            Round(ctx, tag, 6, amber);
            DrawIn(ctx, "DEMO", face, infoSize, tag, Colors.White);
        }

        // rightX is the right-side cursor, moving left as the arrows are placed.
        double rightX = width - 10;
        // Line stepping arrows, greyed where no step is possible.
        if (w.HasLines)
        {
            // Reversing puts "lineup" first, so it takes width-30..width-10 and "linedown" takes
            // width-52..width-32. Each button is 20 wide with a 2 px gap.
            foreach ((string id, int dir) in Enumerable.Reverse(new[] { ("linedown", -1), ("lineup", 1) }))
            {
                var r = Hit(id, new Rect(rightX - 20, infoBox.Y + (infoBox.Height - 20) / 2, 20, 20));
                rightX -= 22;
                // A direction with no step target is drawn greyed (a 30% blend toward the title
                // colour) and never takes the hover highlight.
                bool avail = w.LineStepTarget(dir) != null;
                bool hov = avail && Hover == id;
                if (hov) Round(ctx, r, 4, LadderText.Blend(c.WindowBg, c.TitleText, .12));
                Color tri = !avail ? LadderText.Blend(c.WindowBg, c.TitleText, .3)
                            : hov ? c.Active : c.TitleText;
                var tc = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
                var arrow = new StreamGeometry();
                using (var g = arrow.Open())
                {
                    bool up = dir > 0;
                    g.BeginFigure(new Point(tc.X - 5, up ? tc.Y + 3 : tc.Y - 3), true);
                    g.LineTo(new Point(tc.X + 5, up ? tc.Y + 3 : tc.Y - 3), true);
                    g.LineTo(new Point(tc.X, up ? tc.Y - 4 : tc.Y + 4), true);
                    g.EndFigure(true);
                }
                ctx.DrawGeometry(new SolidColorBrush(tri), null, arrow);
            }
            // An extra 6 px gap is left between the arrows and the score area, so rightX ends at
            // width-60 when arrows are shown.
            rightX -= 6;
        }
        if (b != null)
        {
            // The score area is whatever lies between the two cursors. Its width is floored at 0
            // when they cross.
            var scoreBox = new Rect(leftX, infoBox.Y, Math.Max(0, rightX - leftX), infoBox.Height);
            // The live score on an open market: the clock, then the score at the right.
            if (b.IsOpen && Owner?.Score is { } live && (live.Score.Length > 0 || live.Clock.Length > 0))
            {
                // The clock is drawn right-aligned, then the box is narrowed by the clock's width
                // plus 8. This places the score right-aligned just to the clock's left.
                if (live.Clock.Length > 0)
                    scoreBox = scoreBox.WithWidth(Math.Max(0,
                        scoreBox.Width - DrawIn(ctx, live.Clock, face, infoSize, scoreBox,
                            c.TitleText, 1) - 8));
                if (live.Score.Length > 0)
                    DrawIn(ctx, live.Score, face, infoSize, scoreBox, c.CashoutLose, align: 1);
            }
            else
            {
                // Otherwise the market state: closed, suspended, or the live badge while in play.
                string phase = b.Status.Equals("closed", StringComparison.OrdinalIgnoreCase)
                    ? Loc.I.Pick("FECHADO", "CERRADO", "CLOSED", "ZATVORENO")
                    : !b.IsOpen ? Loc.I.Pick("SUSPENSO", "SUSPENDIDO", "SUSPENDED", "SUSPENDOVANO")
                    : b.InPlay ? Loc.I.LiveBadge : "";
                // phase is empty for an open market that is not in play, so nothing is drawn. Open
                // in-play text uses the lose colour; closed or suspended text uses the title
                // colour.
                if (phase.Length > 0)
                    DrawIn(ctx, phase, face, infoSize, scoreBox,
                        b.IsOpen ? c.CashoutLose : c.TitleText, align: 1);
            }
        }
    }
}
