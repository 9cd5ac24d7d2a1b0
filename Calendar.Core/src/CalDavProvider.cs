namespace Calendar.Core;

/// <summary>
/// A service that lets people add CalDAV calendars on their own, with help text the UI can show when
/// one is picked, and whether the server needs an app-specific password rather than the account one.
/// </summary>
/// <param name="Id">Stable identifier stored with each account.</param>
/// <param name="Name">Shown in the picker.</param>
/// <param name="ServerUrl">Address that leads CalDAV discovery to the account; empty for <see cref="Other"/>.</param>
/// <param name="Help">Setup instructions for this service.</param>
/// <param name="PasswordHelpUrl">Where to create an app-specific password, when the service requires one.</param>
public sealed record CalDavProvider(string Id, string Name, string ServerUrl, string Help, string? PasswordHelpUrl = null)
{
    public static readonly CalDavProvider ICloud = new(
        "icloud",
        "iCloud",
        "https://caldav.icloud.com/",
        "Use your Apple Account email and an app-specific password (account.apple.com → Sign-In and Security → App-Specific Passwords).",
        "https://account.apple.com/account/manage");

    public static readonly CalDavProvider Fastmail = new(
        "fastmail",
        "Fastmail",
        "https://caldav.fastmail.com/dav/",
        "Use your Fastmail address and an app password with CalDAV access (Settings → Privacy & Security → App passwords).");

    public static readonly CalDavProvider Yahoo = new(
        "yahoo",
        "Yahoo",
        "https://caldav.calendar.yahoo.com/",
        "Use your Yahoo address and an app password (Account security → Generate app password).");

    /// <summary>
    /// For every other CalDAV service; the user enters the server's address.
    /// </summary>
    public static readonly CalDavProvider Other = new(
        "other",
        "Other CalDAV",
        "",
        "Nextcloud, Radicale, Baïkal, Synology, Zoho, mailbox.org, Posteo and other CalDAV servers. Enter the server's address; Calendar finds your calendars.");

    /// <summary>
    /// Offered in this order.
    /// </summary>
    public static IReadOnlyList<CalDavProvider> All { get; } = [ICloud, Fastmail, Yahoo, Other];

    /// <summary>
    /// An unknown or removed id falls back to Other, so a stored account always maps to some
    /// provider.
    /// </summary>
    public static CalDavProvider ById(string id)
        => All.FirstOrDefault(p => p.Id == id) ?? Other;
}
