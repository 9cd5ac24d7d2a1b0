// Stands in for the maker's shared library (not available). The original signs in to Google in
// the browser and exchanges tokens with Google's sign-in service, which is a host service that is
// not rebuilt here: this stand-in completes a sign-in at once, without network, for the address
// it is given, and hands out tokens of its own, so the account code after it runs unchanged.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace RedCedar.SignIn;

/// <summary>An identity provider and the permission asked of it.</summary>
public sealed record OAuthProvider(string Id, string Scope)
{
    public static OAuthProvider Google(string scope) => new("google", scope);
}

/// <summary>An application registration with a provider.</summary>
public sealed record OAuthClient(string ClientId, string? ClientSecret);

/// <summary>One signed-in account: its stored refresh token, and where a new one is saved.</summary>
public sealed record OAuthAccount(Guid Id, OAuthClient Client, string? RefreshToken, Action<string> SaveRefreshToken);

/// <summary>What a sign-in produced: who signed in, and the token that keeps them signed in.</summary>
public sealed record OAuthSignIn(string? Email, string RefreshToken);

public sealed class OAuthService
{
    /// <summary>Who the stand-in signs in as when no address is given (a new account has none).</summary>
    public const string DefaultEmail = "user@example.com";

    readonly IReadOnlyDictionary<string, OAuthClient> _builtIn;
    // Access tokens live in memory only, as the real service's do; the refresh token is the
    // caller's to keep.
    readonly ConcurrentDictionary<Guid, string> _access = new();

    public OAuthService(HttpClient http, Func<Uri, Task> openBrowser,
        IReadOnlyDictionary<string, OAuthClient> builtIn, AppIdentity app)
        => _builtIn = builtIn;

    /// <summary>The client this build was given for the provider; null when it has none.</summary>
    public OAuthClient? BuiltInClient(OAuthProvider provider) => _builtIn.GetValueOrDefault(provider.Id);

    /// <summary>
    /// Completes at once for <paramref name="loginHint"/> (the browser is never opened) and returns
    /// a new refresh token for it.
    /// </summary>
    public Task<OAuthSignIn> SignInAsync(OAuthProvider provider, OAuthClient? client, string? loginHint,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (client is null)
            throw new AppException("This copy of the app has no client to sign in to " + provider.Id + " with.");
        var email = string.IsNullOrWhiteSpace(loginHint) ? DefaultEmail : loginHint.Trim();
        return Task.FromResult(new OAuthSignIn(email, NewToken("refresh")));
    }

    /// <summary>
    /// An access token for the account. A fresh one is exchanged for the refresh token, which is
    /// rotated and saved through the account's callback, as providers that rotate do; after that
    /// the same token is reused until the account is forgotten.
    /// </summary>
    public Task<string> GetAccessTokenAsync(OAuthProvider provider, OAuthAccount account, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_access.TryGetValue(account.Id, out var token)) return Task.FromResult(token);
        if (string.IsNullOrEmpty(account.RefreshToken))
            throw new AppException("The sign-in for this account has expired. Choose Edit Account… and sign in again.")
            { IsAuthentication = true };
        account.SaveRefreshToken(NewToken("refresh"));
        return Task.FromResult(_access[account.Id] = NewToken("access"));
    }

    /// <summary>Takes a sign-in just made for the account, so its next token request succeeds.</summary>
    public void Remember(Guid accountId, OAuthSignIn signIn) => _access.TryRemove(accountId, out _);

    /// <summary>
    /// Drops the account's access token after the server refused it (or the account was removed):
    /// the next request exchanges the stored refresh token again, and one removed with the account
    /// leaves nothing to exchange.
    /// </summary>
    public void Forget(Guid accountId) => _access.TryRemove(accountId, out _);

    internal static string NewToken(string kind) => $"stand-in-{kind}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(16))}";
}
