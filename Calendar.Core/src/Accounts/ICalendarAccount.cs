namespace Calendar.Core.Accounts;

/// <summary>
/// One account's calendars, seen through whatever protocol it uses.
/// </summary>
public interface ICalendarAccount
{
    /// <summary>
    /// Every implementation only exposes the settings it was built with.
    /// </summary>
    AccountSettings Settings { get; }
    /// <summary>False where the server will not create calendars on request.</summary>
    bool CanCreateCalendars { get; }

    /// <summary>
    /// Refreshes <paramref name="data"/> in place: its calendars and their resources.
    /// </summary>
    Task SyncAsync(AccountData data, CancellationToken ct);

    /// <summary>
    /// The address a new event is written to. The transport owns the scheme.
    /// </summary>
    string NewHref(CalendarInfo calendar, string uid);

    /// <summary>
    /// Saves an event. Presence of an ETag means "only if the server still has the version I
    /// edited", which is how a change made on another device is noticed rather than erased.
    /// </summary>
    Task<SavedResource> PutAsync(CalendarInfo calendar, string href, string ics, string? etag,
        bool isNew, CancellationToken ct);

    /// <summary>
    /// A non-null ETag makes the delete conditional in the same way as PutAsync.
    /// </summary>
    Task DeleteAsync(CalendarInfo calendar, string href, string? etag, CancellationToken ct);

    /// <summary>
    /// Only meaningful where CanCreateCalendars is true; read-only accounts throw.
    /// </summary>
    Task<CalendarInfo> CreateCalendarAsync(string name, string color, CancellationToken ct);
    Task UpdateCalendarAsync(CalendarInfo calendar, string name, string color, CancellationToken ct);
    /// <summary>
    /// Implementations with nothing remote to delete may just return.
    /// </summary>
    Task DeleteCalendarAsync(CalendarInfo calendar, CancellationToken ct);
}
