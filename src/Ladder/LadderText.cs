using System.Globalization;
using Avalonia.Media;
using CyraVan.App.Infrastructure;
using CyraVan.App.Text;

namespace CyraVan.App.Ladder;

/// <summary>
/// Formatting and colour for the ladder grid. Culture rule: pt-PT for Portuguese
/// and Spanish, invariant otherwise.
/// </summary>
public static class LadderText
{
    public static CultureInfo MoneyCulture =>
        Loc.I.Language is "pt" or "es" ? CultureInfo.GetCultureInfo("pt-PT") : CultureInfo.InvariantCulture;

    /// <summary>Value in the active currency.</summary>
    private static decimal Shown(decimal v, AppSettings? s) => s != null && Currency.Rate(s) is { } rate ? v * rate : v;

    /// <summary>Two decimals, never abbreviated. Zero never shows a sign.</summary>
    public static string Cents(decimal v, AppSettings? s)
    {
        var n = System.Math.Round(Shown(v, s), 2, System.MidpointRounding.AwayFromZero);
        // Rounding a small negative such as -0.004 gives zero; printing 0m instead keeps the minus
        // sign off.
        return (n == 0 ? 0m : n).ToString("0.00", MoneyCulture);
    }

    /// <summary>Tone by sign: gain, loss, nil.</summary>
    public static Color Shade(decimal v, AppSettings? s, Color win, Color lose, Color zero)
    {
        // This uses the same rounding as Cents, so a value shown as 0.00 always gets the zero
        // tone.
        var n = System.Math.Round(Shown(v, s), 2, System.MidpointRounding.AwayFromZero);
        return n > 0 ? win : n < 0 ? lose : zero;
    }

    /// <summary>P/L in the active currency, abbreviated: 1.2M / 989K / 516 / 10 / 9.99.</summary>
    public static string Money(decimal v, bool round, AppSettings? s)
    {
        v = Shown(v, s);
        string F(decimal x, string f) => x.ToString(f, MoneyCulture);
        var a = System.Math.Abs(v);
        // The minus is prefixed by hand and only the magnitude is formatted, giving for example
        // -1.2M.
        var sign = v < 0 ? "-" : "";
        if (a >= 1_000_000m) return sign + F(a / 1_000_000m, round ? "0" : "0.#") + "M";
        if (a >= 1_000m) return sign + F(a / 1_000m, round ? "0" : "0.#") + "K";
        // Below 10, two decimals are kept unless round is set: 9.99 stays 9.99, while 10.4 becomes
        // 10.
        return round || a >= 10m ? sign + F(a, "0") : sign + F(a, "0.00");
    }

    /// <summary>Value in the active currency, up to two decimals, abbreviated to K or M.</summary>
    public static string Slim(decimal v, AppSettings? s)
    {
        string F(decimal x) => x.ToString("0.##", MoneyCulture);
        v = Shown(v, s);
        var a = System.Math.Abs(v);
        if (a >= 1_000_000m) return F(v / 1_000_000m) + "M";
        if (a >= 1_000m) return F(v / 1_000m) + "K";
        return F(v);
    }

    /// <summary>Symbol of the active currency, or its code followed by a space.</summary>
    public static string Symbol(AppSettings? s)
    {
        var c = s == null || s.Currency == "account" ? Currency.AccountCurrency : s.Currency;
        // A code with no symbol here shows as the code and a space, for example "CHF 12"; an empty
        // code shows nothing.
        return c switch { "EUR" => "€", "USD" => "$", "GBP" => "£", "BRL" => "R$", "" or null => "", _ => c + " " };
    }

    /// <summary>Traded volume is whole units in the active currency.</summary>
    public static string Traded(decimal v, AppSettings? s)
        => Symbol(s) + (Shown(v, s)).ToString("#,0", MoneyCulture);

    public static string Compact(decimal v, AppSettings? s) => Money(v, true, s);

    /// <summary>
    /// Odds, unitless: two decimals below 4, one below 20, one below 100 unless
    /// whole, whole otherwise.
    /// </summary>
    public static string Odds(decimal odds)
    {
        string F(string f) => odds.ToString(f, CultureInfo.InvariantCulture);
        if (odds < 4m) return F("0.00");
        if (odds < 20m) return F("0.0");
        // Ladder ticks from 20 to 100 are whole, so only an off-ladder value such as 22.5 keeps a
        // decimal.
        if (odds < 100m && odds != System.Math.Round(odds)) return F("0.0");
        return F("0");
    }

    public static double Luma(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;

    /// <summary>
    /// The result is always opaque because input alpha is dropped. t = 0 gives a and t = 1 gives b.
    /// </summary>
    public static Color Blend(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    public static string ColumnLabel(LadderColumn c) => c switch
    {
        LadderColumn.PL => "PL",
        LadderColumn.MyBacks => "MyB",
        LadderColumn.MyLays => "MyL",
        LadderColumn.Back => "Back",
        LadderColumn.Lay => "Lay",
        LadderColumn.Odds => "Odd",
        LadderColumn.Volume => "Vol",
        _ => "Chart",
    };
}
