// Stand-in for the exchange: accounts, sessions, device confirmation by e-mail code and TOTP.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

sealed class User
{
    public long Id;
    public string Login = "", Password = "", FirstName = "", LastName = "", Email = "", Currency = "EUR", Confirm = "none", Secret = "";
    public decimal Balance;   // changed only under Venue.Sync
}

sealed class Accounts
{
    public const string SiteHost = "exchange.example", SessionCookie = "session-token";
    public readonly List<User> Users = [];
    readonly string _dir;
    readonly object _gate = new();
    readonly Dictionary<string, long> _sessions = [];                           // session token -> user id
    readonly Dictionary<string, long> _devices = [];                            // device token -> user id (devices.txt)
    readonly Dictionary<long, (string Code, DateTime Until)> _codes = [];       // pending e-mail code per user

    public Accounts(string dir)
    {
        _dir = dir;
        // Every account, with its password, authenticator secret and balance, is read from
        // users.json once at start; the stub offers no way to register or change an account,
        // unlike the exchange.
        var root = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "users.json")))!;
        foreach (var u in root["users"]!.AsArray())
            Users.Add(new User
            {
                Id = (long)u!["id"]!, Login = S(u["login"]), Password = S(u["password"]), FirstName = S(u["firstName"]),
                LastName = S(u["lastName"]), Email = S(u["email"]), Currency = S(u["currency"]), Confirm = S(u["confirm"]),
                Secret = S(u["totpSecret"]), Balance = (decimal)u["balance"]!,
            });
        if (File.Exists(DevicesFile))
            foreach (var line in File.ReadAllLines(DevicesFile))
                if (line.Split(' ') is [var token, var id]) _devices[token] = long.Parse(id);
    }

    static string S(JsonNode? n) => n?.ToString() ?? "";
    string DevicesFile => Path.Combine(_dir, "devices.txt");
    public User? Find(string login) => Users.FirstOrDefault(u => u.Login.Equals(login, StringComparison.OrdinalIgnoreCase));

    public User? Session(HttpContext c)
    {
        string? token = c.Request.Cookies[SessionCookie] ?? c.Request.Headers[SessionCookie].FirstOrDefault();
        lock (_gate)
            return token != null && _sessions.TryGetValue(token, out var id) ? Users.First(u => u.Id == id) : null;
    }

    static CookieOptions Cookie(DateTimeOffset? expires = null) => new()
    { Domain = SiteHost, Path = "/", Secure = true, HttpOnly = true, SameSite = SameSiteMode.Lax, Expires = expires };

    /// <summary>POST /client/api/auth/login: password, then the account's second step, then a session.</summary>
    public IResult Login(HttpContext c, JsonObject body)
    {
        var user = Find(S(body["login"]));
        if (user == null || user.Password != S(body["password"]))
            return Results.Json(new { message = "Wrong login or password." }, statusCode: 401);

        if (user.Confirm == "totp")
        {
            var code = S(body["totpCode"]).Trim();
            if (code.Length == 0) return Results.Json("pre_auth_2fa", statusCode: 401);
            if (!TotpValid(user.Secret, code)) return Results.Json(new { message = "Wrong authenticator code." }, statusCode: 401);
        }
        else if (user.Confirm == "email")
        {
            var cookieName = $"DEVICE_TOKEN_{user.Id}";
            var device = c.Request.Cookies[cookieName];
            var approval = S(body["ipDto"]?["approvalId"]).Trim();
            if (device != null)
            {
                bool known;
                lock (_gate) known = _devices.TryGetValue(device, out var owner) && owner == user.Id;
                if (!known) return Results.Json("device token invalid", statusCode: 401);
            }
            else if (approval.Length == 0)
            {
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                lock (_gate) _codes[user.Id] = (code, DateTime.UtcNow.AddMinutes(10));
                // The stub appends the code to mail.log in its data folder, where a tester reads
                // it to finish the login; the exchange sends it to the account's e-mail address.
                File.AppendAllText(Path.Combine(_dir, "mail.log"),
                    $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z to={user.Email} login={user.Login} subject=\"Confirm your device\" code={code}\n");
                return Results.Json(new { validationRequired = true });
            }
            else
            {
                lock (_gate)
                {
                    if (!_codes.TryGetValue(user.Id, out var pending) || pending.Code != approval || pending.Until < DateTime.UtcNow)
                        return Results.Json(new { message = "Wrong or expired confirmation code." }, statusCode: 401);
                    _codes.Remove(user.Id);
                    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                    _devices[token] = user.Id;
                    File.AppendAllText(DevicesFile, $"{token} {user.Id}\n");
                    c.Response.Cookies.Append(cookieName, token, Cookie(DateTimeOffset.UtcNow.AddYears(1)));
                }
            }
        }

        var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        lock (_gate) _sessions[session] = user.Id;
        c.Response.Cookies.Append(SessionCookie, session, Cookie());
        return Results.Json(new { id = user.Id, firstName = user.FirstName, lastName = user.LastName, login = user.Login, currency = user.Currency });
    }

    public IResult Logout(HttpContext c)
    {
        if (c.Request.Cookies[SessionCookie] is { } token) lock (_gate) _sessions.Remove(token);
        c.Response.Cookies.Delete(SessionCookie, Cookie());
        return Results.Json(new { });
    }

    // RFC 6238: HMAC-SHA1 over the 30-second step, dynamic truncation, 6 digits; one step either side is accepted.
    public static string Totp(string secret, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var h = HMACSHA1.HashData(Base32(secret), counter);
        int o = h[^1] & 0x0f;
        int bin = (h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3];
        return (bin % 1_000_000).ToString("D6");
    }

    public static long Step(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeSeconds() / 30;

    static bool TotpValid(string secret, string code)
    {
        var now = Step(DateTime.UtcNow);
        return new[] { now - 1, now, now + 1 }.Any(s => Totp(secret, s) == code);
    }

    static byte[] Base32(string s)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in s.ToUpperInvariant().TrimEnd('=').Replace(" ", ""))
        {
            buffer = buffer << 5 | alphabet.IndexOf(ch);
            bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return [.. bytes];
    }
}
