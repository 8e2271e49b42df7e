/*
 * Base for custom-painted chrome controls that do their own hit testing instead of using child
 * controls. A subclass's Render calls Hit for each clickable rectangle. The pointer handlers then
 * map positions back to ids, keep Hover current, and raise Pressed or HoverChanged. Presses that
 * miss every region fall to the virtual Unhandled. Static helpers provide shared text measuring,
 * aligned clipped text, rounded fills and a cross glyph.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using CyraVan.App.Theme;

namespace CyraVan.App.Ladder;

/// <summary>Painted chrome part: hit regions on the same backdrop as the grid cells.</summary>
public abstract class PaintedPart : Control
{
    /// <summary>
    /// Rebuilt by each Render, so pointer handling always uses the layout that was last painted.
    /// </summary>
    protected readonly List<(Rect Rect, string Id)> Hits = new();
    /// <summary>
    /// Id of the hit region under the pointer, or null; subclasses read it to choose hover colours.
    /// </summary>
    protected string? Hover;
    public event Action<string, PointerPressedEventArgs>? Pressed;
    public event Action<string?>? HoverChanged;

    /// <summary>
    /// Clipping keeps painting, such as grown hover glyphs, inside the control's bounds.
    /// </summary>
    protected PaintedPart() => ClipToBounds = true;
    // Inside a ladder body the owner is that body's window, otherwise the top level.
    protected LadderWindow? Owner => this.FindAncestorOfType<LadderWindow.LadderBody>()?.Window ?? TopLevel.GetTopLevel(this) as LadderWindow;

    /// <summary>
    /// Records the region and returns the same rectangle, so layout and registration happen in a
    /// single expression.
    /// </summary>
    protected Rect Hit(string id, Rect r)
    {
        Hits.Add((r, id));
        return r;
    }

    /// <summary>
    /// Searches from the newest entry, so where regions overlap, the one registered last in Render
    /// wins.
    /// </summary>
    string? IdAt(Point p)
    {
        for (int i = Hits.Count - 1; i >= 0; i--)
            if (Hits[i].Rect.Contains(p)) return Hits[i].Id;
        return null;
    }

    /// <summary>
    /// The hand cursor is set on every move. The event and the repaint happen only when the hovered
    /// id actually changes.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        string? id = IdAt(e.GetPosition(this));
        Cursor = id != null ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        if (id == Hover) return;
        Hover = id;
        HoverChanged?.Invoke(id);
        InvalidateVisual();
    }

    /// <summary>
    /// Leaving the control clears the hover, repainting only if something was hovered.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (Hover == null) return;
        Hover = null;
        HoverChanged?.Invoke(null);
        InvalidateVisual();
    }

    /// <summary>
    /// A hit raises Pressed with its id and marks the event handled; a miss goes to Unhandled
    /// instead.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        string? id = IdAt(e.GetPosition(this));
        if (id != null)
        {
            Pressed?.Invoke(id, e);
            e.Handled = true;
        }
        else Unhandled(e);
    }

    /// <summary>Background press; a part with a move strip drags the window from here.</summary>
    protected virtual void Unhandled(PointerPressedEventArgs e)
    { }

    // --- shared drawing ---

    protected static Typeface Face(LadderStyle s, int weight) =>
        new(UiFonts.Get(s.GridFont), FontStyle.Normal, LadderStyle.Weight(weight));

    /// <summary>
    /// Uses the invariant culture and left-to-right flow, so text shaping does not depend on the
    /// machine's locale.
    /// </summary>
    protected static FormattedText Text(string text, Typeface tf, double size, Color col) =>
        new(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            tf, size, new SolidColorBrush(col));

    /// <summary>Centre <paramref name="text"/> in <paramref name="box"/> (align -1/0/1), clipped.</summary>
    protected static double DrawIn(DrawingContext ctx, string text, Typeface tf, double size,
        Rect box, Color col, int align = 0)
    {
        var t = Text(text, tf, size, col);
        // align -1 places the text at the box's left edge, 1 puts its right edge at the box's
        // right, and 0 centres it.
        double x = align < 0 ? box.X : align > 0 ? box.Right - t.Width : box.X + (box.Width - t.Width) / 2;
        using var clip = ctx.PushClip(box);
        // Both coordinates are rounded to whole pixels, and text outside the box is clipped by the
        // pushed clip.
        ctx.DrawText(t, new Point(Math.Round(x), Math.Round(box.Y + (box.Height - t.Height) / 2)));
        // Returns the full text width, even when clipping hid part of it; callers use this to
        // advance layout cursors.
        return t.Width;
    }

    /// <summary>
    /// Colour does not affect width, so a fixed black brush is enough for measuring.
    /// </summary>
    protected static double Measure(string text, Typeface tf, double size) =>
        Text(text, tf, size, Colors.Black).Width;

    /// <summary>Fill a rounded rect, optionally ringed.</summary>
    protected static void Round(DrawingContext ctx, Rect r, double radius, Color fill,
        double border = 0, Color? borderColor = null)
    {
        // A ring is drawn only when both a positive border and a colour are given. Deflating by
        // half the border keeps the stroke inside r.
        Pen? pen = border > 0 && borderColor is { } bc ? new Pen(new SolidColorBrush(bc), border) : null;
        ctx.DrawRectangle(new SolidColorBrush(fill), pen,
            border > 0 ? r.Deflate(border / 2) : r, radius, radius);
    }

    /// <summary>Two-stroke X for close buttons and the clear-stake tile.</summary>
    protected static void Cross(DrawingContext ctx, Rect r, Color color, double stroke = 1.5)
    {
        // Strokes run corner to corner of r, so callers deflate r to set the margin.
        var pen = new Pen(new SolidColorBrush(color), stroke, null, PenLineCap.Round);
        ctx.DrawLine(pen, r.TopLeft, r.BottomRight);
        ctx.DrawLine(pen, r.TopRight, r.BottomLeft);
    }
}
