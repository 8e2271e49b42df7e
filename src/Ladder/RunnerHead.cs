/*
 * Paints one runner's header column: a name chip, a stake row of input box and buttons, and a
 * what-if row of profit figures. Data comes from the runner pane and the owning window, and the
 * drawing helpers and hit regions come from PaintedPart. Every button registers a hit id so
 * presses reach the window through Pressed. A right click on empty background opens the body menu.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CyraVan.App.Catalog;
using CyraVan.App.Provider.Mm;
using CyraVan.App.Theme;

namespace CyraVan.App.Ladder;

/// <summary>One runner's head: name band, stake row and what-if gutter below.</summary>
public sealed class RunnerHead : PaintedPart
{
    /// <summary>
    /// Heights of the three stacked bands, 36 + 26 + 24 = 86 in total.
    /// </summary>
    public const double NameH = 36, StakeRowH = 26, WhatIfH = 24;
    internal LadderWindow.RunnerPane? Pane { get; set; }

    /// <summary>
    /// The width follows the pane, and is 0 when no pane is set.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(Pane?.Width ?? 0, NameH + StakeRowH + WhatIfH);

    protected override void Unhandled(PointerPressedEventArgs e)
    {
        // A right click on the background opens the body menu.
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed) Owner?.BodyMenu(this);
    }

    public override void Render(DrawingContext ctx)
    {
        Hits.Clear();
        if (Owner is not { } w || Pane is not { } p) return;
        var look = w.CurrentLook;
        var c = look.Colors();
        var settings = w.Settings;
        // Picks the win, lose or even what-if colour for a value through LadderText.Shade and the
        // window settings.
        Color Tone(decimal v) => LadderText.Shade(v, settings, c.Win, c.Lose, c.WhatIfEven);

        var head = new Rect(0, 0, Bounds.Width, Bounds.Height);
        var tf = Face(look, look.RunnerWeight);
        var stakeFace = Face(look, look.StakeWeight);
        var whatFace = Face(look, look.WhatIfWeight);

        // --- the two bands, painted directly (no children: zero seam risk) ---
        var nameBand = new Rect(head.X, head.Y, head.Width, NameH);
        ctx.FillRectangle(new SolidColorBrush(c.RunnerBg), nameBand);
        // The chip is inset 7 px on the left and 6 on the right, and is 28 tall from y 4, so it is
        // vertically centred in the 36 px band.
        var chip = Hit("name", new Rect(nameBand.X + 7, nameBand.Y + 4, nameBand.Width - 13, 28));
        Color chipFill = Hover == "name" ? LadderText.Blend(c.RunnerBg, c.RunnerText, 0.06) : c.RunnerBg;
        // A 2 px ring in the runner border colour; the name text stops 22 px short of the chip's
        // right edge to leave room for the triangle.
        Round(ctx, chip, 6, chipFill, 2, c.RunnerBorder);
        DrawIn(ctx, p.Name, tf, look.RunnerFontSize,
            new Rect(chip.X + 8, chip.Y, chip.Width - 30, chip.Height), c.RunnerText, align: -1);
        {
            // The grey drop-down triangle at the chip's right end.
            var m = new Point(chip.Right - 14, chip.Y + chip.Height / 2);
            var triangle = new StreamGeometry();
            using (var g = triangle.Open())
            {
                g.BeginFigure(new Point(m.X - 4, m.Y - 2.5), true);
                g.LineTo(new Point(m.X + 4, m.Y - 2.5), true);
                g.LineTo(new Point(m.X, m.Y + 3), true);
                g.EndFigure(true);
            }
            // The triangle colour is fixed and does not follow the theme.
            ctx.DrawGeometry(new SolidColorBrush(Color.FromRgb(0x83, 0x89, 0x90)), null, triangle);
        }

        var stakeRow = new Rect(head.X, nameBand.Bottom, head.Width, StakeRowH);
        ctx.FillRectangle(new SolidColorBrush(c.WhatIfBg), stakeRow);
        // Row right to left: clear · bets · graph · staketype.
        double yy = stakeRow.Y + (StakeRowH - 22) / 2;
        // Buttons are placed right to left, 22 px square at a 24 px pitch. Example: width 200 puts
        // clear at x 173, bets 149, graph 125, type 101.
        var clearBtn = Hit("xrunner", new Rect(stakeRow.Right - 5 - 22, yy, 22, 22));
        var betsBtn = Hit("bets", new Rect(clearBtn.X - WhatIfH, yy, 22, 22));
        var graphBtn = Hit("graph", new Rect(betsBtn.X - 24, yy, 22, 22));
        var typeTile = Hit("staketype", new Rect(graphBtn.X - 24, yy, 22, 22));
        // The stake box fills from x 6 to 8 px before the type tile; with width 200 that is 6..93,
        // 87 wide.
        var boxRect = Hit("stake", new Rect(stakeRow.X + 6, yy, typeTile.X - stakeRow.X - 14, 22));
        // True when this pane holds the keyboard; it drives the ring, highlight and caret.
        bool focusHere = w.KeysPane == p;
        // The box is ringed stronger while it holds the keys or the pointer.
        bool ringed = focusHere || Hover == "stake";
        Round(ctx, boxRect, 5, c.Field,
            ringed ? 2 : 1,
            ringed ? c.RunnerBorder : c.FieldBorder);
        var textBox = new Rect(boxRect.X + 8, boxRect.Y, boxRect.Width - 16, boxRect.Height);
        // With the keys here and not editing, the stake text is highlighted.
        if (focusHere && !p.Editing && p.StakeText.Length > 0)
        {
            // The highlight is the text width plus 4 and never wider than the text area.
            double shown = Math.Min(textBox.Width, Measure(p.StakeText, stakeFace, look.GridFontSize) + 4);
            // Height is the font size plus 6, capped at 14 so it stays 4 px inside the 22 px box.
            double cellH = Math.Min(look.GridFontSize + 6, boxRect.Height - 8);
            var low = new Rect(textBox.X - 2, boxRect.Y + (boxRect.Height - cellH) / 2, shown, cellH);
            Round(ctx, low, 2, c.Active);
            DrawIn(ctx, p.StakeText, stakeFace, look.GridFontSize, textBox, Colors.White,
                align: -1);
        }
        else // plain text, with a caret while editing here
            DrawIn(ctx, p.StakeText + (focusHere && p.Editing ? "|" : ""), stakeFace,
                look.GridFontSize, textBox, c.FieldText, align: -1);

        // The tile colour depends on the stake type, lightened 15% toward white on hover.
        var stakeCol = LadderWindow.StakeColor(c, p.Type);
        if (Hover == "staketype") stakeCol = LadderText.Blend(stakeCol, Colors.White, 0.15);
        Round(ctx, typeTile, 6, stakeCol);
        // The tile shows the type's enum name in a fixed 9.5 px size.
        DrawIn(ctx, p.Type.ToString(), stakeFace, 9.5, typeTile, Colors.Black);
        // The graph button reflects a window-wide setting, shown active when the graph is on.
        Round(ctx, graphBtn, 6, w.GraphOn ? c.Active : c.Field);
        {   // three volume bars
            var bar = new SolidColorBrush(c.FieldText);
            double[] hs = { 6, 10, 7.5 };
            // Three bars 2.5 wide at x offsets 5.5, 9.25 and 13, with heights 6, 10 and 7.5, all
            // resting 6 px above the button's bottom.
            for (int i = 0; i < 3; i++)
                ctx.FillRectangle(bar, new Rect(graphBtn.X + 5.5 + i * 3.75,
                    graphBtn.Bottom - 6 - hs[i], 2.5, hs[i]));
        }
        // The bets button reflects this pane's own toggle, unlike the graph button.
        Round(ctx, betsBtn, 6, p.BetsOn ? c.Active : c.Field);
        {   // a list: three rows of dot and line
            var bar = new SolidColorBrush(c.FieldText);
            // Each row is a 2 px dot and an 8 px line, with rows 3.5 px apart starting 6.5 px
            // below the top.
            for (int i = 0; i < 3; i++)
            {
                double yb = betsBtn.Y + 6.5 + i * 3.5;
                ctx.FillRectangle(bar, new Rect(betsBtn.X + 5.5, yb, 2, 2));
                ctx.FillRectangle(bar, new Rect(betsBtn.X + 8.5, yb, 8, 2));
            }
        }
        Round(ctx, clearBtn, 6, c.Field);
        // Deflating by 6.5 leaves a 9 px square for the cross inside the 22 px button.
        Cross(ctx, clearBtn.Deflate(6.5), c.FieldText, 2);

        // --- what-if gutter: live P/L of the working pair ---
        var whatRow = new Rect(head.X, stakeRow.Bottom, head.Width, WhatIfH);
        ctx.FillRectangle(new SolidColorBrush(c.WhatIfBg), whatRow);
        string winText = LadderText.Cents(p.MarketIfWin, settings);
        // The win figure's width is capped at 90, so a long value is clipped and the arrow's
        // position stays bounded.
        double left = Math.Min(90, Measure(winText, whatFace, look.GridFontSize));
        DrawIn(ctx, winText, whatFace, look.GridFontSize,
            new Rect(whatRow.X + 6, whatRow.Y, left + 2, whatRow.Height),
            Tone(p.MarketIfWin), align: -1);
        // The arrow and second figure appear only when the pane has a what-if value.
        if (p.WhatIf is decimal sel)
        {
            // Small arrow between the win figure and the what-if figure.
            double ax = whatRow.X + 6 + left + 8;
            double ay = whatRow.Y + (whatRow.Height - 12) / 2;
            var arrow = new StreamGeometry();
            using (var g = arrow.Open())
            {
                g.BeginFigure(new Point(ax + 3, ay + 2), true);
                g.LineTo(new Point(ax + 11, ay + 6), true);
                g.LineTo(new Point(ax + 3, ay + 10), true);
                g.EndFigure(true);
            }
            ctx.DrawGeometry(new SolidColorBrush(c.WhatIfEven), null, arrow);
            // The second figure starts 15 px right of ax, just past the arrow's tip at ax + 11,
            // and gets a 90 px box.
            DrawIn(ctx, LadderText.Cents(sel, settings), whatFace, look.GridFontSize,
                new Rect(ax + 7 + 8, whatRow.Y, 90, whatRow.Height), Tone(sel), align: -1);
        }
        // The lose figure is right-aligned in a box 90 wide, or half the row when the row is
        // narrower than 180.
        double loseW = Math.Min(90, whatRow.Width / 2);
        DrawIn(ctx, LadderText.Cents(p.IfLose, settings), whatFace, look.GridFontSize,
            new Rect(whatRow.Right - 6 - loseW, whatRow.Y, loseW, whatRow.Height),
            Tone(p.IfLose), align: 1);
    }
}
