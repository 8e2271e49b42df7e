using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using CyraVan.App.Text;

namespace CyraVan.App.Infrastructure;

/// <summary>Moeda de exibição: a da conta, ou outra convertida pelas taxas de referência do euro
/// (guardadas nas opções para funcionar offline, em unidades por 1 da moeda da conta).</summary>
public static class Currency
{
    const string RatesUrl = "https://www.ecb.europa.eu/stats/eurofxref/eurofxref-daily.xml";

    /// <summary>A moeda da conta com sessão aberta (nula em demo).</summary>
    public static string? AccountCurrency { get; set; }

    public static IEnumerable<string> Choices => new[] { "account", "EUR", "GBP", "USD", "BRL", "CHF" };

    public static string NameOf(string code) => code switch
    {
        "account" => Loc.I.Pick("Da conta", "De la cuenta", "Account's", "Valuta naloga"),
        "EUR" => "EUR €", "GBP" => "GBP £", "USD" => "USD $", "BRL" => "BRL R$",
        _ => code,
    };

    /// <summary>Quanto vale 1 da moeda da conta na moeda escolhida; nulo sem conversão ou sem taxa.</summary>
    public static decimal? Rate(AppSettings s)
    {
        if (s.Currency == "account" || AccountCurrency is null || s.Currency == AccountCurrency) return null;
        // As taxas só valem se foram tiradas com esta moeda de conta como base.
        if (!s.FxRates.TryGetValue(AccountCurrency, out var self) || self != 1m) return null;
        return s.FxRates.TryGetValue(s.Currency, out var r) ? r : null;
    }

    public static string? RateLine(AppSettings s) => Rate(s) is { } r
        ? $"1 {AccountCurrency} = {r.ToString("0.####", CultureInfo.InvariantCulture)} {s.Currency} · {s.FxDate}"
        : null;

    /// <summary>Busca as taxas do dia quando faltam; true quando chegou uma taxa nova (repintar).</summary>
    public static async Task<bool> RefreshAsync(AppSettings s)
    {
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (s.Currency == "account" || AccountCurrency is null || s.Currency == AccountCurrency) return false;
        if (s.FxCheckedOn == today && Rate(s) is not null) return false;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var xml = XDocument.Parse(await http.GetStringAsync(RatesUrl));
            var cubes = xml.Descendants().Where(e => e.Name.LocalName == "Cube").ToList();
            var perEuro = cubes.Where(e => e.Attribute("currency") != null).ToDictionary(
                e => (string)e.Attribute("currency")!, e => decimal.Parse((string)e.Attribute("rate")!, CultureInfo.InvariantCulture));
            perEuro["EUR"] = 1m;
            if (!perEuro.TryGetValue(AccountCurrency, out var baseRate) || baseRate <= 0) return false;
            s.FxRates = perEuro.ToDictionary(p => p.Key, p => Math.Round(p.Value / baseRate, 6));
            s.FxDate = cubes.Select(e => (string?)e.Attribute("time")).FirstOrDefault(t => t != null);
            s.FxCheckedOn = today;
            s.Save();
            Log.Info("FX", $"taxas de {s.FxDate}: 1 {AccountCurrency} = {Rate(s)} {s.Currency}");
            return Rate(s) is not null;
        }
        catch (Exception ex)
        {
            Log.Info("FX", $"taxas indisponíveis ({ex.GetType().Name})");
            return false;
        }
    }
}
