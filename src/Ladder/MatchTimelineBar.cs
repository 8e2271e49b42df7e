/*
 * Draws one row's match clock from a MatchTimeline. At the left are the card and corner counts for
 * each side. To their right is a bar scaled to the minutes played, with incident marks above it
 * for home and below it for away. The Timeline setter repaints only when the timeline's Signature
 * changes. Render lays everything out from the owner's current look and records each drawn mark's
 * hit rectangle in _marks, which OnPointerMoved searches to show a tooltip naming the incident.
 */
using CyraVan.App.Provider.Mm;
using CyraVan.App.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace CyraVan.App.Ladder;

/// <summary>A row's match clock: the home and away card and corner counts, a bar from kick-off to
/// the last minute played with ticks at 0, 45 and 90, the minute (and stoppage) beside it, and the
/// match's incidents on the bar (home above the line, away below).</summary>
public sealed class MatchTimelineBar : PaintedPart
{
    public const double BarH = 46;
    private static readonly Color Yellow = Color.FromRgb(242, 194, 0);
    private static readonly Color Red = Color.FromRgb(229, 57, 53);
    private static readonly Color SubIn = Color.FromRgb(67, 160, 71);
    private static readonly Color HalfTime = Color.FromRgb(255, 159, 26);
    private static readonly Color HalfTimeText = Color.FromRgb(26, 26, 26);
    private static readonly IPen BallPen = new Pen(new SolidColorBrush(Color.FromRgb(32, 32, 32)), 1.2);
    /// <summary>
    /// The path is drawn in Render under a 13/48 scale, so it comes out about 13 pixels tall.
    /// </summary>
    private static readonly Geometry CornerFlag = Geometry.Parse(
        "m15 2c-1.654 0-3 1.346-3 3v40c0 .552.448 1 1 1h4c.552 0 1-.448 1-1-.002-9.882.001-29.763 0-39.618.168-1.777-1.183-3.395-3-3.382zm35.447 14.105-15.447-7.723v17.236l15.447-7.724c.725-.333.727-1.455 0-1.789z");
    /// <summary>
    /// Hit areas of the marks drawn by the last Render, each paired with its incident. Render
    /// rebuilds the list and OnPointerMoved reads it.
    /// </summary>
    private readonly System.Collections.Generic.List<(Rect, MatchIncident)> _marks = new();
    private MatchTimeline _timeline;
    /// <summary>
    /// Null both for a null timeline and for a null Signature, so moving between those two states
    /// does not repaint.
    /// </summary>
    private string _signature;

    public MatchTimeline Timeline
    {
        get => _timeline;
        set
        {
            // The new object is kept even when its signature matches, so the next repaint for any
            // other reason uses the latest data.
            _timeline = value;
            // A tick of the clock that changed nothing is not news.
            var s = value?.Signature;
            if (s == _signature) return;
            _signature = s;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Asks for no width of its own and the fixed BarH height, so the layout decides the width.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, BarH);

    /// <summary>
    /// Only a right-button press does anything here; other presses are ignored.
    /// </summary>
    protected override void Unhandled(PointerPressedEventArgs e)
    {
        // Right-click opens the row's body menu.
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed) Owner?.BodyMenu(this);
    }

    public override void Render(DrawingContext ctx)
    {
        // Cleared before any early return, so a frame that draws no marks leaves no hit areas from
        // an earlier frame.
        _marks.Clear();
        var owner = Owner;
        if (owner is null) return;
        var s = owner.CurrentLook;
        var c = s.Colors();
        double w = Bounds.Width, h = Bounds.Height;
        ctx.FillRectangle(new SolidColorBrush(c.WindowBg), new Rect(0, 0, w, h));
        // A faint line says where this row starts.
        var under = LadderText.Blend(c.WindowBg, c.TitleText, .15);
        ctx.FillRectangle(new SolidColorBrush(under), new Rect(0, 0, w, 1));
        var t = _timeline;
        // With no timeline or under 120 pixels wide, only the background and the row line are
        // drawn.
        if (t is null || w < 120) return;
        var text = c.TitleText;
        // A paler mix of the background and the text colour, used for the backbone, the plain
        // ticks and marks of unknown kind.
        var faint = LadderText.Blend(c.WindowBg, text, .35);
        var numFace = Face(s, s.InfoWeight);
        double numSize = System.Math.Max(6, s.TitleFontSize - 1);
        // Each side gets half the height left after a 4-pixel margin top and bottom. With BarH 46,
        // half is 19, the home line starts at 4 and the away line at 23.
        double half = (h - 8) / 2;

        // Home counts on the top line, away on the bottom: yellow cards, red cards, corners.
        double Num(int v) => Measure(v.ToString(), numFace, numSize);
        double glyph = 11, gap = 8, flag = 16;
        // One width fits the widest of all six counts, so both lines' columns align. Counts of 3
        // and 12 give the width of "12" plus the 8-pixel gap.
        double countW = System.Linq.Enumerable.Max(new[]
        {
            t.HomeYellow, t.AwayYellow, t.HomeRed, t.AwayRed, t.HomeCorners, t.AwayCorners
        }, Num) + gap;
        // A card column is the 11-pixel glyph plus countW; the corner column is the 16-pixel flag
        // plus countW.
        double colW = glyph + countW, flagCol = flag + countW;

        for (int side = 0; side < 2; side++)
        {
            bool home = side == 0;
            double top = 4 + side * half, x = 8, cy = top + half / 2;
            Card(ctx, new Rect(x, cy - 5, 7, 10), Yellow);
            DrawIn(ctx, (home ? t.HomeYellow : t.AwayYellow).ToString(), numFace, numSize,
                new Rect(x + glyph, top, countW, half), c.TitleText, -1);
            x += colW;
            Card(ctx, new Rect(x, cy - 5, 7, 10), Red);
            DrawIn(ctx, (home ? t.HomeRed : t.AwayRed).ToString(), numFace, numSize,
                new Rect(x + glyph, top, countW, half), c.TitleText, -1);
            x += colW;
            // Scaling comes first and translation second, so the flag keeps its 13-pixel size and
            // sits with its top at cy - 6.5, centred on the line.
            using (ctx.PushTransform(Matrix.CreateScale(13 / 48.0, 13 / 48.0)
                * Matrix.CreateTranslation(x - 2, cy - 6.5)))
                ctx.DrawGeometry(new SolidColorBrush(c.TitleText), null, CornerFlag);
            DrawIn(ctx, (home ? t.HomeCorners : t.AwayCorners).ToString(), numFace, numSize,
                new Rect(x + 15, top, flagCol - 15, half), c.TitleText, -1);
        }

        // The clock takes the rest: one bar from kick-off, with the minute reached at its end.
        double x0 = 8 + colW * 2 + flagCol + 6;
        // Bar, ticks and marks grow with the font. A numSize of 11 or less gives 1, 14 gives about
        // 1.27, and 16 or more is capped at 1.45.
        double scale = System.Math.Clamp(numSize / 11, 1, 1.45);

        bool isHT = t.IsHalfTime, isSH = t.IsSecondHalf;
        string halfTimeScore = t.HalfTimeScore;
        // Semi-bold in the number face's family, shared by the minute, the half-time score and the
        // half-time chip.
        var timeType = new Typeface(numFace.FontFamily, weight: FontWeight.SemiBold, stretch: FontStretch.Normal);
        // At half-time the chip on the bar says it; in the second half the half-time score is
        // shown under the minute.
        string minuteText = isHT ? "" :
            t.AddedMinute > 0 ? $"{t.Minute}'+{t.AddedMinute}" : t.Minute > 0 ? $"{t.Minute}'" : "";
        string scoreText = isSH && halfTimeScore is not null ? "HT " + halfTimeScore : "";
        // Minute 90 with 3 added reads "90'+3", minute 67 reads "67'", and minute 0 gives no text.
        var timeFt = Text(minuteText, timeType, System.Math.Max(11, numSize), text);
        var scoreFt = Text(scoreText, timeType, System.Math.Max(10, numSize - 1), HalfTime);
        double pillW = System.Math.Max(minuteText.Length > 0 ? timeFt.Width : 0,
            scoreText.Length > 0 ? scoreFt.Width : 0);
        // The bar ends far enough left to fit the widest text plus 18 pixels: 10 before the text
        // and 8 after it. With no text, the bar stops 12 pixels from the edge.
        double x1 = pillW > 0 ? w - pillW - 18 : w - 12;
        // Rounding and adding .5 puts one-pixel lines on a pixel centre; a height of 46 gives
        // 23.5.
        double mid = System.Math.Round(h / 2) + .5;
        if (pillW > 0)
        {
            double tx = x1 + 10;
            // With a score, the minute sits just above the line and the score just below it;
            // otherwise the minute is centred on the line.
            if (scoreText.Length > 0)
            {
                ctx.DrawText(timeFt, new Point(tx, mid - timeFt.Height));
                ctx.DrawText(scoreFt, new Point(tx, mid + 1));
            }
            else
            {
                ctx.DrawText(timeFt, new Point(tx, mid - timeFt.Height / 2));
            }
        }
        // Under 60 pixels the bar is skipped, but the minute text above has already been drawn.
        if (x1 - x0 < 60) return;

        // The axis spans at least 90 minutes and stretches to the current minute or the latest
        // incident. At minute 97, the 90 tick lands at 90/97 of the bar and the end is minute 97.
        int maxMinute = System.Math.Max(90, System.Math.Max(t.Minute,
            t.Incidents.Count > 0 ? System.Linq.Enumerable.Max(t.Incidents, i => i.Minute) : 0));
        double Bx(int minute) => x0 + (x1 - x0) * System.Math.Clamp(minute, 0, maxMinute) / maxMinute;
        var backbone = new Pen(new SolidColorBrush(faint), 1);
        ctx.DrawLine(backbone, new Point(x0, mid), new Point(x1, mid));
        // The played part of the bar; at half-time it stops at 45 in the half-time colour.
        int played = isHT ? 45 : t.Minute;
        // At half-time the fill always stops at 45, whatever Minute holds.
        if (played > 0)
        {
            // Three pixels at scale 1 with round caps, in the half-time colour during the break.
            var fill = new Pen(new SolidColorBrush(isHT ? HalfTime : text), 3 * scale, lineCap: PenLineCap.Round);
            ctx.DrawLine(fill, new Point(x0, mid), new Point(Bx(played), mid));
        }
        // The 45 tick is taller, and takes the half-time colour once half-time is reached.
        foreach (int m in new[] { 0, 45, 90 })
        {
            double px = System.Math.Round(Bx(m)) + .5;
            bool mark = m == 45;
            // The 45 tick takes the half-time colour from half-time on, through the whole second
            // half.
            bool reached = m == 45 && (isHT || isSH);
            double dip = (mark ? 6 : 3) * scale;
            ctx.DrawLine(reached ? new Pen(new SolidColorBrush(HalfTime), 2) : backbone,
                new Point(px, mid - dip), new Point(px, mid + dip));
        }
        // At half-time a chip just past the 45 tick says so, kept inside the bar.
        if (isHT)
        {
            var ft = Text(Loc.I.Pick("INTERVALO", "DESCANSO", "HALF TIME", "POLUVREME") + (halfTimeScore is null ? "" : "   " + halfTimeScore),
                timeType, System.Math.Max(12, numSize), HalfTimeText);
            double chipW = ft.Width + 16, chipH = ft.Height + 6;
            // The chip starts 14 pixels past the 45 tick but is pulled left so its right edge
            // stays within x1. The outer Max is applied last, so x0 wins when the chip is wider
            // than the bar.
            double ix = System.Math.Max(x0, System.Math.Min(Bx(45) + 14, x1 - chipW));
            var chip = new Rect(ix, mid - chipH / 2, chipW, chipH);
            ctx.DrawRectangle(new SolidColorBrush(HalfTime), null, chip, 4, 4);
            ctx.DrawText(ft, new Point(ix + 8, chip.Y + 3));
        }

        // Each team's marks are pushed along the line so two events a moment apart are two
        // marks, not one.
        var lastX = new Dictionary<bool, double> { [true] = double.MinValue, [false] = double.MinValue };
        foreach (var i in t.Incidents)
        {
            double ix = Bx(i.Minute);
            // Marks are placed in list order, and each side's mark sits at least 9 × scale past
            // that side's previous one. Two home goals at minute 10 at scale 1 land 9 pixels
            // apart.
            if (ix < lastX[i.IsHome] + 9 * scale) ix = lastX[i.IsHome] + 9 * scale;
            lastX[i.IsHome] = ix;
            // Home marks sit 11 × scale above the line, away marks the same distance below.
            double iy = i.IsHome ? mid - 11 * scale : mid + 11 * scale;
            // Inflating by 2 on each side makes small marks easier to hover.
            _marks.Add((Mark(ctx, i.Kind, ix, iy, faint, scale).Inflate(2), i));
        }
    }

    private static void Card(DrawingContext ctx, Rect r, Color col) =>
        ctx.DrawRectangle(new SolidColorBrush(col), null, r, 1, 1);

    /// <summary>
    /// Draws one incident glyph centred on (x, cy), sized by k, and returns its bounds for hit
    /// testing. For unknown kinds the bounds use radius 3k around a dot of radius 2k.
    /// </summary>
    private static Rect Mark(DrawingContext ctx, IncidentKind kind, double x, double cy, Color faint, double k)
    {
        switch (kind)
        {
            case IncidentKind.Goal:
                double sz = 5 * k;
                ctx.DrawEllipse(Brushes.White, BallPen, new Point(x, cy), sz, sz);
                // The ball's centre dot reuses the outline pen's brush.
                ctx.DrawEllipse(BallPen.Brush, null, new Point(x, cy), 1.8 * k, 1.8 * k);
                return new Rect(x - sz, cy - sz, sz * 2, sz * 2);
            case IncidentKind.YellowCard:
            case IncidentKind.RedCard:
                var c = new Rect(x - 3 * k, cy - 4.5 * k, 6 * k, 9 * k);
                Card(ctx, c, kind == IncidentKind.RedCard ? Red : Yellow);
                return c;
            case IncidentKind.Substitution:
                // In pointing up, out pointing down.
                ctx.DrawGeometry(new SolidColorBrush(SubIn), null, Triangle(x - 2.5 * k, cy, true, k));
                ctx.DrawGeometry(new SolidColorBrush(Red), null, Triangle(x + 2.5 * k, cy, false, k));
                return new Rect(x - 6 * k, cy - 4 * k, 12 * k, 8 * k);
            default:
                ctx.DrawEllipse(new SolidColorBrush(faint), null, new Point(x, cy), 2 * k, 2 * k);
                return new Rect(x - 3 * k, cy - 3 * k, 6 * k, 6 * k);
        }
    }

    /// <summary>
    /// The sign of s flips the shape. Pointing up, the apex is at cy - 4k and the base at cy + 3k;
    /// pointing down, it is mirrored. The base is 6k wide either way.
    /// </summary>
    private static StreamGeometry Triangle(double cx, double cy, bool up, double k)
    {
        var g = new StreamGeometry();
        using (var gc = g.Open())
        {
            double s = up ? k : -k;
            gc.BeginFigure(new Point(cx, cy - 4 * s), true);
            gc.LineTo(new Point(cx + 3 * k, cy + 3 * s), true);
            gc.LineTo(new Point(cx - 3 * k, cy + 3 * s), true);
            gc.EndFigure(true);
        }
        return g;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        string tip = null;
        // The first rectangle that holds the pointer wins, taken in the order the marks were
        // drawn.
        foreach (var (r, i) in _marks)
            if (r.Contains(p))
            {
                string what = i.Kind switch
                {
                    IncidentKind.Goal => Loc.I.Pick("Golo", "Gol", "Goal", "Gol"),
                    IncidentKind.YellowCard => Loc.I.Pick("Cartão amarelo", "Tarjeta amarilla", "Yellow card", "Žuti karton"),
                    IncidentKind.RedCard => Loc.I.Pick("Cartão vermelho", "Tarjeta roja", "Red card", "Crveni karton"),
                    IncidentKind.Substitution => Loc.I.Pick("Substituição", "Sustitución", "Substitution", "Izmena"),
                    _ => i.RawType,
                };
                // Reads as the minute, two spaces and the label, then a dash and the team name
                // when one is given. Unknown kinds show their RawType as the label.
                tip = $"{i.Minute}'  {what}" + (i.TeamName is { Length: > 0 } nm ? " — " + nm : "");
                break;
            }
        // Returning when nothing changed keeps the tooltip steady while the pointer moves within
        // one mark or over empty space. A null tip closes it.
        if (Equals(ToolTip.GetTip(this), tip)) return;
        ToolTip.SetTip(this, tip);
        ToolTip.SetIsOpen(this, tip != null);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // The tooltip is closed before its content is cleared.
        ToolTip.SetIsOpen(this, false);
        ToolTip.SetTip(this, null);
    }
}
