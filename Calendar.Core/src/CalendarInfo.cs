namespace Calendar.Core;

/// <summary>A single calendar (collection) belonging to an account, with its cached resources.</summary>
public sealed class CalendarInfo
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "Calendar";

    public string Color { get; set; } = CalendarColors.Default;

    /// <summary>
    /// CalDAV ctag. When unchanged since the last sync the collection has not been written, so its
    /// members are not listed again. Null before the first sync or after a server that does not
    /// report one.
    /// </summary>
    public string? CTag { get; set; }

    /// <summary>True when the calendar can't be written to: a subscription, or a synced calendar the server marks read-only.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Each entry keeps the resource text unparsed, so it can be written back unchanged.
    /// </summary>
    public List<StoredResource> Resources { get; set; } = [];

    public bool LocalAppearance { get; set; }

    /// <summary>
    /// True when the colour was set here rather than inherited from the service. Synced values can
    /// come back on every download, so a colour already chosen in the picker would be overwritten.
    /// </summary>
    public bool LocalColor { get; set; }

    /// <summary>
    /// True when this calendar is where events created without choosing one are filed.
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Sort position among the account's calendars.
    /// </summary>
    public int Order { get; set; }
}

/// <summary>A raw .ics resource together with its href and ETag, mirroring what the server holds.</summary>
public sealed class StoredResource
{
    public string Href { get; set; } = string.Empty;

    public string Ics { get; set; } = string.Empty;

    public string? ETag { get; set; }
}

/// <summary>Everything synchronized for an account.</summary>
public sealed class AccountData
{
    public List<CalendarInfo> Calendars { get; set; } = [];

    public DateTime? LastSyncUtc { get; set; }

    /// <summary>
    /// Conditional-request validators for an Internet subscription feed.
    /// CalDAV uses per-calendar ctags instead.
    /// </summary>
    public string? ETag { get; set; }

    public string? LastModified { get; set; }
}
