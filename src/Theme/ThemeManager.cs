using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using CyraVan.App.Infrastructure;

namespace CyraVan.App.Theme;

/// <summary>
/// Applies the light/dark theme by swapping the solid-color brushes in the
/// application resources. Views bind to DynamicResource keys, so the frames
/// repaint on their own without restyling anything.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Starts dark, so Get returns dark tokens until Apply has run once.
    /// </summary>
    public static bool IsDark { get; private set; } = true;

    // Surface key and its (dark, light) tokens.
    private static readonly Dictionary<string, (string Dark, string Light)> Palette = new()
    {
        ["Bp.Background"] = ("#0B0B0C", "#F6F6F7"),
        ["Bp.Surface"] = ("#141415", "#FFFFFF"),
        ["Bp.Surface2"] = ("#1B1B1D", "#F0F0F2"),
        ["Bp.SurfaceHover"] = ("#222225", "#E8E8EB"),
        ["Bp.Border"] = ("#262629", "#E2E2E5"),
        ["Bp.Text"] = ("#F2F2F3", "#141416"),
        ["Bp.Muted"] = ("#8C8C92", "#6A6A72"),
        ["Bp.Accent"] = ("#F2A048", "#D9822B"),
        ["Bp.AccentHover"] = ("#F7B566", "#B96C1F"),
        ["Bp.FieldBackground"] = ("#141415", "#FFFFFF"),
        ["Bp.FieldBorder"] = ("#2C2C30", "#D8D8DC"),
        ["Bp.FieldBorderHover"] = ("#3C3C41", "#B9B9BF"),
        ["Bp.Placeholder"] = ("#5F5F66", "#9C9CA4"),
        ["Bp.Primary"] = ("#F2A048", "#E8913A"),
        ["Bp.PrimaryHover"] = ("#F7B566", "#D9822B"),
        ["Bp.PrimaryText"] = ("#1A1207", "#1A1207"),
        ["Bp.BrandA"] = ("#FFFFFF", "#141416"),
        ["Bp.BrandB"] = ("#F2A048", "#D9822B"),
        ["Bp.LogoBackground"] = ("#141415", "#FFFFFF"),
        ["Bp.LogoBorder"] = ("#2C2C30", "#D8D8DC"),
        ["Bp.Error"] = ("#FF7A7A", "#D64545"),
        ["Bp.SegmentTrack"] = ("#141415", "#EDEDF0"),
        ["Bp.SegmentOn"] = ("#2C2C30", "#FFFFFF"),
        ["Bp.Ok"] = ("#3CC27A", "#1E9E5A"),
        ["Bp.Warn"] = ("#E0A030", "#C98A1A"),
        ["Bp.Live"] = ("#FF5A5A", "#D93A3A"),
        ["Bp.Star"] = ("#F2A048", "#E8913A"),
        ["Bp.Shadow"] = ("#70000000", "#30000000"),
        ["Bp.Panel"] = ("#101011", "#FBFBFC"),
        ["Bp.Guide"] = ("#26262A", "#DEDEE2"),
        ["Bp.Folder"] = ("#6E6E76", "#9A9AA2"),
        ["Bp.RowOpen"] = ("#17171A", "#F1F1F3"),
        // Borda/fundo translúcidos da faixa LIVE (AARRGGBB).
        ["Bp.LiveBackground"] = ("#2EFF5A5A", "#1FD93A3A"),
        ["Bp.LiveBorder"] = ("#55FF5A5A", "#55D93A3A"),
    };

    // Paleta da outra marca — a mesma estrutura de tokens, com a identidade
    // dela (azul-meia-noite + verde-limão). Aplicada por cima da paleta padrão.
    private static readonly Dictionary<string, (string Dark, string Light)> ObvidexPalette = new()
    {
        ["Bp.Background"] = ("#00053C", "#F3F5FB"),
        ["Bp.Surface"] = ("#060B49", "#FFFFFF"),
        ["Bp.Surface2"] = ("#0B1153", "#EDF0F8"),
        ["Bp.SurfaceHover"] = ("#121960", "#E3E7F3"),
        ["Bp.Border"] = ("#1A226B", "#D9DEEC"),
        ["Bp.Text"] = ("#F2F4FF", "#00053C"),
        ["Bp.Muted"] = ("#8D93C4", "#5A5F86"),
        ["Bp.Accent"] = ("#00FF78", "#00A651"),
        ["Bp.AccentHover"] = ("#5CFFA6", "#008A44"),
        ["Bp.FieldBackground"] = ("#030843", "#FFFFFF"),
        ["Bp.FieldBorder"] = ("#1E2670", "#CDD3E6"),
        ["Bp.FieldBorderHover"] = ("#2C3585", "#A9B1CF"),
        ["Bp.Placeholder"] = ("#5E649A", "#9A9FBD"),
        ["Bp.Primary"] = ("#00FF78", "#00E06A"),
        ["Bp.PrimaryHover"] = ("#5CFFA6", "#00C85F"),
        ["Bp.PrimaryText"] = ("#00053C", "#00053C"),
        ["Bp.BrandA"] = ("#FFFFFF", "#00053C"),
        ["Bp.BrandB"] = ("#00FF78", "#00C85F"),
        ["Bp.LogoBackground"] = ("#060B49", "#00053C"),
        ["Bp.LogoBorder"] = ("#1E2670", "#00053C"),
        ["Bp.SegmentTrack"] = ("#030843", "#E7EAF4"),
        ["Bp.SegmentOn"] = ("#1E2670", "#FFFFFF"),
        ["Bp.Ok"] = ("#00FF78", "#00A651"),
        ["Bp.Warn"] = ("#FFB547", "#C98A1A"),
        ["Bp.Star"] = ("#00FF78", "#00A651"),
        ["Bp.Shadow"] = ("#90000018", "#3000053C"),
        ["Bp.Panel"] = ("#020741", "#F8F9FD"),
        ["Bp.Guide"] = ("#1A226B", "#D9DEEC"),
        ["Bp.Folder"] = ("#6C72A8", "#8C92B4"),
        ["Bp.RowOpen"] = ("#0A1052", "#EEF1F9"),
    };

    /// <summary>
    /// Reads only the default palette, not the brand palette, accent or user overrides written by
    /// Apply. A key missing from Palette throws.
    /// </summary>
    public static Color Get(string key) => Color.Parse(IsDark ? Palette[key].Dark : Palette[key].Light);

    /// <summary>
    /// Built once when the type initialises. Apply never writes the "orange" entry because the
    /// palettes already carry it, so under the other brand it holds that brand's green.
    /// </summary>
    public static readonly (string Id, string Normal, string Hover, string OnPrimary)[] Accents =
    {
        Brand.IsObvidex ? ("orange", "#00FF78", "#5CFFA6", "#00053C") : ("orange", "#F2A048", "#F7B566", "#1A1207"),
        ("blue", "#4A9EFF", "#72B4FF", "#06121F"),
        ("green", "#3CC27A", "#5CD394", "#04140B"),
        ("violet", "#9B7BFF", "#B29BFF", "#0E0820"),
        ("red", "#FF6B6B", "#FF8C8C", "#1F0606"),
    };

    /// <summary>
    /// Each step overwrites the ones before it: base palette, brand palette, accent, user colours,
    /// accent-derived brushes. Reordering changes which value wins. This also rewrites s.ThemeType
    /// through NormalizeZones.
    /// </summary>
    public static void Apply(AppSettings s)
    {
        // Set before the null check so Get still follows the setting when no application exists.
        IsDark = s.DarkTheme;
        var app = Avalonia.Application.Current;
        if (app is null) return;
        app.RequestedThemeVariant = IsDark ? ThemeVariant.Dark : ThemeVariant.Light;

        void Set(string key) => app.Resources[key] = Brush(IsDark ? Palette[key].Dark : Palette[key].Light);

        // Every default key is written first, so keys absent from the brand palette (Error, Live,
        // LiveBackground, LiveBorder) keep the default tokens.
        foreach (var (key, _) in Palette) Set(key);

        // Paleta específica da marca por cima.
        if (Brand.IsObvidex)
            foreach (var (key, _) in ObvidexPalette)
                app.Resources[key] = Brush(IsDark ? ObvidexPalette[key].Dark : ObvidexPalette[key].Light);

        // Cor de destaque escolhida pelo usuário; o laranja já é o da paleta.
        foreach (var (id, normal, hover, onPrimary) in Accents)
        {
            // An unknown accent id matches nothing and leaves the palette colours in place.
            if (id != s.Accent || id == "orange") continue;
            foreach (var key in new[] { "Bp.Accent", "Bp.Primary", "Bp.Star" })
                app.Resources[key] = Brush(normal);
            foreach (var key in new[] { "Bp.AccentHover", "Bp.PrimaryHover" })
                app.Resources[key] = Brush(hover);
            // Text drawn on the primary fill changes with it so it stays readable on the new
            // colour.
            app.Resources["Bp.PrimaryText"] = Brush(onPrimary);
        }

        // Color customizations on top.
        foreach (var (key, value) in s.ThemeColors)
            if (Palette.ContainsKey(key) && Color.TryParse(value, out var c))
                app.Resources[key] = new SolidColorBrush(c);

        // Accent-derived values.
        if (app.Resources["Bp.Accent"] is ISolidColorBrush accentBrush)
        {
            // Read after the user overrides, so both borders follow a customised accent. Its own
            // alpha is dropped.
            var accent = accentBrush.Color;
            // Alpha 128 of 255 is about 50% opacity.
            app.Resources["Bp.FocusBorder"] = new SolidColorBrush(Color.FromArgb(128, accent.R, accent.G, accent.B));
            // Alpha 72 of 255 is about 28% opacity.
            app.Resources["Bp.AccentBorder"] = new SolidColorBrush(Color.FromArgb(72, accent.R, accent.G, accent.B));
        }

        // Stored as a double, not an int, and clamped to 10–18, the same range the tree zone uses.
        app.Resources["Bp.TreeFont"] = (double)Math.Clamp(s.TreeFontSize, 10, 18);
        app.Resources["Bp.ShowCounts"] = s.ShowCounts;
        app.Resources["Bp.ShowVolume"] = s.ShowVolume;
        // As guias da árvore: o pincel delas, ou nada quando estão desligadas.
        app.Resources["Bp.TreeGuides"] = s.ShowGuides ? app.Resources["Bp.Guide"] : null;
        // Dicas e suavização do texto vivem em cada janela (os filhos herdam-nas).
        _applied = s;
        foreach (var w in OpenWindows) WindowOptions(w);

        // Corner radius drives every container generically: buttons,
        // fields, menus, popups. One knob changes the visual language (0 = hard).
        var radius = Math.Clamp(s.CornerRadius, 0, 12);
        app.Resources["Bp.Radius"] = new CornerRadius(radius);
        // One pixel tighter, never negative: radius 6 gives 5, radius 0 stays 0.
        app.Resources["Bp.RadiusSmall"] = new CornerRadius(Math.Max(0, radius - 1));
        // These two are Fluent theme keys, so stock Fluent controls pick up the same radius.
        app.Resources["ControlCornerRadius"] = new CornerRadius(radius);
        app.Resources["OverlayCornerRadius"] = new CornerRadius(radius);

        // Interface font, general and numeric.
        ThemeManager.NormalizeZones(s.ThemeType, s);
        var ui = UiFonts.Get(s.UiFontFamily);
        // A null or empty numeric family falls back to the general interface font.
        var numeric = s.UiNumericFamily is { Length: > 0 } n ? UiFonts.Get(n) : ui;
        app.Resources["Bp.Font"] = ui;
        app.Resources["Bp.NumericFont"] = numeric;
        app.Resources["Bp.FontWeight"] = UiFonts.Weight(400, s.UiFontWeight);

        // Tipografia por ZONA: Fonte + Peso autoral (delta do peso global) +
        // Tamanho autoral (%). Enquanto a zona está intacta vale o default dela.
        foreach (var (id, baseSize, baseWeight, mono) in ZoneDefaults(s))
        {
            // A zone with no entry gives z = null, so font, weight delta and size all fall back to
            // the defaults.
            s.ThemeType.TryGetValue(id, out var z);
            app.Resources["Bp.Z." + id + ".Font"] = z?.Family is { Length: > 0 } zf ? UiFonts.Get(zf) : (mono ? numeric : ui);
            // The zone weight is a delta added to the global steps. Chips (600) with global 0 and
            // zone +1 gives Weight(600, 1), which is Bold.
            app.Resources["Bp.Z." + id + ".Weight"] = UiFonts.Weight(baseWeight, s.UiFontWeight + (z?.Weight ?? 0));
            // Size is a percentage of the base: header 12 at 90 gives 10.8.
            app.Resources["Bp.Z." + id + ".Size"] = Math.Round(baseSize * (z?.Size ?? 100) / 100.0, 1);
        }
    }

    private static AppSettings? _applied;
    private static readonly HashSet<Window> OpenWindows = new();

    // Também as janelas que abrem depois: cada uma recebe as opções ao abrir.
    static ThemeManager()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => { OpenWindows.Add(w); WindowOptions(w); });
        Window.WindowClosedEvent.AddClassHandler<Window>((w, _) => OpenWindows.Remove(w));
    }

    /// <summary>ShowTooltips desliga as dicas da janela inteira; TextRendering e TextHinting são o
    /// modo do texto dela.</summary>
    private static void WindowOptions(Window w)
    {
        if (_applied is not { } s) return;
        ToolTip.SetServiceEnabled(w, s.ShowTooltips);
        TextOptions.SetTextRenderingMode(w, s.TextRendering switch
        {
            "subpixel" => TextRenderingMode.SubpixelAntialias,
            "alias" => TextRenderingMode.Alias,
            _ => TextRenderingMode.Antialias,
        });
        TextOptions.SetTextHintingMode(w, s.TextHinting switch
        {
            "light" => TextHintingMode.Light,
            "strong" => TextHintingMode.Strong,
            _ => TextHintingMode.None,
        });
    }

    /// <summary>Zona → (tamanho base, peso base, usa numérica). Os defaults são
    /// o design atual do chrome: entrou a sessão, a zona fica idêntica ao que era.
    /// O peso BASE é o weight de cada texto (login Light, cabeçalho Regular,
    /// chips/abas Medium, página Bold), não o Peso geral da aba Fonte.</summary>
    public static IEnumerable<(string Id, double Size, int BaseWeight, bool Mono)> ZoneDefaults(AppSettings s) =>
    [
        ("login", 14, 400, false),
        ("header", 12, 400, false),
        ("chips", 12, 600, false),
        ("tabs", 13, 600, false),
        ("tree", Math.Clamp(s.TreeFontSize, 10, 18), 400, false),
        ("cards", 13, 600, false),
        ("settings", 14, 400, false),
    ];

    /// <summary>Migra zonas antigas: delta absurdo de peso (valor absoluto ≥100,
    /// era o peso absoluto) vira steps; tamanho em px (≤40) vira %. Zona que
    /// volta ao default some do JSON (nem polui nem "fica marcada").</summary>
    public static void NormalizeZones(Dictionary<string, TypeZoneSetting> zones, AppSettings s)
    {
        // Only known zone ids are visited; any other key in zones is left as it is.
        foreach (var (id, baseSize, baseWeight, _) in ZoneDefaults(s))
        {
            if (!zones.TryGetValue(id, out var z)) continue;
            // A stored 700 on chips (base 600) becomes LevelOf(700) − LevelOf(600) = 3 − 1 = 2
            // steps.
            if (z.Weight is { } w && Math.Abs(w) >= 100)
                z.Weight = Math.Clamp(UiFonts.LevelOf(w) - UiFonts.LevelOf(baseWeight), -3, 3);
            // Snapped to 5% steps within 60–160: 14 px on tabs (13) gives 14/13·20 ≈ 21.5, rounded
            // to 22, times 5 is 110.
            if (z.Size is { } sz && sz <= 40)
                z.Size = Math.Clamp(Math.Round(sz / baseSize * 20) * 5, 60, 160);
            // Neutral values collapse to null before the IsDefault check.
            if (z.Weight == 0) z.Weight = null;
            if (z.Size == 100) z.Size = null;
            if (string.IsNullOrEmpty(z.Family)) z.Family = null;
            // Safe to remove here because the loop walks ZoneDefaults, not zones.
            if (z.IsDefault) zones.Remove(id);
        }
    }

    /// <summary>
    /// Color.Parse throws on bad text, so this only receives built-in literals; user colours go
    /// through TryParse.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new(Color.Parse(hex));
}
