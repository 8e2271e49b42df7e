using System.Security.Cryptography;
using System.Text.Json;

namespace CyraVan.App.Provider.Mm;

/// <summary>The outcome of a sign-in attempt, with the session it produced and an optional detail.</summary>
public sealed record SignInResult(SignInOutcome Outcome, MmSession? Session = null, string? Detail = null);

/// <summary>How a sign-in attempt ended.</summary>
public enum SignInOutcome { Success, NeedsEmailCode, NeedsTotp, Rejected, Unreachable }
