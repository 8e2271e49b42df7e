using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CyraVan.App.Infrastructure;

namespace CyraVan.App.Provider.Mm;

/// <summary>
/// Measures this network's round-trip to the Matchbook REST endpoint and
/// WebSocket endpoint on the one authenticated session the app already holds.
///
/// REST is timed against the exchange's account endpoint. The WebSocket
/// round-trip is timed from a ping frame we send ourselves to the server's
/// "hb" answer. Offer frames that arrive on the same socket are logged and
/// handed to the client.
/// </summary>
public sealed class MmLatencyProbe : IDisposable
{
    /// <summary>
    /// A ping goes out only this long after the previous answer arrived, so at most one ping is
    /// ever waiting for its "hb".
    /// </summary>
    private const int PingEveryMs = 5000;
    private const int AckTimeoutMs = 10000;

    private readonly MmClient _client;
    private readonly CancellationTokenSource _cts = new();
    private TaskCompletionSource? _ack;

    public MmLatencyProbe(MmClient client)
    {
        _client = client;
        Latency.RestEndpoint = client.ExchangeApiUrl + "/api/account/info";
        Latency.WsEndpoint = WsUri.ToString();
        // Both loops run in the background from construction until Dispose cancels _cts; nothing
        // awaits them.
        _ = RestLoopAsync(_cts.Token);
        _ = WsLoopAsync(_cts.Token);
    }

    private Uri WsUri => new(_client.ExchangeApiUrl.Replace(
        "https://", "wss://", StringComparison.OrdinalIgnoreCase) + "/api/ws/offers");

    private async Task RestLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var ms = await _client.PingRestAsync(ct).ConfigureAwait(false);
            // A null result from PingRestAsync is not recorded, so failed calls leave no sample.
            if (ms is double v) Latency.Rest.Add(v);
            try { await Task.Delay(PingEveryMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task WsLoopAsync(CancellationToken ct)
    {
        // The wait doubles with each drop in a row and is capped at 60 s: 2, 4, 8, 16, 32, 60, 60 s.
        var backoff = 2000;
        while (!ct.IsCancellationRequested)
        {
            var stop = await RunSocketAsync(ct).ConfigureAwait(false);
            // A drop after a connection that came up starts the waits again from 2 s.
            if (Latency.WsConnected) backoff = 2000;
            Latency.WsConnected = false;
            if (ct.IsCancellationRequested) return;
            Latency.WsState = Loc("caiu", "se cayó", "dropped", "prekinut") + ": " + stop;
            Log.Info("LATENCY", $"WS caiu ({stop}); nova tentativa em {backoff / 1000} s");
            try { await Task.Delay(backoff, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            backoff = Math.Min(backoff * 2, 60000);
        }
    }

    /// <summary>
    /// One connection: connect, then ping every PingEveryMs and time the
    /// server's answer. Returns the reason it ended so the loop can
    /// report and back off.
    /// </summary>
    private async Task<string> RunSocketAsync(CancellationToken appCt)
    {
        // Linked to appCt so the finally block can stop this connection's reader without
        // cancelling the app token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(appCt);
        var ct = cts.Token;
        using var ws = new ClientWebSocket();
        ws.Options.Cookies = _client.Cookies;
        ws.Options.SetRequestHeader("Origin", _client.ExchangeOrigin);
        ws.Options.SetRequestHeader("User-Agent", MmClient.Agent);

        Latency.WsState = Loc("a ligar", "conectando", "connecting", "povezivanje");
        try
        {
            // The connect deadline applies to the connect only, fresh for each attempt.
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // 15 s limit on the handshake alone; the ping loop below uses ct without it.
                connect.CancelAfter(15000);
                await ws.ConnectAsync(WsUri, connect.Token).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or InvalidOperationException)
        {
            // Shutdown is checked first because a cancelled appCt also surfaces as
            // OperationCanceledException.
            return appCt.IsCancellationRequested ? "fim"
                 : e is OperationCanceledException ? "timeout a ligar" : e.Message;
        }

        Latency.WsConnected = true;
        Latency.WsState = Loc("ligado", "conectado", "connected", "povezan");
        Log.Info("LATENCY", "WS ligado");

        // The socket is read on its own loop, so incoming frames keep being
        // drained while the ping loop waits for its answer.
        var reader = ReadAsync(ws, ct);
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                // Continuations run asynchronously, so TrySetResult in the reader never runs the
                // ping loop inline on the reader's thread.
                var ack = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The new source is published before the ping is sent, so the "hb" answer
                // completes this ping's source and not an older one.
                Volatile.Write(ref _ack, ack);
                var sw = System.Diagnostics.Stopwatch.StartNew();

                await ws.SendAsync(System.Text.Encoding.UTF8.GetBytes("h"),
                    WebSocketMessageType.Text, true, ct).ConfigureAwait(false);

                // Whichever comes first wins: the answer, the reader ending (socket closed or
                // failed), or the 10 s limit. A cancelled delay also wins, and is reported as
                // "fim".
                var first = await Task.WhenAny(ack.Task, reader,
                    Task.Delay(AckTimeoutMs, ct)).ConfigureAwait(false);
                if (first == reader) return await reader.ConfigureAwait(false);
                if (first != ack.Task)
                    return ct.IsCancellationRequested ? "fim" : "sem resposta ao ping";

                Latency.Ws.Add(sw.Elapsed.TotalMilliseconds);
                await Task.Delay(PingEveryMs, ct).ConfigureAwait(false);
            }
            return "fechado";
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or InvalidOperationException)
        {
            return appCt.IsCancellationRequested ? "fim" : e.Message;
        }
        finally
        {
            // Cancelling the linked source stops the reader; Abort then tears the socket down in
            // every exit path.
            cts.Cancel();
            try { ws.Abort(); } catch { /* socket already gone */ }
        }
    }

    private async Task<string> ReadAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16384];
        using var message = new System.IO.MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // One stream is reused across messages and cleared before each one.
                message.SetLength(0);
                var tooBig = false;
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) return "fechado pelo servidor (" + r.CloseStatus + ")";
                    // Past 8 MiB the remaining fragments are still received, so the next read
                    // starts on a message boundary, but they are not kept.
                    if (message.Length + r.Count > 8 * 1024 * 1024)
                        tooBig = true;                  // drain the rest, then throw it away
                    else
                        message.Write(buffer, 0, r.Count);
                }
                while (!r.EndOfMessage);

                if (tooBig)
                {
                    Log.Info("ORDER", "ws: mensagem grande demais, ignorada");
                    continue;
                }

                // GetBuffer avoids a copy; the stream's Length bounds the read because the buffer
                // can be larger.
                var text = System.Text.Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length).Trim();
                // TrySetResult makes a late or repeated "hb" a no-op; _ack is null before the
                // first ping.
                if (text == "hb")
                    Volatile.Read(ref _ack)?.TrySetResult();
                else if (text.StartsWith('{'))
                    Offers(text);
            }
            return "fim";
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or InvalidOperationException)
        {
            return ct.IsCancellationRequested ? "fim" : e.Message;
        }
    }

    /// <summary>
    /// Logs the offer statuses the server pushes and hands them to the
    /// client as pushed offers.
    /// </summary>
    private void Offers(string text)
    {
        try
        {
            var offers = MmJson.Items(JsonNode.Parse(text)?["offers"]).ToList();
            // A frame with no offers is neither logged nor raised.
            if (offers.Count == 0) return;
            foreach (var o in offers)
                Log.Info("ORDER", $"ws {MmJson.Str(o["id"])} {MmJson.Str(o["status"])} " +
                    $"mercado={MmJson.Str(o["marketId"])} casado={MmJson.Str(o["stakeMatched"])} " +
                    $"por casar={MmJson.Str(o["remaining"])}");
            _client.RaiseOffersPushed(offers.Select(MmJson.Offer).ToList());
        }
        catch (Exception e)
        {
            Log.Info("ORDER", $"ws: mensagem de ofertas ilegível ({e.GetType().Name}: {e.Message})");
        }
    }

    private static string Loc(string pt, string es, string en, string sr) => Text.Loc.I.Pick(pt, es, en, sr);

    public void Dispose()
    {
        // Only cancels; the loops stop at their next cancellation point and are not awaited.
        _cts.Cancel();
        Latency.WsConnected = false;
        Latency.WsState = "";
    }
}
