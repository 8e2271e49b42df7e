/*
 * Makes a window borderless but still resizable, and watches the UI thread for stalls. Tunnelling
 * pointer handlers see input before child controls. EdgeAt maps the pointer to an edge within a
 * six-unit band, and that edge picks both the resize cursor and, on a left press, where the resize
 * starts. Windows uses the native resize drag; elsewhere ManualResize captures the pointer and
 * resizes on each move until release or capture loss.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CyraVan.App.Infrastructure;

/// <summary>
/// Resizable borderless window with decorations off. On Windows the edges use the native resize drag;
/// elsewhere they are driven manually.
/// </summary>
public static class WindowChrome
{
    private const double Grip = 6.0;

    /// <summary>
    /// A null allow permits every edge; an edge for which it returns false gets neither a resize
    /// cursor nor a resize.
    /// </summary>
    public static void Borderless(Window w, Func<WindowEdge, bool>? allow = null)
    {
        w.WindowDecorations = WindowDecorations.None;
        w.CanResize = true;

        // Registered with handledEventsToo so the cursor still updates when a child control has
        // already handled the move.
        w.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            var edge = EdgeAt(w, e.GetPosition(w));
            if (edge is { } x && allow?.Invoke(x) == false) edge = null;
            w.Cursor = edge is { } v ? new Cursor(CursorFor(v)) : null;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        w.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Only a Normal window is resized, and only a left-button press starts a drag.
            if (w.WindowState != WindowState.Normal || !e.GetCurrentPoint(w).Properties.IsLeftButtonPressed) return;
            if (EdgeAt(w, e.GetPosition(w)) is not { } edge) return;
            if (allow?.Invoke(edge) == false) return;
            if (OperatingSystem.IsWindows()) w.BeginResizeDrag(edge, e);
            else ManualResize.Begin(w, edge, e);
            // Marking the press handled stops it from tunnelling on to the control under the
            // pointer, so pressing in the edge band does not also act on that control.
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    /// <summary>
    /// Returns null when the window is not Normal or the point is outside the band. Top and bottom
    /// are tested first so corners win: at 800 by 600, point (797, 2) is both right and top, giving
    /// NorthEast.
    /// </summary>
    private static WindowEdge? EdgeAt(Window w, Avalonia.Point p)
    {
        if (w.WindowState != WindowState.Normal) return null;
        var width = w.Bounds.Width;
        var height = w.Bounds.Height;
        var left = p.X <= Grip;
        var right = p.X >= width - Grip;
        var top = p.Y <= Grip;
        var bottom = p.Y >= height - Grip;
        return top
            ? left ? WindowEdge.NorthWest : right ? WindowEdge.NorthEast : WindowEdge.North
            : bottom
                ? left ? WindowEdge.SouthWest : right ? WindowEdge.SouthEast : WindowEdge.South
                : left ? WindowEdge.West : right ? WindowEdge.East : null;
    }

    private static StandardCursorType CursorFor(WindowEdge edge) => edge switch
    {
        WindowEdge.West or WindowEdge.East => StandardCursorType.SizeWestEast,
        WindowEdge.North or WindowEdge.South => StandardCursorType.SizeNorthSouth,
        WindowEdge.NorthWest => StandardCursorType.TopLeftCorner,
        WindowEdge.NorthEast => StandardCursorType.TopRightCorner,
        WindowEdge.SouthEast => StandardCursorType.BottomRightCorner,
        _ => StandardCursorType.BottomLeftCorner,
    };

    /// <summary>
    /// Keeps the window position, size and render scaling taken at the press; every move is applied
    /// to that snapshot, not to the previous move.
    /// </summary>
    private sealed class ManualResize
    {
        private readonly Window _w;
        private readonly WindowEdge _edge;
        private readonly Avalonia.PixelPoint _start;
        private readonly Avalonia.PixelPoint _pos;
        private readonly Avalonia.Size _size;
        private readonly double _scale;

        private ManualResize(Window w, WindowEdge edge, Avalonia.PixelPoint start)
        {
            _w = w;
            _edge = edge;
            _start = start;
            _pos = w.Position;
            _size = w.Bounds.Size;
            _scale = w.RenderScaling;
        }

        public static void Begin(Window w, WindowEdge edge, PointerPressedEventArgs e)
        {
            // The start point is in screen coordinates so it stays fixed while the window moves
            // under the pointer.
            var r = new ManualResize(w, edge, w.PointToScreen(e.GetPosition(w)));
            // Set to Manual so content sizing does not override the Width and Height that Move
            // sets.
            w.SizeToContent = SizeToContent.Manual;
            // Capture keeps move and release events coming to the window after the pointer leaves
            // it mid-drag.
            e.Pointer.Capture(w);

            // Declared before assignment so Detach can refer to all three delegates.
            EventHandler<PointerEventArgs> moved = null!;
            EventHandler<PointerReleasedEventArgs> released = null!;
            EventHandler<PointerCaptureLostEventArgs> lost = null!;
            void Detach()
            {
                w.RemoveHandler(InputElement.PointerMovedEvent, moved);
                w.RemoveHandler(InputElement.PointerReleasedEvent, released);
                w.RemoveHandler(InputElement.PointerCaptureLostEvent, lost);
            }

            moved = (_, m) => { r.Move(w.PointToScreen(m.GetPosition(w))); m.Handled = true; };
            // Release removes the handlers and frees the capture; a lost capture only removes the
            // handlers.
            released = (_, m) => { Detach(); m.Pointer.Capture(null); m.Handled = true; };
            lost = (_, __) => Detach();
            w.AddHandler(InputElement.PointerMovedEvent, moved, RoutingStrategies.Tunnel, handledEventsToo: true);
            w.AddHandler(InputElement.PointerReleasedEvent, released, RoutingStrategies.Tunnel, handledEventsToo: true);
            w.AddHandler(InputElement.PointerCaptureLostEvent, lost, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        }

        internal static double Clamp(double v, double min, double max) => Math.Max(min, Math.Min(max, v));

        /// <summary>
        /// Turns the pointer offset from screen pixels into DIPs, then moves only the dragged
        /// edges. On the east side with width 400, a move of 75 pixels at scale 1.5 gives dx 50 and
        /// width 450. Width and height never go below MinWidth and MinHeight.
        /// </summary>
        private void Move(Avalonia.PixelPoint current)
        {
            var dx = (current.X - _start.X) / _scale;
            var dy = (current.Y - _start.Y) / _scale;
            double wid = _size.Width, hei = _size.Height, x = _pos.X, y = _pos.Y;
            switch (_edge)
            {
                case WindowEdge.East or WindowEdge.SouthEast or WindowEdge.NorthEast:
                    wid = Math.Max(_w.MinWidth, _size.Width + dx); break;
                case WindowEdge.West or WindowEdge.SouthWest or WindowEdge.NorthWest:
                    // Once the width reaches MinWidth, x stops shifting as well. The position is in
                    // screen pixels, so the change in DIPs is scaled back: 20 at scale 1.5 moves x by 30.
                    wid = Math.Max(_w.MinWidth, _size.Width - dx); x = _pos.X + (_size.Width - wid) * _scale; break;
            }
            switch (_edge)
            {
                case WindowEdge.South or WindowEdge.SouthEast or WindowEdge.SouthWest:
                    hei = Math.Max(_w.MinHeight, _size.Height + dy); break;
                case WindowEdge.North or WindowEdge.NorthEast or WindowEdge.NorthWest:
                    hei = Math.Max(_w.MinHeight, _size.Height - dy); y = _pos.Y + (_size.Height - hei) * _scale; break;
            }
            // Position is in screen pixels, so it is rounded; width and height stay in DIPs.
            _w.Position = new Avalonia.PixelPoint((int)Math.Round(x), (int)Math.Round(y));
            _w.Width = wid;
            _w.Height = hei;
        }
    }
}

/// <summary>Watchdog for the UI thread: schedules a no-op at Background and records when it actually runs.
/// Gaps beyond the threshold are logged so an unattended run leaves a trail of any freeze or animation stall.</summary>
public static class UiWatchdog
{
    /// <summary>
    /// Appended to the stall log line when non-empty.
    /// </summary>
    public static string Stage { get; set; } = "";
    private static DateTime _last;

    public static void Start()
    {
        _last = DateTime.UtcNow;
        // Ticks every 50 ms at Background priority, lower than input and rendering, so a busy UI
        // thread delays it. A gap over 400 ms is logged.
        new Avalonia.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(50), Avalonia.Threading.DispatcherPriority.Background, (_, _) =>
        {
            var now = DateTime.UtcNow;
            var gap = (now - _last).TotalMilliseconds;
            _last = now;
            if (gap > 400) Log.Info("UI-STALL", $"interface parada {gap:0} ms{(Stage.Length > 0 ? " — " + Stage : "")}");
        }).Start();
    }
}
