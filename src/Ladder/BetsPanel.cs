using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using CyraVan.App.Provider.Mm;
using CyraVan.App.Text;
using System;
using System.Linq;

namespace CyraVan.App.Ladder;

// A bet that is partly matched LIVES in two places at once: a MATCHED row,
// drawn at what has matched (at its average odds), and an UNMATCHED row,
// drawn at what is STILL OUT. Only the unmatched row can be cancelled.
public sealed class BetsPanel : PaintedPart
{
    internal LadderWindow.RunnerPane? Pane { get; set; }

    private double _scroll;

    protected override Size MeasureOverride(Avalonia.Size availableSize) =>
        new(Pane?.Width ?? 0, Owner?.CurrentLook.FooterHeight ?? 170);   // the footer row

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // One wheel notch moves 20px. Only the lower bound is applied here, because the upper
        // bound needs the content height, which Render clamps.
        _scroll = Math.Max(0, _scroll - e.Delta.Y * 20);
        InvalidateVisual();
        e.Handled = true;
    }

    public override void Render(DrawingContext ctx)
    {
        Hits.Clear();
        if (Owner is not { } w || Pane is not { } p) return;
        var s = w.CurrentLook;
        var c = s.Colors();
        var whole = new Rect(0, 0, Bounds.Width, Bounds.Height);
        ctx.FillRectangle(new SolidColorBrush(c.PanelBg), whole);
        var face = Face(s, s.BetsWeight);
        var size = Math.Max(10, s.GridFontSize - 1);
        // the tightest row the text allows, so the list shows a lot
        double rowH = Math.Round(size + 9), pitch = rowH + 2;   // the stride the list scrolls by

        // Orders still being sent or pending are not listed, so none of them offers a cancel
        // target.
        var mine = p.Mine.Where(o => !o.IsSending && !o.IsPending).ToList();
        var matched = mine.Where(o => o.Matched > 0)
            .OrderByDescending(o => o.CreatedAt).ToList();      // newest order on top
        var unmatched = mine.Where(o => o.IsUnmatched)
            .OrderByDescending(o => o.CreatedAt).ToList();      // newest order on top
        if (matched.Count == 0 && unmatched.Count == 0)
        {
            // An empty list resets the scroll, so the next bets start at the top.
            _scroll = 0;
            DrawIn(ctx, Loc.I.Pick("Sem apostas", "Sin apuestas", "No bets", "Nema opklada"), face, size, whole,
                LadderText.Blend(c.PanelBg, c.TitleText, 0.45), 0);
            return;
        }
        // With 3 matched and 5 unmatched, two columns need 5 rows and a single column needs 8.
        var n = s.BetsSingleColumn ? matched.Count + unmatched.Count : Math.Max(matched.Count, unmatched.Count);   // two columns share a height
        // For example, font 13 gives size 12, rowH 21 and pitch 23, so 5 rows need 3 + 115 =
        // 118px.
        var contentH = 3 + n * pitch;
        // Scroll the list ONLY (driven by the wheel handler) — asserting a fixed
        // offset here overwrote it every repaint, so the wheel couldn't scroll.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, contentH - whole.Height));
        var sy = whole.Y + 3 - _scroll;
        // The clip keeps rows scrolled past either edge from painting outside the panel.
        using var clip = ctx.PushClip(whole);
        var now = DateTime.UtcNow;
        void Row(Rect pill, MmOffer o, bool isMatched, string? marker)
        {
            // A matched row is its side's colour at alpha 170 over the panel, so it reads paler
            // than a live unmatched row.
            var bg = isMatched
                ? LadderColors.Over(Color.FromArgb(170, (o.IsBack ? c.Back : c.Lay).R, (o.IsBack ? c.Back : c.Lay).G, (o.IsBack ? c.Back : c.Lay).B), c.PanelBg)
                : o.IsBack ? c.Back : c.Lay;
            var fg = o.IsBack ? c.BackText : c.LayText;
            // When the side's text colour is too close in brightness to the fill, black or white
            // is used instead, chosen by the fill's luma.
            if (Math.Abs(LadderText.Luma(fg) - LadderText.Luma(bg)) < 0.45)
                fg = LadderText.Luma(bg) > 0.55 ? Colors.Black : Colors.White;

            Round(ctx, pill, 4, bg);
            if (marker is not null)
            {
                DrawIn(ctx, marker, face, size,
                    new Rect(pill.X + 4, pill.Y, 12, pill.Height), fg);
                // The marker takes 14px from the left, so the odds start after it.
                pill = new Rect(pill.X + 14, pill.Y, pill.Width - 14, pill.Height);
            }
            var r = pill.Right - 4;
            // Only an unmatched row is tagged cancel:, so there is never a
            // second live target under the pointer.
            if (!isMatched)
            {
                var hid = "cancel:" + o.Id;
                var hr = Hit(hid, new Rect(pill.Right - 16, pill.Y, 16, pill.Height));
                Cross(ctx, hr.Deflate(new Thickness(4.5, 5)),
                    Hover == hid ? LadderText.Blend(fg, Colors.Red, 0.5) : fg);
                r = hr.X;   // the money stops at the cross
            }
            // The average is used only when it is a real price above 1. Otherwise the order's own
            // odds are shown.
            var rawOdds = isMatched && o.AvgMatched is > 1 ? o.AvgMatched.Value : o.Odds;   // raw: convert once
            var odds = LadderText.Odds(rawOdds);
            var money = LadderText.Money(isMatched ? o.Matched : o.Remaining, false, w.Settings);
            var used = DrawIn(ctx, odds, face, size, new Rect(pill.X + 5, pill.Y, pill.Width, pill.Height), fg, -1);
            var mw = Measure(money, face, size);
            DrawIn(ctx, money, face, size, new Rect(r - mw - 2, pill.Y, mw + 2, pill.Height), fg, 1);
            if (!isMatched && o.CreatedAt is { } created)
            {
                // how long the order has been in the book, in the gap between
                // the odds and the money when it fits
                var seconds = (long)Math.Max(0, (now - created).TotalSeconds);
                // Integer division truncates. For example, 4000s shows as "1h" and 7199s also
                // shows as "1h".
                var age = seconds < 60 ? seconds + "s" : seconds < 3600 ? seconds / 60 + "m"
                    : seconds < 86400 ? seconds / 3600 + "h" : seconds / 86400 + "d";
                var gap = new Rect(pill.X + 5 + used, pill.Y, Math.Max(0, r - mw - 2 - (pill.X + 5 + used)), pill.Height);
                // The age is drawn only with 8px to spare. In a narrow pill it is dropped, and the
                // odds and money stay readable.
                if (gap.Width > Measure(age, face, size) + 8)
                    DrawIn(ctx, age, face, size, gap, LadderText.Blend(bg, fg, 0.65), 0);
            }
        }
        if (s.BetsSingleColumn)
        {
            // one column: unmatched first, then matched — the list (and its
            // scroll) just runs on, no equal-height pairing
            var y = sy;
            foreach (var o in unmatched) { Row(new Rect(2, y, whole.Width - 4, rowH), o, false, "U"); y += pitch; }
            foreach (var o in matched) { Row(new Rect(2, y, whole.Width - 4, rowH), o, true, "M"); y += pitch; }
        }
        else
        {
            // 2px margins on each side plus a 2px gutter between the two columns.
            var half = (whole.Width - 6) / 2;
            // matched on the left, unmatched on the right
            var y = sy; foreach (var o in matched) { Row(new Rect(2, y, half, rowH), o, true, null); y += pitch; }
            y = sy; foreach (var o in unmatched) { Row(new Rect(4 + half, y, half, rowH), o, false, null); y += pitch; }
        }
    }
}
