using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace CyraVan.App.Main;

/// Lays its children out in a single line, left to right. Once a child no longer fits, it and every child
/// after it are moved out of view instead of wrapping or overflowing.
public sealed class SingleRowPanel : Panel
{
    public SingleRowPanel() => ClipToBounds = true;

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = 0.0;
        var height = 0.0;
        foreach (var child in Children)
        {
            // Infinite width makes each child report its full natural width instead of shrinking
            // to fit.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            width += child.DesiredSize.Width;
            height = System.Math.Max(height, child.DesiredSize.Height);
        }
        // The sum is capped to the offered width; the children that don't fit are hidden in
        // arrange.
        return new Size(double.IsInfinity(availableSize.Width) ? width : System.Math.Min(width, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var x = 0.0;
        var overflowed = false;
        foreach (var child in Children)
        {
            var w = child.DesiredSize.Width;
            // The 0.5 tolerance absorbs rounding. After the first overflow every later child is
            // hidden, even a narrower one that would fit, so order is kept.
            if (!overflowed && x + w <= finalSize.Width + 0.5)
            {
                child.Arrange(new Rect(x, 0, w, finalSize.Height));
                x += w;
            }
            else
            {
                overflowed = true;
                // Still arranged, but 1000px past the right edge, where ClipToBounds hides it.
                child.Arrange(new Rect(finalSize.Width + 1000, 0, w, finalSize.Height));
            }
        }
        return finalSize;
    }
}
