using RedCedar.SignIn;

namespace Calendar.Core.Accounts;

/// <summary>
/// Sign-in to Microsoft 365 and Outlook.com. The mechanism is the shared library's; the
/// scopes and the application identity are Calendar's.
/// </summary>
public sealed class MicrosoftAuth
{
    /// <summary>The scopes Calendar asks for. Calendar read-write and the signed-in user's profile.</summary>
    public static readonly string[] Scopes =
    [
        "https://graph.microsoft.com/Calendars.ReadWrite",
        "https://graph.microsoft.com/User.Read"
    ];

    readonly MicrosoftSignIn _signIn;

    public MicrosoftAuth(string cacheDirectory, string clientId)
        => _signIn = new MicrosoftSignIn(cacheDirectory, clientId, Scopes, CalendarApp.Identity);

    /// <summary>The application ID in effect; empty when this copy of the app was built without one.</summary>
    public string ClientId => _signIn.ClientId;
    /// <summary>Whether this copy of the app was given a Microsoft application ID at all.</summary>
    public bool IsAvailable => _signIn.IsAvailable;

    /// <summary>The account's own identity if one was registered, otherwise the app's.</summary>
    public string ClientIdFor(AccountSettings account) => _signIn.ClientIdFor(account.ClientId);

    /// <summary>
    /// Takes an explicit client ID because it runs while an account is being added, before any
    /// AccountSettings exist to derive one from.
    /// </summary>
    public Task<(string AccountId, string Email)> SignInAsync(string clientId, string? loginHint,
        CancellationToken ct)
        => _signIn.SignInAsync(clientId, loginHint, ct);

    /// <summary>A valid access token, silently when possible.</summary>
    public Task<string> GetTokenAsync(AccountSettings account, CancellationToken ct)
        => _signIn.GetTokenAsync(Of(account), ct);

    /// <summary>
    /// Uses the same client ID and account as token requests, so only this account's cached sign-in
    /// is removed.
    /// </summary>
    public Task SignOutAsync(AccountSettings account)
        => _signIn.SignOutAsync(Of(account));

    /// <summary>
    /// Builds the sign-in library's view of the account; the client ID follows the same
    /// account-then-app fallback as ClientIdFor.
    /// </summary>
    MicrosoftAccount Of(AccountSettings account)
        => new(ClientIdFor(account), account.MicrosoftAccountId, account.UserName);
}
