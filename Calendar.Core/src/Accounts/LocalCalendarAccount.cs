/*
 * Serves an account with no server behind it. Syncing seeds two starter calendars on first use and
 * stamps the sync time. A save returns a fresh random ETag, and deletes and calendar edits
 * complete without further work.
 */
namespace Calendar.Core.Accounts;

/// <summary>
/// A calendar kept in the application's own file, never uploaded. The default account, and
/// the one people meet first, so it has to be usable on its own.
/// </summary>
public sealed class LocalCalendarAccount : ICalendarAccount
{
    public LocalCalendarAccount(AccountSettings settings) => Settings = settings;

    public AccountSettings Settings { get; }
    public bool CanCreateCalendars => true;

    public Task SyncAsync(AccountData data, CancellationToken ct)
    {
        // Seeds only when there are no calendars and no sync has been recorded. Because every sync
        // sets LastSyncUtc below, deleting both calendars later does not bring them back.
        if (data.Calendars.Count == 0 && !data.LastSyncUtc.HasValue)
        {
            data.Calendars.Add(new CalendarInfo { Name = "Home", Color = CalendarColors.Palette[0].Hex, Order = 0 });
            data.Calendars.Add(new CalendarInfo { Name = "Work", Color = CalendarColors.Palette[2].Hex, Order = 1 });
        }
        data.LastSyncUtc = DateTime.UtcNow;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses the UID as the file name, so uid "abc" gives "abc.ics".
    /// </summary>
    public string NewHref(CalendarInfo calendar, string uid) => $"{uid}.ics";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the resource's tag changes on every
    /// write.
    /// </summary>
    public Task<SavedResource> PutAsync(CalendarInfo calendar, string href, string ics, string? etag,
        bool isNew, CancellationToken ct)
        => Task.FromResult(new SavedResource(href, Guid.NewGuid().ToString("N")));

    public Task DeleteAsync(CalendarInfo calendar, string href, string? etag, CancellationToken ct)
        => Task.CompletedTask;

    public Task<CalendarInfo> CreateCalendarAsync(string name, string color, CancellationToken ct)
        => Task.FromResult(new CalendarInfo { Name = name, Color = color, LocalAppearance = true });

    public Task UpdateCalendarAsync(CalendarInfo calendar, string name, string color, CancellationToken ct)
        => Task.CompletedTask;

    public Task DeleteCalendarAsync(CalendarInfo calendar, CancellationToken ct) => Task.CompletedTask;
}
