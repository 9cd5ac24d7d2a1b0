/*
 * Turns network failures and HTTP statuses into AppException messages a person can act on. From
 * hands an exception to the shared library's describer, along with the app identity and a CalDAV
 * hint. ForStatus picks a sentence by status code and flags 401 as an authentication failure and
 * 412 as a conflict. IsGoogle lets a 401 from Google say to add the account as Google rather than
 * CalDAV.
 */
namespace Calendar.Core.Accounts;

/// <summary>Turns transport failures into sentences a person can act on.</summary>
public static class FriendlyErrors
{
    /// <summary>Classifies a transport failure into something worth telling the reader.</summary>
    public static RedCedar.AppException From(Exception ex, string host)
        => RedCedar.NetworkErrors.Describe(ex, host, CalendarApp.Identity, "Check that the address is a CalDAV server.");

    /// <summary>
    /// Switch arms are tried in order, so the Google 401 arm must stay above the general 401 arm.
    /// An unlisted code falls to the last arm: 500 with what "send the calendar" reads "host
    /// couldn't send the calendar (500 InternalServerError)."
    /// </summary>
    public static RedCedar.AppException ForStatus(System.Net.HttpStatusCode status, string host, string what)
        => status switch
        {
            System.Net.HttpStatusCode.Unauthorized when IsGoogle(host) => new(
                "Google didn't accept the password: its calendars need a Google sign-in. " +
                "Add the account as Google instead of CalDAV.")
            { IsAuthentication = true },
            // Name where the sign-in is refused so the reader can fix the right account.
            System.Net.HttpStatusCode.Unauthorized => new(
                $"{host} didn't accept the user name or password. Many providers (iCloud, Fastmail, Yahoo) " +
                "need an app-specific password rather than your usual one.")
            { IsAuthentication = true },
            System.Net.HttpStatusCode.Forbidden => new($"{host} doesn't allow this account to {what}."),
            System.Net.HttpStatusCode.NotFound => new($"{host} couldn't find what Calendar asked for ({what}). Check the server address."),
            System.Net.HttpStatusCode.PreconditionFailed => new(
                "This event was changed on another device. Calendar has refreshed it; make your change again.")
            { IsConflict = true },
            System.Net.HttpStatusCode.InsufficientStorage => new($"Your account on {host} is out of storage."),
            _ => new($"{host} couldn't {what} ({(int)status} {status}).")
        };

    /// <summary>
    /// Matches the domain itself or any subdomain, ignoring case. For example, "Google.com" and
    /// "apis.googleusercontent.com" match, but "notgoogle.com" fails because the suffix must start
    /// with a dot.
    /// </summary>
    internal static bool IsGoogle(string host)
        => new[] { "google.com", "googleapis.com", "googleusercontent.com" }
            .Any(d => host.Equals(d, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
}
