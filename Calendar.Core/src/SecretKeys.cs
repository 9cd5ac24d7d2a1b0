namespace Calendar.Core;

/// <summary>Stable key scheme for the secret store.</summary>
public static class SecretKeys
{
    /// <summary>
    /// The "N" format has no hyphens, and every key for an account shares this prefix so they can
    /// be found together.
    /// </summary>
    public static string Prefix(Guid accountId) => $"{accountId:N}:";

    public static string Password(Guid accountId) => Prefix(accountId) + "password";

    public static string RefreshToken(Guid accountId) => Prefix(accountId) + "refresh-token";

    /// <summary>Key for an OAuth client secret.</summary>
    public static string ClientSecret(Guid accountId) => Prefix(accountId) + "client-secret";
}
