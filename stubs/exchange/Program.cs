// Stand-in for the exchange (see README.md): the site, the API and its WebSocket, the address trace and the ECB rates, on 127.0.0.1:443.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

const string Site = Accounts.SiteHost, Api = "exchange-api.exchange.example";

// The data files sit beside Exchange.csproj; the build output is three levels below it.
var dir = Environment.GetEnvironmentVariable("EXCHANGE_DIR") ?? FindDir(AppContext.BaseDirectory) ?? Directory.GetCurrentDirectory();
var accounts = new Accounts(dir);

if (args is ["totp", var who])
{
    var user = accounts.Find(who);
    if (user is not { Confirm: "totp" }) { Console.Error.WriteLine($"no TOTP account '{who}'"); return 1; }
    Console.WriteLine(Accounts.Totp(user.Secret, Accounts.Step(DateTime.UtcNow)));
    Console.Error.WriteLine($"valid for {30 - DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 30} s");
    return 0;
}

if (args is ["accounts"])
{
    foreach (var u in accounts.Users)
        Console.WriteLine($"  {u.Login,-6} password {u.Password,-9} {u.Currency}  {u.Confirm switch { "email" => "new device: code in stubs/exchange/mail.log", "totp" => "authenticator: dotnet run --project stubs/exchange -- totp " + u.Login, _ => "password only" }}");
    return 0;
}

var venue = new Venue(Path.Combine(dir, "events.json"), accounts);
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = dir });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var port = int.TryParse(Environment.GetEnvironmentVariable("EXCHANGE_PORT"), out var p) ? p : 443;
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "certs/server.crt"), Path.Combine(dir, "certs/server.key"));
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
var app = builder.Build();
app.UseWebSockets();
app.Use(async (c, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {c.Request.Method} {c.Request.Host}{c.Request.Path}{c.Request.QueryString} -> {c.Response.StatusCode}");
});

IResult Json(JsonNode node, int status = 200) => Results.Content(node.ToJsonString(), "application/json", Encoding.UTF8, status);
IResult Unauthorized() => Results.Json(new { message = "Not logged in." }, statusCode: 401);
async Task<JsonObject?> Body(HttpContext c)
{
    try { return await JsonNode.ParseAsync(c.Request.Body) as JsonObject; } catch (Exception) { return null; }
}
string? Q(HttpContext c, params string[] names) => names.Select(n => c.Request.Query[n].FirstOrDefault()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
int QInt(HttpContext c, int fallback, params string[] names) => int.TryParse(Q(c, names), out var v) ? v : fallback;
HashSet<long>? QIds(HttpContext c, params string[] names) =>
    Q(c, names) is { } s ? [.. s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => long.TryParse(x, out var n) ? n : -1)] : null;

// ───────────── site: exchange.example

app.MapPost("/client/api/auth/login", async (HttpContext c) =>
    await Body(c) is { } body ? accounts.Login(c, body) : Results.Json(new { message = "Invalid request." }, statusCode: 400)).RequireHost(Site);
app.MapPost("/client/api/auth/logout", (HttpContext c) => accounts.Logout(c)).RequireHost(Site);
app.MapGet("/client/api/clients/balance", (HttpContext c) =>
    accounts.Session(c) is { } u ? Results.Json(new { balance = venue.Funds(u).Balance, currency = u.Currency }) : Unauthorized()).RequireHost(Site);
app.MapGet("/client/api/clients/{id:long}", (HttpContext c, long id) =>
{
    if (accounts.Session(c) is not { } u) return Unauthorized();
    if (u.Id != id) return Results.Json(new { message = "Forbidden." }, statusCode: 403);
    var (balance, exposure, free) = venue.Funds(u);
    return Results.Json(new { id = u.Id, login = u.Login, currency = u.Currency, balance, exposure, freeFunds = free });
}).RequireHost(Site);
app.MapGet("/client/api/jumper/feedSports/inplay-info", () => Json(venue.InPlayFeed(DateTime.UtcNow))).RequireHost(Site);
app.MapGet("/{page?}", (string? page) => page is null or "exchange"
    ? Results.Content("<!doctype html><title>Exchange (stand-in)</title><h1>Exchange stand-in</h1>" +
        "<p>Forgotten password? The demo accounts are listed in stubs/exchange/README.md.</p>", "text/html")
    : Results.NotFound()).RequireHost(Site);

// ───────────── API: exchange-api.exchange.example (session cookie required)

app.MapGet("/api/account/info", (HttpContext c) =>
{
    if (accounts.Session(c) is not { } u) return Unauthorized();
    var (balance, exposure, free) = venue.Funds(u);
    return Results.Json(new { id = u.Id, login = u.Login, firstName = u.FirstName, lastName = u.LastName, currency = u.Currency,
        balance, exposure, freeFunds = free, oddsType = "DECIMAL", exchangeType = "back-lay" });
}).RequireHost(Api);

app.MapGet("/api/events", (HttpContext c) =>
{
    if (accounts.Session(c) is null) return Unauthorized();
    int offset = Math.Max(0, QInt(c, 0, "offset")), perPage = Math.Clamp(QInt(c, 20, "per-page", "perPage"), 1, 500);
    var ids = QIds(c, "ids");
    bool prices = Q(c, "include-prices") == "true";
    var now = DateTime.UtcNow;
    lock (Venue.Sync)
    {
        var all = venue.Events.Where(e => ids != null ? ids.Contains(e.Id) : !e.Closed && now < e.End).ToList();
        var page = all.Skip(offset).Take(perPage)
            .Select(e => (JsonNode)venue.EventJson(e, now, false, null, prices, prices, 3));
        return Json(new JsonObject { ["total"] = all.Count, ["offset"] = offset, ["perPage"] = perPage, ["events"] = new JsonArray([.. page]) });
    }
}).RequireHost(Api);

app.MapGet("/api/events/{id:long}", (HttpContext c, long id) =>
{
    if (accounts.Session(c) is null) return Unauthorized();
    lock (Venue.Sync)
    {
        if (venue.Events.FirstOrDefault(e => e.Id == id) is not { } ev) return Results.Json(new { message = "Event not found." }, statusCode: 404);
        bool prices = Q(c, "include-prices") != "false";
        return Json(venue.EventJson(ev, DateTime.UtcNow, true, QIds(c, "marketIds"), true, prices, QInt(c, 3, "priceDepth")));
    }
}).RequireHost(Api);

IResult OffersJson(IEnumerable<Offer> offers, int status = 200, JsonObject? extra = null)
{
    lock (Venue.Sync)
    {
        var j = extra ?? new JsonObject();
        j["offers"] = new JsonArray([.. offers.Select(o => (JsonNode)venue.OfferJson(o))]);
        return Json(j, status);
    }
}

app.MapGet("/api/offers", (HttpContext c) =>
{
    if (accounts.Session(c) is not { } u) return Unauthorized();
    int offset = Math.Max(0, QInt(c, 0, "offset")), perPage = Math.Clamp(QInt(c, 20, "perPage"), 1, 500);
    List<Offer> mine;
    lock (Venue.Sync) mine = venue.Offers.Where(o => o.UserId == u.Id && !o.Settled).OrderByDescending(o => o.Id).ToList();
    return OffersJson(mine.Skip(offset).Take(perPage), extra: new JsonObject { ["total"] = mine.Count, ["offset"] = offset, ["perPage"] = perPage });
}).RequireHost(Api);

app.MapPost("/api/offers", async (HttpContext c) =>
{
    if (accounts.Session(c) is not { } u) return Unauthorized();
    if (await Body(c) is not { } body || body["offers"] is not JsonArray requests || requests.Count == 0)
        return Results.Json(new { message = "The request must carry offers." }, statusCode: 400);
    var (result, anyOk) = venue.Place(u, requests);
    return OffersJson(result, anyOk ? 200 : 400);
}).RequireHost(Api);

app.MapDelete("/api/offers", (HttpContext c) =>
{
    if (accounts.Session(c) is not { } u) return Unauthorized();
    var ids = QIds(c, "offerIds");
    return OffersJson(venue.Cancel(u, o => ids == null || ids.Contains(o.Id)));
}).RequireHost(Api);

// WebSocket: "h" answers "hb"; each change of one of the user's offers is pushed as {"offers":[...]}.
var sockets = new ConcurrentDictionary<Channel<string>, long>();
venue.Push = (user, text) => { foreach (var (ch, uid) in sockets) if (uid == user) ch.Writer.TryWrite(text); };
app.Map("/api/ws/offers", async (HttpContext c) =>
{
    if (accounts.Session(c) is not { } u) { c.Response.StatusCode = 401; return; }
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    var ch = Channel.CreateUnbounded<string>();
    sockets[ch] = u.Id;
    var writer = Task.Run(async () =>
    {
        await foreach (var text in ch.Reader.ReadAllAsync())
            await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    });
    var buffer = new byte[8192];
    var message = new StringBuilder();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buffer, c.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) break;
            message.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
            if (!r.EndOfMessage) continue;
            if (message.ToString().Trim() == "h") ch.Writer.TryWrite("hb");
            message.Clear();
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    finally
    {
        sockets.TryRemove(ch, out _);
        ch.Writer.TryComplete();
        try { await writer; } catch (Exception) { }
        if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch (Exception) { }
    }
}).RequireHost(Api);

// ───────────── other hosts: the address trace and the ECB reference rates

app.MapGet("/cdn-cgi/trace", (HttpContext c) =>
{
    var ip = c.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "127.0.0.1";
    var lang = c.Request.Headers.AcceptLanguage.ToString();
    // The region comes from the Accept-Language header: "en-GB" gives GB, and anything shorter
    // gives PT. Cloudflare's real trace takes loc from where the client address is located, not
    // from request headers.
    var loc = lang.Length >= 5 && lang[2] == '-' ? lang.Substring(3, 2).ToUpperInvariant() : "PT";
    var tls = c.Features.Get<Microsoft.AspNetCore.Connections.Features.ITlsHandshakeFeature>()?.Protocol.ToString().Replace("Tls", "TLSv").Replace("TLSv13", "TLSv1.3").Replace("TLSv12", "TLSv1.2");
    // colo, kex and the other literal fields are fixed in this stub, whereas Cloudflare reports
    // the data centre and connection details that actually served the request.
    var lines = new[]
    {
        $"fl=29f{ip.GetHashCode() & 0xfff:x3}", $"h={c.Request.Host.Host}", $"ip={ip}",
        $"ts={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0:0.000}", "visit_scheme=https", $"uag={c.Request.Headers.UserAgent}",
        "colo=LIS", "sliver=none", $"http={c.Request.Protocol.ToLowerInvariant()}", $"loc={loc}", $"tls={tls ?? "TLSv1.3"}",
        "sni=plaintext", "warp=off", "gateway=off", "rbi=off", "kex=X25519",
    };
    return Results.Text(string.Join('\n', lines) + "\n", "text/plain");
}).RequireHost("cloudflare.com");

// Each request gets today's UTC date in place of {{DATE}}, and lines starting a comment are
// dropped. The ECB's own file carries the date of its last publication, which does not move on
// weekends or holidays.
app.MapGet("/stats/eurofxref/eurofxref-daily.xml", () =>
    Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + string.Join('\n', File.ReadAllLines(Path.Combine(dir, "ecb-rates.xml"))
        .Where(l => !l.StartsWith("<!--"))).Replace("{{DATE}}", DateTime.UtcNow.ToString("yyyy-MM-dd")) + "\n", "text/xml"))
    .RequireHost("www.ecb.europa.eu");

var stop = app.Lifetime.ApplicationStopping;
venue.Run(stop);
var pidFile = Path.Combine(dir, "exchange.pid");
app.Lifetime.ApplicationStarted.Register(() => File.WriteAllText(pidFile, Environment.ProcessId + "\n"));
app.Lifetime.ApplicationStopped.Register(() => File.Delete(pidFile));
Console.WriteLine($"exchange stand-in listening on 127.0.0.1:{port}, data in {dir}");
await app.RunAsync();
return 0;

static string? FindDir(string start)
{
    for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
        if (File.Exists(Path.Combine(d.FullName, "Exchange.csproj"))) return d.FullName;
    return null;
}
