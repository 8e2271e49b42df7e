/*
 * Lays the positive quick-stake presets out as chips wrapped into rows, sizes the strip to the row
 * count, paints each row stretched to the full width, and turns a clicked hit id back into its
 * stake and type. Layout runs twice, in MeasureOverride with the pane's width and in Render with
 * the bounds width, so the measured height only fits when the two widths agree. Preset reads back
 * the index that Render put into each "preset:" id.
 */
using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyraVan.App.Ladder;

/// <summary>Quick-stake chips ABOVE the ladder (not along its bottom), wrapping
/// the same way. Picking one sets this ladder's stake; the prices you then
/// back/lay at are the LIVE ones, read at placement.</summary>
public sealed class PresetStrip : PaintedPart
{
    internal LadderWindow.RunnerPane? Pane { get; set; }

    public const double PresetH = 22;

    // rows of (value, stype, presetIndex, width)
    private List<List<(decimal v, StakeType t, int i, double w)>> Layout(LadderStyle s, double width)
    {
        var face = Face(s, s.PresetWeight);
        var rows = new List<List<(decimal, StakeType, int, double)>> { new() };
        double x = 0;
        for (var i = 0; i < s.Presets.Count; i++)
        {
            var v = s.Presets[i];
            // Non-positive values are skipped, but i still counts them, so each chip's index
            // points straight into s.Presets.
            if (v <= 0) continue;
            var t = s.PresetsFollowType ? (Pane?.Type ?? StakeType.S) : s.PresetType(i);
            var w = Measure(v.ToString("0.##", CultureInfo.InvariantCulture), face, s.GridFontSize)
                    + 2 * s.PresetChipPadding;
            // A chip wraps only when the current row already holds one, so a chip wider than the
            // strip sits alone on its row and no empty row is made.
            if (x + w > width && rows[^1].Count > 0) { rows.Add(new()); x = 0; }
            rows[^1].Add((v, t, i, w));
            x += w;
        }
        return rows;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Owner is not { } w || Pane is not { } p) return new Size(0, 0);
        var rows = Layout(w.CurrentLook, p.Width);
        // With no positive presets the single row stays empty and the strip takes zero height.
        return rows.Count == 1 && rows[0].Count == 0
            ? new Size(p.Width, 0)
            : new Size(p.Width, rows.Count * (PresetH + 1));
    }

    public override void Render(DrawingContext ctx)
    {
        Hits.Clear();
        if (Owner is not { } w || Pane is not { } p) return;
        var s = w.CurrentLook;
        var c = s.Colors();
        var face = Face(s, s.PresetWeight);
        var rows = Layout(s, Bounds.Width);
        // The strip lies flat behind the chips, so ANY gap between them shows
        // straight through — one pixel each way.
        ctx.FillRectangle(new SolidColorBrush(c.GridLine),
            new Rect(0, 0, Bounds.Width, Bounds.Height));
        double y = 0;
        foreach (var row in rows)
        {
            if (row.Count == 0) continue;
            // k stretches the natural widths so the chips plus their one-pixel gaps fill the row
            // exactly; width 201 with three 40-wide chips gives (201 - 2) / 120 ≈ 1.66, so each
            // chip is about 66.3 wide.
            var k = (Bounds.Width - (row.Count - 1)) / row.Sum(x => x.w);
            double x = 0;
            foreach (var (v, t, i, rw0) in row)
            {
                var rw = rw0 * k;
                var id = "preset:" + i.ToString(CultureInfo.InvariantCulture);
                // Rounding both edges from the running x keeps neighbouring chips exactly one
                // pixel apart with no drift.
                var r = Hit(id, new Rect(Math.Round(x), y, Math.Round(x + rw) - Math.Round(x), PresetH));
                x += rw + 1;
                var sel = p.Stake == v && p.Type == t;
                var fill = LadderWindow.StakeColor(c, t);
                var col = Hover == id ? LadderText.Blend(fill, Colors.White, 0.2) : fill;
                ctx.FillRectangle(new SolidColorBrush(col), r);
                DrawIn(ctx, v.ToString("0.##", CultureInfo.InvariantCulture), face,
                    s.GridFontSize, r, sel ? c.PresetTextSelected : c.PresetText, 0);
            }
            y += PresetH + 1;
        }
    }

    internal (decimal v, StakeType t)? Preset(string id, LadderStyle s)
    {
        if (!id.StartsWith("preset:", StringComparison.Ordinal)) return null;
        // The text after "preset:" must parse as an integer, or int.Parse throws; an index outside
        // s.Presets gives null.
        var i = int.Parse(id[7..], CultureInfo.InvariantCulture);
        if (i < 0 || i >= s.Presets.Count) return null;
        return (s.Presets[i], s.PresetsFollowType ? (Pane?.Type ?? StakeType.S) : s.PresetType(i));
    }
}
