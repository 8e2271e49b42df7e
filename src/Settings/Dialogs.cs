/*
 * Builds modal dialogs in code: a text prompt, a yes/no confirmation and a colour picker, each
 * returning its answer once the window closes. Each public method builds its body and passes it to
 * Shell. Shell wraps it in a borderless, themed frame and hands back an empty button row, which
 * the method fills. The method then awaits ShowDialog on the owner. Answers live in local
 * variables that button and key handlers set before closing, so closing any other way returns the
 * default null or false. Theme colours are bound to resource keys through Res, so they follow
 * resource changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CyraVan.App.Ladder;
using CyraVan.App.Text;

namespace CyraVan.App.Settings;

public static class Dialogs
{
    /// <summary>
    /// Binds the property to the resource's observable and returns the same control, so calls can
    /// nest inline, as Shell does to bind two properties on one Border.
    /// </summary>
    private static T Res<T>(T control, Avalonia.AvaloniaProperty property, string key) where T : Control
    {
        control[!property] = control.GetResourceObservable(key).ToBinding();

        return control;
    }

    /// <summary>
    /// The out parameter is the right-aligned row that each caller fills with its own buttons;
    /// width is fixed while height follows the content.
    /// </summary>
    private static Window Shell(string title, Control content, out StackPanel buttons, double width = 440)
    {
        var label = Res(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 12) },
            TextBlock.ForegroundProperty, "Bp.Text");

        buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };

        var panel = new StackPanel { Children = { label, content, buttons } };

        // The 14-pixel margin inside a transparent window leaves room for the drop shadow to draw
        // around the visible panel.
        var inner = Res(Res(new Border
            {
                Margin = new Thickness(14),
                Padding = new Thickness(20, 16),
                CornerRadius = new CornerRadius(0),
                BorderThickness = new Thickness(1.5),
                BoxShadow = BoxShadows.Parse("0 8 24 0 #66000000"),
                Child = panel,
            }, Border.BackgroundProperty, "Bp.Background"), Border.BorderBrushProperty, "Bp.Border");

        var w = new Window
        {
            Width = width,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowDecorations = WindowDecorations.None,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Content = inner,
        };

        // No title bar to drag, so dragging the panel itself moves the dialog.
        inner.PointerPressed += (_, e) =>
        {
            // Only a left-button press starts a move, and BeginMoveDrag needs that press event to
            // hand the drag to the window system.
            if (e.GetCurrentPoint(w).Properties.IsLeftButtonPressed)
            {
                w.BeginMoveDrag(e);
            }
        };

        return w;
    }

    /// <summary>
    /// The "primary" or "outline" class selects the style; every dialog button shares the same
    /// minimum width and height so rows line up.
    /// </summary>
    private static Button Btn(string text, bool primary)
    {
        return new Button
        {
            Classes = { primary ? "primary" : "outline" },
            Content = text,
            MinWidth = 96,
            Height = 34,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
    }

    /// <summary>
    /// A single line of text, or a block of it. Returns null when cancelled. <paramref name="extra" /> adds a
    /// button whose result substitutes into the box.
    /// </summary>
    public static async Task<string?> Prompt(
        Window owner, string title, string question, string initial, bool multiline = false,
        (string Text, Func<Task<string?>> Action)? extra = null)
    {
        // Multiline mode gets a 140-pixel wrapping box that accepts Enter; single-line mode gets a
        // 36-pixel box with text centred vertically.
        var box = new TextBox
        {
            Classes = { "field" },
            Text = initial,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Height = multiline ? 140 : 36,
            VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
            Padding = multiline ? new Thickness(10, 8) : new Thickness(10, 0),
        };

        var body = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Res(new TextBlock { Text = question, FontSize = 13, TextWrapping = TextWrapping.Wrap },
                    TextBlock.ForegroundProperty, "Bp.Muted"),
                box,
            },
        };

        // Multiline prompts are wider, 520 against 420, to give the text block more room.
        var w = Shell(title, body, out var buttons, multiline ? 520 : 420);
        string? result = null;

        // The extra button is added before OK and Cancel, so it comes first in the row.
        if (extra is { } pair)
        {
            var extraButton = Btn(pair.Text, false);
            extraButton.HorizontalAlignment = HorizontalAlignment.Left;
            extraButton.Click += async (_, _) =>
            {
                var chosen = await pair.Action();

                // A null from the action means nothing was chosen, so the box keeps whatever text
                // it had.
                if (chosen != null)
                {
                    box.Text = chosen;
                }
            };

            buttons.Children.Add(extraButton);
        }

        var ok = Btn("OK", true);
        var cancel = Btn(Loc.I["Cancel"], false);

        // OK returns the box text even when empty, which the caller can tell apart from the null
        // of a cancel.
        ok.Click += (_, _) => { result = box.Text; w.Close(); };
        cancel.Click += (_, _) => w.Close();

        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        // Escape closes with result still null. Enter accepts only in single-line mode, because a
        // multiline box uses Enter for new lines.
        w.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                w.Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && !multiline)
            {
                result = box.Text;
                w.Close();
                e.Handled = true;
            }
        };

        // Focusing and selecting all on open lets typing replace the initial text at once.
        w.Opened += (_, _) => { box.Focus(); box.SelectAll(); };

        // Control stays here until the window closes, so result holds whatever a handler set
        // before closing.
        await w.ShowDialog(owner);

        return result;
    }

    /// <summary>
    /// Returns true only when the yes button was pressed; with no set to null there is a single
    /// button, and Escape or any other close gives false.
    /// </summary>
    public static async Task<bool> Confirm(Window owner, string title, string message, string yes, string? no = null)
    {
        var body = Res(new TextBlock { Text = message, FontSize = 13, TextWrapping = TextWrapping.Wrap },
            TextBlock.ForegroundProperty, "Bp.Text");

        var w = Shell(title, body, out var buttons);
        var answer = false;

        var ok = Btn(yes, true);
        ok.Click += (_, _) => { answer = true; w.Close(); };
        buttons.Children.Add(ok);

        if (no != null)
        {
            var cancel = Btn(no, false);
            cancel.Click += (_, _) => w.Close();
            buttons.Children.Add(cancel);
        }

        w.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                w.Close();
                e.Handled = true;
            }
        };

        await w.ShowDialog(owner);

        return answer;
    }

    /// <summary>
    /// Fixed swatch colours shown above the recent list; Swatches silently skips any entry
    /// Color.TryParse rejects.
    /// </summary>
    private static readonly string[] Palette =
    [
        "#000000", "#1A1F27", "#2A313C", "#465A73", "#8A939E", "#C0C0C0", "#E1E1E1", "#FFFFFF",
        "#2779D2", "#2E6FB8", "#4F9BE8", "#A6D8FF", "#418080", "#00D4AA", "#3A6B4A", "#78BE82",
        "#91C4A2", "#B4E6B4", "#008C00", "#4CC06A", "#FFEE96", "#FFC432", "#FFB02E", "#FFDC82",
        "#F2A048", "#FFC896", "#B86E2E", "#C80000", "#E75B5B", "#FF4D6A", "#D23C6E", "#C84E88",
        "#FFBBDD", "#F7B9C7", "#E4C0D1", "#D2C3F5", "#8080FF", "#6E4AB8", "#9B7BFF", "#14181E",
    ];

    /// <summary>
    /// An initial value that does not parse starts the picker at opaque white; the result is null
    /// unless OK is pressed.
    /// </summary>
    public static async Task<string?> PickColour(Window owner, string title, string initial, IReadOnlyList<string> recent)
    {
        var current = Color.TryParse(initial, out var c) ? c : Colors.White;
        // Set while Apply writes to the hex box and slider, so their change handlers return early
        // instead of calling Apply again in a loop.
        var updating = false;

        var preview = new Border
        {
            Width = 64,
            Height = 40,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1.5),
        };

        Res(preview, Border.BorderBrushProperty, "Bp.Border");

        var hex = new TextBox { Classes = { "field" }, Width = 130, Height = 32, FontSize = 13 };
        var alpha = new Slider { Minimum = 0, Maximum = 255, Width = 200, Value = current.A };

        var alphaText = Res(new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Width = 44 },
            TextBlock.ForegroundProperty, "Bp.Muted");

        void Apply(Color next, bool fromHex = false)
        {
            updating = true;
            current = next;
            // The brush keeps the colour's own alpha, so the preview shows the chosen opacity.
            preview.Background = new SolidColorBrush(next, 1);

            // When the change came from typing, the hex box is left alone so the user's text and
            // caret are not replaced mid-edit.
            if (!fromHex)
            {
                hex.Text = LadderStyle.Hex(next);
            }

            alpha.Value = next.A;
            // Alpha 0–255 is shown as a percentage, e.g. 128 / 2.55 = 50.2, which rounds to 50%.
            alphaText.Text = $"{Math.Round(next.A / 2.55)}%";
            updating = false;
        }

        Control Swatches(System.Collections.Generic.IEnumerable<string> list)
        {
            var flow = new WrapPanel { ItemWidth = 26, ItemHeight = 26 };

            foreach (var hexValue in list)
            {
                if (!Color.TryParse(hexValue, out var col))
                {
                    continue;
                }

                var swatch = new Button
                {
                    Classes = { "swatch" },
                    Width = 22,
                    Height = 22,
                    Background = new SolidColorBrush(col, 1),
                };

                ToolTip.SetTip(swatch, hexValue);
                // A swatch keeps the current alpha; if the colour is fully transparent (alpha 0)
                // it resets to 255 so the pick is visible.
                swatch.Click += (_, _) => Apply(Color.FromArgb(current.A == 0 ? (byte)255 : current.A, col.R, col.G, col.B));
                flow.Children.Add(swatch);
            }

            return flow;
        }

        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(Swatches(Palette));

        // The recent heading and row appear only when there is at least one recent colour.
        if (recent.Count > 0)
        {
            body.Children.Add(Res(new TextBlock { Text = Loc.I.Pick("Recentes", "Recientes", "Recent", "Skorašnje"), FontSize = 12 },
                TextBlock.ForegroundProperty, "Bp.Muted"));

            body.Children.Add(Swatches(recent));
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(preview);
        row.Children.Add(hex);
        body.Children.Add(row);

        var opacity = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };

        opacity.Children.Add(Res(new TextBlock { Text = Loc.I.Pick("Opacidade", "Opacidad", "Opacity", "Neprozirnost"), FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center, Width = 90 }, TextBlock.ForegroundProperty, "Bp.Text"));

        opacity.Children.Add(alpha);
        opacity.Children.Add(alphaText);
        body.Children.Add(opacity);

        hex.TextChanged += (_, _) =>
        {
            if (updating)
            {
                return;
            }

            // Input is trimmed and a missing '#' is added, so "00ff00" becomes "#00ff00". Only the
            // 7- or 9-character forms are applied, so partial text such as "#00f" is ignored while
            // typing.
            var text = (hex.Text ?? "").Trim();

            if (!text.StartsWith('#'))
            {
                text = "#" + text;
            }

            if ((text.Length == 7 || text.Length == 9) && Color.TryParse(text, out var parsed))
            {
                Apply(parsed, fromHex: true);
            }
        };

        // Other slider properties also raise PropertyChanged, so only Value changes pass; the
        // value is rounded to a byte and the RGB is kept.
        alpha.PropertyChanged += (_, e) =>
        {
            if (updating || e.Property != RangeBase.ValueProperty)
            {
                return;
            }

            Apply(Color.FromArgb((byte)Math.Round(alpha.Value), current.R, current.G, current.B));
        };

        // Fills the preview, hex box, slider and percentage from the starting colour before the
        // window is shown.
        Apply(current);

        var w = Shell(title, body, out var buttons, 420);
        string? result = null;

        var ok = Btn("OK", true);
        var cancel = Btn(Loc.I["Cancel"], false);

        // The result is formatted by LadderStyle.Hex from the last applied colour, not from the
        // raw text in the hex box.
        ok.Click += (_, _) => { result = LadderStyle.Hex(current); w.Close(); };
        cancel.Click += (_, _) => w.Close();

        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        w.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                w.Close();
                e.Handled = true;
            }
        };

        await w.ShowDialog(owner);

        return result;
    }

    /// <summary>
    /// Formats with the invariant culture so the decimal separator is always '.', whatever the
    /// user's locale.
    /// </summary>
    internal static string Invariant(decimal v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
