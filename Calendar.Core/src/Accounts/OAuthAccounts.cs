using RedCedar.Secrets;
using RedCedar.SignIn;

namespace Calendar.Core.Accounts;

/// <summary>
/// How Calendar talks to its secrets, on top of the shared library's generic sign-in.
/// The library knows nothing about account identifiers or key names; those belong here.
/// </summary>
public static class OAuthAccounts
{
    /// <summary>The account's own credentials, falling back to the application's.</summary>
    public static OAuthClient ClientFor(this OAuthService oauth, OAuthProvider provider,
        AccountSettings account, ISecretStore secrets)
    {
        // An empty or null client ID means the account registered none of its own, so the built-in
        // client is used and no client secret is read.
        var id = account.ClientId;
        return string.IsNullOrEmpty(id)
            ? oauth.BuiltInClient(provider)
            : new OAuthClient(id, secrets.Get(SecretKeys.ClientSecret(account.Id)));
    }

    /// <summary>
    /// A live access token for the account, refreshing and persisting as needed.
    /// </summary>
    public static Task<string> GetAccessTokenAsync(this OAuthService oauth, OAuthProvider provider,
        AccountSettings account, ISecretStore secrets, CancellationToken ct)
        => oauth.GetAccessTokenAsync(provider, new OAuthAccount(
            account.Id, oauth.ClientFor(provider, account, secrets),
            secrets.Get(SecretKeys.RefreshToken(account.Id)),
            token => secrets.Set(SecretKeys.RefreshToken(account.Id), token)), ct);
}
