using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace CyraVan.App.Theme;

/// <summary>
/// Fontes da interface. O arquivo de configuração guarda o NOME da fonte, e a
/// justificativa é simples: cada sistema operacional tem o seu catálogo, e
/// congelar o conjunto da máquina de quem escreveu o código num arquivo para
/// outra máquina copiar seria morder o próprio rabo quando o sistema mudar.
///
/// Todo o texto da interface passa por aqui. As fontes do sistema onde o app
/// roda seguem valendo; as fontes embutidas entram por cima, e funcionam igual
/// nos três sistemas.
/// </summary>
public static class UiFonts
{
    public static readonly Uri CollectionUri = new("fonts:Velvavo");

    /// <summary>
    /// Faces are loaded from Assets/Fonts inside this assembly; Get addresses them as
    /// CollectionUri#Name.
    /// </summary>
    public static readonly EmbeddedFontCollection Collection = new(CollectionUri,
        new Uri($"avares://{typeof(UiFonts).Assembly.GetName().Name}/Assets/Fonts"));

    private static List<string>? _bundled;

    // Famílias embutidas. As faces com nome de PESO ("Bold", "Medium"...)
    // não são escolha: saem da lista.
    public static IReadOnlyList<string> Bundled
    {
        get
        {
            // Cached after the first read, including an empty list when enumeration failed.
            if (_bundled is not null) return _bundled;
            // Case-insensitive, so names differing only in case collapse into one, and the list
            // comes out sorted.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var f in Collection)
                    if (!IsWeightFace(f.Name)) names.Add(f.Name);
            }
            catch (Exception ex) { Infrastructure.Log.Info("FONT", "coleção embutida: " + ex.GetType().Name + ": " + ex.Message); }
            _bundled = names.ToList();
            Infrastructure.Log.Info("FONT", $"{_bundled.Count} famílias embutidas: {string.Join(", ", _bundled)}");
            return _bundled;
        }
    }

    /// <summary>
    /// The suffix must follow a space, so a family named just "Bold" stays; "Segoe UI Semibold" is
    /// dropped.
    /// </summary>
    private static bool IsWeightFace(string name) =>
        WeightSuffixes.Any(s => name.EndsWith(" " + s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only these system names are ever offered, and only when installed.
    /// </summary>
    private static readonly string[] Candidates =
    {
        "Bahnschrift", "Segoe UI", "Segoe UI Variable Text", "Calibri", "Arial", "Tahoma",
        "Verdana", "Trebuchet MS", "Candara", "Corbel", "Gadugi", "Leelawadee UI",
        "Nirmala UI", "Consolas", "Cascadia Code", "Cascadia Mono",
        "SF Pro Text", "SF Pro Display", "SF Mono", "Helvetica Neue",
        "Avenir Next", "Menlo",
    };

    // Estas faces são separadas (uma fonte por peso), mas sem os nomes de peso
    // no rótulo o usuário acha que estão repetidas.
    private static readonly string[] WeightSuffixes =
    {
        "Thin", "ExtraLight", "Extra Light", "Light", "SemiLight", "Medium",
        "SemiBold", "Semi Bold", "ExtraBold", "Extra Bold", "Black", "Bold", "Regular",
    };

    private static HashSet<string>? _system;

    private static HashSet<string> System
    {
        get
        {
            if (_system is not null) return _system;
            // If the OS catalogue can't be read, the set stays empty: no system font is offered
            // and Get falls back to Inter.
            try { _system = FontManager.Current.SystemFonts
                    .Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase); }
            catch { _system = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
            return _system;
        }
    }

    private static IReadOnlyList<string>? _families;

    // Enumerar o catálogo do SO é caro: a lista é montada uma vez só.
    public static IReadOnlyList<string> Families => _families ??=
        new[] { "Inter" }.Concat(Candidates.Where(System.Contains)).Concat(Bundled)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public static bool IsBundled(string name) => Bundled.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Resolve um nome em FontFamily. Tudo que for embutido vai pela coleção;
    /// o resto é o sistema. Essa separação é o que faz o app ler a fonte igual em Windows,
    /// Mac e Linux: a interface NÃO depende do catálogo da máquina.</summary>
    public static FontFamily Get(string? name)
    {
        // Blank or "Inter" resolves to the Inter face shipped by Avalonia.Fonts.Inter.
        if (string.IsNullOrWhiteSpace(name) || name.Equals("Inter", StringComparison.OrdinalIgnoreCase))
            return new FontFamily("avares://Avalonia.Fonts.Inter/Assets#Inter");

        // A bundled family wins over a system font with the same name.
        if (IsBundled(name))
            return new FontFamily($"{CollectionUri}#{name}");

        // Fora da escolha (não instalada aqui) cai no Inter em silêncio.
        return System.Contains(name)
            ? new FontFamily(name)
            : new FontFamily("avares://Avalonia.Fonts.Inter/Assets#Inter");
    }

    // --- Peso da FONTE (escala discreta) ----------------------------------
    // Steps de -3 a +3 em torno do peso base do contexto; o resultado é um
    // peso CSS de ExtraLight (200) a ExtraBold (800).
    public static FontWeight Weight(int baseWeight, int steps)
    {
        // Integer division truncates toward zero: 600 gives 2, so +1 step; 500 gives 1, so 0; 350
        // gives 0.
        int ui = ((baseWeight - 400) / 100) switch { <= -2 => -2, -1 => -1, 0 or 1 => 0, 2 => 1, _ => 2 };
        // Steps past the ends saturate: Weight(600, 3) is still ExtraBold.
        int applied = Math.Clamp(steps + ui, -3, 3);

        return applied switch
        {
            -3 => FontWeight.ExtraLight,
            -2 => FontWeight.Light,
            -1 => FontWeight.SemiLight,
            0 => FontWeight.Normal,
            1 => FontWeight.SemiBold,
            2 => FontWeight.Bold,
            _ => FontWeight.ExtraBold,
        };
    }

    /// <summary>
    /// Turns an absolute weight into a step level for migration: 500 is 0, 600 is 1, 700 is 3.
    /// </summary>
    public static int LevelOf(int weight) => weight switch
    {
        <= 250 => -3,
        <= 320 => -2,
        < 400 => -1,
        < 600 => 0,
        < 700 => 1,
        < 800 => 2,
        _ => 3,
    };

    public static string WeightText(int steps)
    {
        // Negative values use the U+2212 minus sign, so −2 rather than -2.
        return steps == 0 ? "0" : (steps > 0 ? "+" + steps : "−" + (-steps));
    }
}
