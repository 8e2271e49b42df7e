using System.Security.Cryptography;
using System.Text.Json;

namespace CyraVan.App.Provider.Mm;

/// <summary>The outcome of a sign-in attempt, with the session it produced and an optional detail.</summary>
public sealed record SignInResult(SignInOutcome Outcome, MmSession? Session = null, string? Detail = null);
