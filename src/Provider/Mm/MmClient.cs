/*
 * Wraps one exchange account's web session: two HttpClients share a single cookie-holding handler,
 * one for the public site and one for the exchange API, so login cookies from the site are sent on
 * exchange calls too. Sign-in must run first, because it fills the cookie jar and the user id that
 * the balance and funds paths use. After that, the GET helpers parse JSON bodies and the offer
 * methods place, list and cancel bets. Placement sends one POST per offer in the background and
 * hands each result back through a completion source, in the order the offers were given.
 */
using CyraVan.App.Infrastructure;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyraVan.App.Provider.Mm;

/// <summary>
/// Cliente do MatchBook: sessão por cookies (site e exchange) e API REST do exchange em
/// <c>https://exchange-api.{domain}</c>.
/// </summary>
public sealed class MmClient
{
    /// <summary>
    /// Site and exchange clients share one handler and therefore one cookie container, so neither
    /// keeps its own session.
    /// </summary>
    private readonly HttpClient _site;
    private readonly HttpClient _exchange;
    /// <summary>
    /// Written into the BIAB_LANGUAGE cookie for both hosts at each sign-in.
    /// </summary>
    private readonly string _locale;

    /// <summary>
    /// Holds 0 until a successful sign-in reads the account id. It names the device-token cookie
    /// and the per-user balance path.
    /// </summary>
    private long _userId;

    // Toda requisição leva o agente e o `Origin` da página. O agente identifica o software.
    private const string UserAgent = "BOT/SOFTWARE;CYRAVAN;MATCHBOOK";
    /// <summary>
    /// Internal alias of the agent string for code outside this class that needs the same value.
    /// </summary>
    internal const string Agent = UserAgent;

    public string Domain { get; }
    public string SiteUrl { get; }
    public string ExchangeOrigin { get; }
    public string ExchangeApiUrl { get; }

    /// <summary>Tokens de dispositivo (<c>DEVICE_TOKEN_&lt;userId&gt;</c>) — guardados, entram como
    /// cookies no próximo login e o Exchange passa a pular a conferência por email.</summary>
    public Dictionary<string, string> DeviceTokens { get; }

    /// <summary>
    /// Shares the live container with code outside this class; anything added or expired there
    /// affects this client's requests.
    /// </summary>
    internal CookieContainer Cookies => _cookies;

    private readonly CookieContainer _cookies = new();

    public MmClient(string domain, string locale, IDictionary<string, string>? deviceTokens)
    {
        Domain = NormalizeDomain(domain);

        SiteUrl = "https://" + Domain;
        // The literal is non-empty, so the condition always takes the first branch and the
        // exchange client's Origin header equals SiteUrl.
        ExchangeOrigin = "/exchange".Length > 0 ? SiteUrl : "https://exchange." + Domain;    // domínio próprio
        ExchangeApiUrl = "https://exchange-api." + Domain;
        _locale = locale;
        // Copies the caller's dictionary, so tokens captured or cleared later change this client's
        // copy and not the caller's.
        DeviceTokens = deviceTokens != null ? new Dictionary<string, string>(deviceTokens) : [];

        // A single handler wrapped in the request logger carries the shared cookie container for
        // both clients built below.
        var handler = new RequestLogHandler(new HttpClientHandler { CookieContainer = _cookies });
        _site = NewClient(handler, SiteUrl);
        _exchange = NewClient(handler, ExchangeOrigin);
    }

    private static HttpClient NewClient(HttpMessageHandler handler, string origin)
    {
        // Passing disposeHandler false matters because the handler is shared: disposing one client
        // must not tear down the other's connection stack.
        var c = new HttpClient(handler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(20),
            DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
        };
        // TryAddWithoutValidation is used so the custom agent and Origin strings are accepted
        // without header-format checks.
        c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
        c.DefaultRequestHeaders.TryAddWithoutValidation("Origin", origin);
        return c;
    }

    // Aceita tanto o domínio limpo quanto colado de uma URL completa.
    private static string NormalizeDomain(string d)
    {
        // Surrounding spaces and trailing slashes go first, then the scheme, then any path. A
        // pasted full URL with scheme, host and path therefore reduces to the bare host.
        d = d.Trim().TrimEnd('/');
        if (d.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) d = d[8..];
        else if (d.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) d = d[7..];
        // With no slash the remaining text is already the host and is returned whole.
        var slash = d.IndexOf('/');
        return slash < 0 ? d : d[..slash];
    }

    /// <summary>
    /// Public entry point. It starts with the retry flag off, so a refused stored device token gets
    /// exactly one fresh attempt.
    /// </summary>
    public Task<SignInResult> SignInAsync(string login, string password, string? emailCode, string? totpCode) =>
        SignInAsync(login, password, emailCode, totpCode, retriedDevice: false);

    private async Task<SignInResult> SignInAsync(string login, string password, string? emailCode, string? totpCode,
        bool retriedDevice)
    {
        // Times the whole attempt, including the trace and any balance lookup, for the log lines.
        var sw = Stopwatch.StartNew();
        try
        {
            // `cloudflare.com/cdn-cgi/trace` devolve ip/loc/colo do ponto de saída.
            var ipDto = await CloudflareTraceAsync().ConfigureAwait(false);

            // Código do email para conferência de dispositivo — só quando não há código do app.
            if (string.IsNullOrEmpty(totpCode) && !string.IsNullOrEmpty(emailCode)) ipDto["approvalId"] = emailCode;

            // Re-sends every stored device token as a site cookie. A token cleared by
            // ForgetDeviceTokens is no longer in the dictionary, so it is not re-added here.
            foreach (var (name, value) in DeviceTokens) _cookies.Add(new Uri(SiteUrl + "/"), new Cookie(name, value));

            // Idioma vai nos dois hosts: o site e a API do exchange.
            _cookies.Add(new Uri(SiteUrl + "/"), new Cookie("BIAB_LANGUAGE", _locale));
            // The API host is a different origin from the site, so the language cookie has to be
            // added for it separately.
            _cookies.Add(new Uri(ExchangeApiUrl + "/"), new Cookie("BIAB_LANGUAGE", _locale));

            // Every trace key/value pair becomes a string property of ipDto, along with approvalId
            // when an email code applies.
            var body = new JsonObject
            {
                ["ipDto"] = new JsonObject(ipDto.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)JsonValue.Create(kv.Value)))),
                ["login"] = login,
                ["password"] = password,
            };
            // totpCode goes in only when given. Its presence also stops the email code from being
            // sent as approvalId.
            if (!string.IsNullOrEmpty(totpCode)) body["totpCode"] = totpCode;

            using var loginBody = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // Any network failure or timeout here, or in the trace call, lands in the catch below
            // as Unreachable.
            var resp = await _site.PostAsync(SiteUrl + "/client/api/auth/login", loginBody).ConfigureAwait(false);

            using (resp)
            {
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var status = (int)resp.StatusCode;

                if (resp.IsSuccessStatusCode)
                {
                    // A body that parses to something other than an object leaves root null. Every
                    // read then falls back: id becomes 0 and the name falls back to the login.
                    var root = JsonNode.Parse(text) as JsonObject;
                    // A 2xx that still asks for validation means the device is unknown; the caller
                    // must call again with the emailed code.
                    if (root?["validationRequired"]?.GetValue<bool>() == true)
                    {
                        Log.Info("MM", $"entrada: dispositivo novo — código por email ({sw.ElapsedMilliseconds} ms)");
                        return new SignInResult(SignInOutcome.NeedsEmailCode, null, null);
                    }

                    // The id has to be set before CaptureDeviceToken, because the cookie name is
                    // built from it.
                    _userId = root?["id"]?.GetValue<long>() ?? 0;
                    CaptureDeviceToken();

                    // Joins only the non-blank name parts with a space: a lone first name gives
                    // just that name, and two blanks give an empty string.
                    var nome = string.Join(' ', new[] { root?["firstName"]?.ToString(), root?["lastName"]?.ToString() }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
                    if (nome.Length == 0) nome = root?["login"]?.ToString() ?? login;
                    // Currency from the login body wins; the account-info currency fetched next is
                    // used only when this is missing.
                    var currency = root?["currency"]?.ToString();

                    // Balance and currency lookups never throw for network or JSON errors, so a
                    // failed lookup still gives a Success result with null values.
                    var (balance, infoCurrency) = await TryBalanceAsync().ConfigureAwait(false);
                    Log.Info("MM", $"entrada OK utilizador={_userId} moeda={currency ?? infoCurrency ?? "?"} ({sw.ElapsedMilliseconds} ms)");
                    return new SignInResult(SignInOutcome.Success,
                        new MmSession(this, _userId, login, nome, currency ?? infoCurrency, balance), null);
                }

                // Aceita os dois formatos: texto puro ou JSON-com-aspas.
                var msg = text.Trim().Trim('"');

                // 401 com "pre_auth_2fa" — conta tem app de autenticação ligado, falta código numérico.
                if (status == 401 && msg.Equals("pre_auth_2fa", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info("MM", $"entrada: conta com app de autenticação — pede código");
                    return new SignInResult(SignInOutcome.NeedsTotp, null, null);
                }

                // token de dispositivo guardado morto — esquece tudo e tenta de novo como dispositivo novo.
                if (status == 401 && !retriedDevice && (msg.Contains("device", StringComparison.OrdinalIgnoreCase))
                    && (msg.Contains("expired", StringComparison.OrdinalIgnoreCase) || msg.Contains("invalid", StringComparison.OrdinalIgnoreCase)))
                {
                    Log.Info("MM", $"token de dispositivo guardado recusado — esquecido, nova tentativa como dispositivo novo");
                    // Tokens must be dropped before retrying, or the retry would send the same
                    // refused cookie again.
                    ForgetDeviceTokens();
                    return await SignInAsync(login, password, emailCode, totpCode, retriedDevice: true).ConfigureAwait(false);
                }

                // Server errors, and a status of 0, are reported as Unreachable rather than
                // Rejected, so the caller can tell a server problem from a refused login.
                if (status >= 500 || status == 0)
                {
                    Log.Info("MM", $"entrada: servidor respondeu {status} ({sw.ElapsedMilliseconds} ms)");
                    return new SignInResult(SignInOutcome.Unreachable, null, $"HTTP {status}");
                }

                Log.Info("MM", $"entrada recusada: HTTP {status} ({sw.ElapsedMilliseconds} ms)");
                // Anything else, such as a 400 or a 401 that matched no case above, is a rejection
                // carrying the body's message when one can be found.
                return new SignInResult(SignInOutcome.Rejected, null, ErrorMessage(text));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Info("MM", $"entrada falhou: {ex.GetType().Name} ({sw.ElapsedMilliseconds} ms)");
            return new SignInResult(SignInOutcome.Unreachable, null, ex.GetType().Name);
        }
    }

    // Mensagem de erro do corpo: `message` ou a primeira de `violations`.
    private static string? ErrorMessage(string text)
    {
        // An empty or non-JSON body makes Parse throw JsonException, which is swallowed so the
        // method returns null.
        try
        {
            // message wins; otherwise the first element of violations supplies its message. A JSON
            // body that is not an object also yields null.
            if (JsonNode.Parse(text) is JsonObject root)
                return root["message"]?.ToString() ?? root["violations"]?[0]?["message"]?.ToString();
        }
        catch (JsonException)
        {
        }
        return null;
    }

    // `/cdn-cgi/trace` descreve a saída real (ip, loc, colo); vai no login como `ipDto`.
    private async Task<Dictionary<string, string>> CloudflareTraceAsync()
    {
        var dto = new Dictionary<string, string>();
        // Uses the site client, so the request carries the same agent header. A failure here is
        // not caught locally and aborts the sign-in.
        var trace = await _site.GetStringAsync("https://cloudflare.com/cdn-cgi/trace").ConfigureAwait(false);
        foreach (var ln in trace.Split('\n'))
        {
            var i = ln.IndexOf('=');
            // Each line of the form key=value becomes one entry. Lines without '=' or starting
            // with '=' are skipped, and a repeated key keeps its last value.
            if (i > 0) dto[ln[..i].Trim()] = ln[(i + 1)..].Trim();
        }
        return dto;
    }

    private void CaptureDeviceToken()
    {
        // `DEVICE_TOKEN_<userId>` é o que o Exchange olha para pular a conferência por email no
        // próximo login.
        var name = $"DEVICE_TOKEN_{_userId}";
        // Only a non-expired cookie with the exact per-user name is kept; if none is present the
        // dictionary is left as it was.
        foreach (Cookie c in _cookies.GetAllCookies())
            if (c.Name == name && !c.Expired) DeviceTokens[name] = c.Value;
    }

    private void ForgetDeviceTokens()
    {
        // O token que o Exchange recusou morreu — herdá-lo no login seguinte faria o mesmo recuo.
        DeviceTokens.Clear();
        // Setting Expired on cookies already in the container stops them from being sent, covering
        // tokens for any user id.
        foreach (Cookie c in _cookies.GetAllCookies())
            if (c.Name.StartsWith("DEVICE_TOKEN_", StringComparison.Ordinal)) c.Expired = true;
    }


    /// <summary>Saldo do assinante. <c>client/api/clients/&lt;id&gt;</c> ou <c>/client/api/clients/balance</c>
    /// (site). A moeda vem da <c>account/info</c> do exchange.</summary>
    public async Task<(decimal? balance, string? currency)> TryBalanceAsync()
    {
        // Null until one of the two paths yields a parseable balance.
        decimal? balance = null;
        // The per-user path is tried first and the generic one only if it fails or lacks a
        // parseable balance. Before sign-in the first path ends in 0.
        foreach (var path in new[] { $"/client/api/clients/{_userId}", "/client/api/clients/balance" })
        {
            try
            {
                var txt = await _site.GetStringAsync(SiteUrl + path).ConfigureAwait(false);
                var node = JsonNode.Parse(txt)?["balance"];
                // Invariant culture with NumberStyles.Number: a value like 1,234.50 parses as
                // 1234.50, while an exponent form is rejected and the next path is tried.
                if (node != null && decimal.TryParse(node.ToString(), System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var b))
                { balance = b; break; }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // tenta o próximo caminho
            }
        }

        string? currency = null;
        try
        {
            // Currency comes from the exchange host, not the site, and is fetched even when no
            // balance was found.
            var info = await _exchange.GetStringAsync(ExchangeApiUrl + "/api/account/info").ConfigureAwait(false);
            currency = JsonNode.Parse(info)?["currency"]?.ToString();
            return (balance, currency);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // On failure the balance already found is still returned, with currency left null.
            return (balance, currency);
        }
    }

    /// <summary>
    /// Per-instance flag, so the field-name log line below appears only on the first successful
    /// funds read.
    /// </summary>
    private bool _fundsKeysLogged;

    /// <summary>Saldo completo para exibição, pelo caminho do site: <c>balance</c> = caixa, <c>exposure</c>
    /// e o valor livre (<c>freeFunds</c>|<c>free-funds</c>|<c>availableBalance</c>|<c>available</c>) — o
    /// primeiro nome presente prevalece.</summary>
    public async Task<MmFunds?> TryFundsAsync(CancellationToken ct = default)
    {
        try
        {
            // Relies on _userId from sign-in; before that the request targets id 0.
            var txt = await _site.GetStringAsync($"{SiteUrl}/client/api/clients/{_userId}", ct).ConfigureAwait(false);
            if (JsonNode.Parse(txt) is not JsonObject root) return null;
            if (!_fundsKeysLogged)
            {
                _fundsKeysLogged = true;
                Log.Info("MM", "conta: campos " + string.Join(",", root.Select(kv => kv.Key)));
            }
            // Without a parseable balance the whole result is null, even if the other fields
            // exist.
            if (Num(root, "balance") is not { } caixa) return null;
            // Exposure is stored as a magnitude: -12.5 becomes 12.5, and a missing exposure
            // becomes 0. Free funds take the first key that parses and may stay null.
            return new MmFunds(caixa, Math.Abs(Num(root, "exposure") ?? 0), Num(root, "freeFunds", "free-funds", "availableBalance", "available"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>Ping da REST do exchange: GET de <c>/api/account/info</c>. Devolve a latência em ms se a
    /// resposta for de sucesso; senão, ou em erro de rede, null.</summary>
    public async Task<double?> PingRestAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ExchangeApiUrl + "/api/account/info");
            // Tags the request with the logging handler's Ping option so that handler can tell
            // this probe from ordinary traffic.
            req.Options.Set(RequestLogHandler.Ping, true);
            // ResponseHeadersRead completes once headers arrive, so the measured latency excludes
            // downloading the body.
            using var resp = await _exchange.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            var ms = sw.Elapsed.TotalMilliseconds;
            return resp.IsSuccessStatusCode ? ms : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }

    /// <summary>GET no exchange já autenticado (cookies da sessão). Reconstroi o <c>JsonNode</c> a partir do
    /// stream em vez do <c>GetStringAsync</c>, para não duplicar o corpo na pilha antes do parse — relevante
    /// em resposta grande do <c>GET /api/events/{id}</c>.</summary>
    public async Task<JsonNode> GetExchangeJsonAsync(string pathAndQuery, CancellationToken ct = default)
    {
        using var resp = await _exchange.GetAsync(ExchangeApiUrl + pathAndQuery, ct).ConfigureAwait(false);
        // Any non-2xx status throws HttpRequestException here, before the body is read.
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await JsonNode.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>GET no site (mesmos cookies). Mesma ideia que <see cref="GetExchangeJsonAsync"/>.</summary>
    public async Task<JsonNode> GetSiteJsonAsync(string pathAndQuery, CancellationToken ct = default)
    {
        using var resp = await _site.GetAsync(SiteUrl + pathAndQuery, ct).ConfigureAwait(false);
        // Same contract as the exchange variant: non-2xx throws, and the body is parsed straight
        // from the stream.
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await JsonNode.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
    }


    /// <summary>
    /// Errors of every kind are swallowed, so logout never throws to the caller.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var resp = await _site.PostAsync(SiteUrl + "/client/api/auth/logout", content).ConfigureAwait(false);
        }
        catch { /* sessão já some do mesmo jeito */ }
    }

    /// <summary>
    /// Push de ofertas do MatchBook: dispara quando uma oferta muda de estado, com as ofertas
    /// inteiras (mesmo corpo do <c>GET /api/offers</c>).
    /// </summary>
    public event Action<List<MmOffer>>? OffersPushed;

    /// <summary>
    /// Internal hook for the code that receives pushed offer updates; it does nothing when no
    /// handler is subscribed.
    /// </summary>
    internal void RaiseOffersPushed(List<MmOffer> offers) => OffersPushed?.Invoke(offers);

    /// <summary>Book de um mercado pelo <c>GET /api/events/{id}?marketIds=…&amp;priceDepth=350</c>.</summary>
    public async Task<MarketBook> GetMarketBookAsync(string eventId, string marketId, CancellationToken ct = default)
    {
        // Both ids are escaped before going into the path and query. Non-2xx and parse errors
        // propagate from GetExchangeJsonAsync.
        var node = await GetExchangeJsonAsync(
            $"/api/events/{Uri.EscapeDataString(eventId)}?marketIds={Uri.EscapeDataString(marketId)}&priceDepth=350", ct)
            .ConfigureAwait(false);
        return MmJson.Book(node, marketId);
    }

    /// <summary>Ofertas da conta (<c>GET /api/offers?offset=0&amp;perPage=200</c>).</summary>
    public async Task<List<MmOffer>> GetOffersAsync(CancellationToken ct = default)
    {
        // Reads a single page from offset 0 of at most 200 offers; offers past that are not
        // fetched.
        var node = await GetExchangeJsonAsync("/api/offers?offset=0&perPage=200", ct).ConfigureAwait(false);
        return MmJson.Items(node?["offers"]).Select(MmJson.Offer).ToList();
    }

    /// <summary>
    /// Single-offer wrapper: builds a one-item order list and returns its only result.
    /// </summary>
    public async Task<PlaceResult> PlaceOfferAsync(string eventId, string marketId, string runnerId,
        bool back, decimal odds, decimal stake, bool keepInPlay, CancellationToken ct = default)
        => (await PlaceOffersAsync(eventId, marketId, [(runnerId, back, odds, stake)], keepInPlay, ct)
                .ConfigureAwait(false))[0];

    /// <summary>Posta as ofertas — cada uma no seu próprio POST a <c>/api/offers</c> — e devolve os
    /// resultados na ordem pedida.</summary>
    public async Task<List<PlaceResult>> PlaceOffersAsync(string eventId, string marketId,
        IReadOnlyList<(string RunnerId, bool Back, decimal Odds, decimal Stake)> orders, bool keepInPlay,
        CancellationToken ct = default)
    {
        // ToList makes the PendingPlace objects once, so the sends below and the awaited
        // completion sources are the same instances. Each Since clock starts here.
        var pending = orders.Select(o =>
        {
            var offer = new JsonObject
            {
                ["runnerId"] = o.RunnerId,
                ["eventId"] = eventId,
                ["marketId"] = marketId,
                ["side"] = o.Back ? "back" : "lay",
                ["odds"] = o.Odds,
                ["stake"] = o.Stake,
                ["keepInPlay"] = keepInPlay,
            };
            // The label formats stake and odds with invariant culture, giving a decimal point in
            // the log regardless of machine locale.
            return new PendingPlace
            {
                Offer = offer,
                Label = $"{(o.Back ? "back" : "lay")} {o.Stake.ToString(System.Globalization.CultureInfo.InvariantCulture)}@{o.Odds.ToString(System.Globalization.CultureInfo.InvariantCulture)} runner={o.RunnerId} mercado={marketId}",
            };
        }).ToList();

        // Each offer is sent as its own one-item batch and not awaited here; results come back
        // only through each Done source.
        foreach (var p in pending) _ = SendBatchAsync([p]);
        // WhenAll keeps input order, so the results line up with the orders list. An empty list
        // gives an empty result.
        return [.. await Task.WhenAll(pending.Select(p => p.Done.Task)).ConfigureAwait(false)];
    }

    /// <summary>A mesa recusou por velocidade (a mensagem diz "so quickly").</summary>
    public static bool IsTooFast(string? error) =>
        error?.Contains("so quickly", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Sends one POST for the batch and settles every item's Done source with its result. Errors
    /// are caught so no exception escapes to the discarded task.
    /// </summary>
    private async Task SendBatchAsync(List<PendingPlace> batch)
    {
        var offers = new JsonArray();
        // DeepClone is needed because a JsonNode can belong to only one parent; adding the
        // original would attach it to this array.
        foreach (var p in batch) offers.Add(p.Offer.DeepClone());
        var body = new JsonObject
        {
            ["oddsType"] = "DECIMAL",
            ["exchangeType"] = "back-lay",
            ["ignoreValidations"] = true,
            ["offers"] = offers,
        };

        // Longest wait any offer spent between being built and this send, shown in the log when at
        // least 5 ms.
        var queued = batch.Max(p => p.Since.ElapsedMilliseconds);
        var sw = Stopwatch.StartNew();
        try
        {
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // This POST takes no caller token; only the client's 20-second timeout bounds it.
            using var resp = await _exchange.PostAsync(ExchangeApiUrl + "/api/offers", content).ConfigureAwait(false);
            var txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Latency is recorded for every response that was read, failed statuses included.
            Latency.Place.Add(sw.Elapsed.TotalMilliseconds);
            JsonNode? node = null;
            // A body that is not JSON leaves node null, so results is empty and each offer is
            // reported from the HTTP status.
            try { node = JsonNode.Parse(txt); } catch (JsonException) { }

            var results = MmJson.Items(node?["offers"]).Select(MmJson.Offer).ToList();
            var respErr = node?["detail"]?.ToString() ?? node?["message"]?.ToString();
            var queueNote = (batch.Count > 1 ? $" lote de {batch.Count}" : "")
                + (queued >= 5 ? $" fila {queued} ms" : "");
            // Returned offers are matched to batch items by position; items past the end of the
            // response get no posted offer and count as failed.
            for (var i = 0; i < batch.Count; i++)
            {
                var posted = i < results.Count ? results[i] : null;
                // Success needs a 2xx, a returned offer that is not dead, and no detail or message
                // in the body.
                var ok = resp.IsSuccessStatusCode && posted != null && !posted.IsDead && respErr == null;
                // The error is the offer's own error first, then the body error, then the offer
                // status on a 2xx, or HTTP and the code otherwise. A 400 with an empty body gives
                // HTTP 400.
                var error = ok ? null : posted?.Error ?? respErr
                            ?? (resp.IsSuccessStatusCode ? posted?.Status : $"HTTP {(int)resp.StatusCode}");
                Log.Info("ORDER", $"place {batch[i].Label}{(batch.Count > 1 ? $" ({i + 1}/{batch.Count})" : "")} → {(ok ? posted!.Status + " id=" + posted.Id : "RECUSADA: " + error)} ({sw.ElapsedMilliseconds} ms{queueNote}){Ray(resp)}");
                // TrySetResult leaves an already-settled source untouched instead of throwing.
                batch[i].Done.TrySetResult(new PlaceResult(ok, posted, error));
            }
        }
        catch (Exception ex)
        {
            Log.Info("ORDER", $"place falhou ({batch.Count} oferta(s)): {ex.GetType().Name} ({sw.ElapsedMilliseconds} ms)");
            // Every item in the batch fails with the exception type name, so no awaiting caller is
            // left waiting.
            foreach (var p in batch) p.Done.TrySetResult(new PlaceResult(false, null, ex.GetType().Name));
        }
    }

    // Cancela com DELETE <exchange>/api/offers?offerIds=ID[,ID...]; a resposta traz as ofertas com o novo estado.
    public async Task<List<MmOffer>> CancelOffersAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default)
    {
        // With no ids, no request is sent and an empty list comes back.
        if (ids.Count == 0) return [];
        var sw = Stopwatch.StartNew();
        try
        {
            // Each id is escaped and the ids are joined with commas into a single offerIds
            // parameter.
            var url = ExchangeApiUrl + "/api/offers?offerIds=" + string.Join(",", ids.Select(Uri.EscapeDataString));
            using var resp = await _exchange.DeleteAsync(url, ct).ConfigureAwait(false);
            // A non-success status is not thrown; it is logged below and yields whatever offers
            // the body contains.
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            Latency.Cancel.Add(sw.Elapsed.TotalMilliseconds);
            JsonNode? node = null;
            // Parse errors are caught here, which is why JsonException is missing from the outer
            // catch.
            try { node = JsonNode.Parse(txt); } catch (JsonException) { }
            var results = MmJson.Items(node?["offers"]).Select(MmJson.Offer).ToList();
            Log.Info("ORDER", $"cancel {string.Join(",", ids)} → HTTP {(int)resp.StatusCode} {string.Join(" ", results.Select(o => o.Id + ":" + o.Status))} ({sw.ElapsedMilliseconds} ms){Ray(resp)}");
            return results;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Info("ORDER", $"cancel falhou: {ex.GetType().Name} ({sw.ElapsedMilliseconds} ms)");
            // On network failure or timeout an empty list is returned, the same as when no offer
            // changed state.
            return [];
        }
    }

    // ─────────────────────────────────────────── helpers
    private static decimal? Num(JsonObject n, params string[] keys)
    {
        // The first key present whose value parses as a number wins; a present but non-numeric
        // value falls through to the next key.
        foreach (var k in keys)
        {
            if (n[k] is { } node && decimal.TryParse(node.ToString(), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var v)) return v;
        }
        return null;
    }

    // Exibe o CF-RAY da resposta junto à mensagem do exchange.
    private static string Ray(HttpResponseMessage resp) =>
        resp.Headers.TryGetValues("CF-RAY", out var v) && v.FirstOrDefault() is { Length: > 0 } ray ? " ray=" + ray : "";

    /// <summary>Uma oferta no lote.</summary>
    private sealed class PendingPlace
    {
        /// <summary>
        /// Per-offer JSON. SendBatchAsync posts a clone of it, so this object stays unattached.
        /// </summary>
        public required JsonObject Offer;
        public required string Label;

        /// <summary>Relógio de enfileiramento do POST.</summary>
        public readonly Stopwatch Since = Stopwatch.StartNew();
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting caller's code from running inline
        /// inside SendBatchAsync's loop while it settles later items.
        /// </summary>
        public readonly TaskCompletionSource<PlaceResult> Done =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
