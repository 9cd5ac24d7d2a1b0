using RedCedar.Updates;

namespace Calendar.Core.Accounts;

/// <summary>
/// How this application presents itself to the world. Identity lives in the consuming
/// application rather than in the shared library, because it is what that application
/// claims to be, not a fact about the code that built it.
/// </summary>
public static class CalendarApp
{
    /// <summary>
    /// What the update check reports for this application; the display name and the short name are
    /// separate arguments.
    /// </summary>
    public static readonly UpdateProduct Updates = new("Cheaha Calendar", "Calendar",
        "www.obtara.net/#calendar");
    /// <summary>
    /// The identity passed to network error descriptions and to Microsoft sign-in.
    /// </summary>
    public static readonly RedCedar.AppIdentity Identity = new("Calendar", "com.obtara.calendar");
}
