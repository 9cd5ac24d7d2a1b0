namespace Calendar.Core;

/// <summary>
///   The application's settings, kept as a small JSON file in the user's Application Data.
/// </summary>
/// <remarks>
/// Deserialization builds the object through the parameterless constructor. Any property
/// missing from a stored file therefore keeps the initializer value shown here, as on first
/// run.
/// </remarks>
public sealed class AppState
{
    public int Version { get; set; } = 1;

    /// <summary>
    ///   Every calendar source: the local one plus each synced one.
    /// </summary>
    public List<AccountSettings> Accounts { get; set; } = [];

    /// <summary>
    /// Saved as the enum member's name. An unknown name makes the whole settings file fail to load,
    /// so it is set aside as .bak and defaults apply.
    /// </summary>
    public CalendarViewMode ViewMode { get; set; } = CalendarViewMode.Week;

    /// <summary>Collapse the navigation sidebar.</summary>
    public bool NavCollapsed { get; set; }

    /// <summary>
    ///   The first day of the week.
    /// </summary>
    public WeekStartSetting WeekStart { get; set; }

    /// <summary>Reminder lead time for events that expose no alarm themselves; <c>null</c> = none.</summary>
    public int? DefaultAlertMinutes { get; set; }

    /// <summary>
    ///   Check for a newer version.
    /// </summary>
    public bool CheckForUpdates { get; set; } = true;

    /// <summary>
    ///   Calendar names flagged off in the Calendars view.
    /// </summary>
    public List<string> HiddenCalendars { get; set; } = [];

    /// <summary>Name of the calendar new events go to.</summary>
    public string? DefaultCalendar { get; set; }

    /// <summary>UTC instant through which alarm notifications have been delivered.</summary>
    public DateTime? LastAlarmCheckUtc { get; set; }

    /// <summary>First visible hour of the day view.</summary>
    public int DayStartHour { get; set; } = 8;

    /// <summary>Default duration for new events, in minutes.</summary>
    public int DefaultDurationMinutes { get; set; } = 60;

    /// <summary>Auto-sync interval in minutes; <c>0</c> = manual only.</summary>
    public int SyncIntervalMinutes { get; set; } = 15;

    /// <summary>Show &amp; evaluate reminders.</summary>
    public bool ShowAlerts { get; set; } = true;
}
