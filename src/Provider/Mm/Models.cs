using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyraVan.App.Provider.Mm;

/// <summary>A funds snapshot: the balance figure, the exposure (open margin), and the free funds when known.</summary>
public sealed record MmFunds(decimal Balance, decimal Exposure, decimal? Free);

/// <summary>The signed-in user and the client that owns their session: the client, the user ID, and the account the panel shows.</summary>
public sealed record MmSession(MmClient Client, long UserId, string Login, string DisplayName, string? Currency, decimal? Balance);
