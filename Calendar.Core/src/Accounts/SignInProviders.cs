using RedCedar.SignIn;

namespace Calendar.Core.Accounts;

/// <summary>
/// The identities Calendar can sign in to, and the scopes it asks for. Both come with the
/// shared library's browser flow; only the names and the permissions are ours.
/// </summary>
public static class SignInProviders
{
    /// <summary>CalDAV access to Google calendars.</summary>
    public static readonly OAuthProvider Google = OAuthProvider.Google(
        "https://www.googleapis.com/auth/calendar");
}
