using System.Diagnostics;
using CyraVan.App.Infrastructure;

namespace CyraVan.App.Provider.Mm;

// DelegatingHandler interno do HttpClient do portal: anota as chamadas de ping,
// aposta, cancelamento e saldo no registro de latência.
public sealed class RequestLogHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    // marca o ping do watchdog/probe: entra no registro como PING
    public static readonly HttpRequestOptionsKey<bool> Ping = new("bp.ping");

    static RequestKind? KindOf(HttpRequestMessage r)
    {
        // The Ping option is checked before the path, so a flagged request is always logged as
        // Ping.
        if (r.Options.TryGetValue(Ping, out var ping) && ping) return RequestKind.Ping;

        var path = r.RequestUri?.AbsolutePath ?? "";
        // Only POST and DELETE on the offers path are logged. Other methods return null.
        if (path.EndsWith("/api/offers", StringComparison.OrdinalIgnoreCase))
            return r.Method == HttpMethod.Post ? RequestKind.Order
                 : r.Method == HttpMethod.Delete ? RequestKind.Cancel
                 : null;
        // consultas do cliente (saldo)
        if (r.Method == HttpMethod.Get && path.Contains("/client/api/clients/", StringComparison.OrdinalIgnoreCase))
            return RequestKind.Balance;
        return null; // listas e eventos não entram no registro
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (KindOf(request) is not { } kind)
            return await base.SendAsync(request, ct).ConfigureAwait(false);

        // The entry is stamped when the request completes, and its duration runs until the
        // response arrives or the request fails.
        var sw = Stopwatch.StartNew();
        try
        {
            var response = await base.SendAsync(request, ct).ConfigureAwait(false);
            Latency.AddRequest(new RequestEntry(kind, DateTime.UtcNow, (int)response.StatusCode, null, sw.Elapsed.TotalMilliseconds));
            return response;
        }
        catch (Exception ex)
        {
            // Any cancellation, including a caller's own, is logged as "timeout". Everything else
            // is logged as "erro". The exception is rethrown so the caller still sees it.
            Latency.AddRequest(new RequestEntry(kind, DateTime.UtcNow, null,
                ex is TaskCanceledException or OperationCanceledException ? "timeout" : "erro", sw.Elapsed.TotalMilliseconds));
            throw;
        }
    }
}
