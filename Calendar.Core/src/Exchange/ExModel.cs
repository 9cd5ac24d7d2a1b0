using System.Globalization;

namespace Calendar.Core.Exchange;

/// <summary>
/// One calendar item as Exchange (EWS) and Microsoft Graph describe it: the shape both services
/// share, so <see cref="ExConvert"/> maps to and from iCalendar once for both.
/// </summary>
public sealed class ExEvent
{
    public string Id { get; set; } = "";
    public string? ChangeKey { get; set; }
    public string? Uid { get; set; }
    /// <summary>The series an occurrence or exception belongs to (Graph names it on each instance).</summary>
    public string? MasterId { get; set; }
    public ExItemType Type { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string Location { get; set; } = "";
    public bool IsAllDay { get; set; }
    /// <summary>The zone Start and End are read in; the local zone is what every reader falls back to.</summary>
    public TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Local;
    /// <summary>Wall-clock time in <see cref="Zone"/>; for an all-day item, midnight of its first day.</summary>
    public DateTime Start { get; set; }
    /// <summary>Wall-clock time in <see cref="Zone"/>; for an all-day item, midnight after its last day.</summary>
    public DateTime End { get; set; }

    /// <summary>
    /// Computed, not stored, so a change of Start or Zone can never leave a stale instant behind.
    /// All-day items count from midnight in their zone, which is how both services store them.
    /// </summary>
    public DateTime StartUtc => ICal.TimeZones.ToUtc(Start, Zone);
    public DateTime EndUtc => ICal.TimeZones.ToUtc(End, Zone);

    public bool ReminderOn { get; set; }
    /// <summary>Fifteen minutes, the services' own default, until a reply says otherwise.</summary>
    public int ReminderMinutes { get; set; } = 15;
    /// <summary>Graph's spelling ("free", "tentative", "busy", "oof", "workingElsewhere").</summary>
    public string ShowAs { get; set; } = "busy";
    public bool IsFree => ShowAs.Equals("free", StringComparison.OrdinalIgnoreCase);
    public bool IsCancelled { get; set; }
    /// <summary>The slot an occurrence or exception fills in its series; null for anything else.</summary>
    public DateTime? OriginalStartUtc { get; set; }
    public ExRecurrence? Recurrence { get; set; }
    public Attendee? Organizer { get; set; }
    public List<Attendee> Attendees { get; } = [];
}

/// <summary>A series' pattern and range, in the terms both services use.</summary>
public sealed record ExRecurrence
{
    public ExPattern Pattern { get; init; }
    public int Interval { get; init; } = 1;
    public IReadOnlyList<DayOfWeek> Days { get; init; } = [];
    public int DayOfMonth { get; init; }
    /// <summary>1 to 12; 0 when the pattern has none.</summary>
    public int Month { get; init; }
    public ExWeekIndex Index { get; init; } = ExWeekIndex.First;
    public DayOfWeek FirstDayOfWeek { get; init; }
    public DateOnly StartDate { get; init; }
    public DateOnly? EndDate { get; init; }
    public int? Count { get; init; }

    /// <summary>
    /// Only the fields the pattern uses, so a leftover value in a field the pattern ignores (a
    /// month on a weekly rule, say) is not taken for a change. Days are sorted because their order
    /// means nothing, and a positive count hides the end date just as the writers do.
    /// </summary>
    public string Key
    {
        get
        {
            string days = string.Join(",", Days.Distinct().Order());
            string pattern = Pattern switch
            {
                ExPattern.Daily => "",
                ExPattern.Weekly => $"{days};{FirstDayOfWeek}",
                ExPattern.AbsoluteMonthly => $"{DayOfMonth}",
                ExPattern.RelativeMonthly => $"{days};{Index}",
                ExPattern.AbsoluteYearly => $"{DayOfMonth};{Month}",
                _ => $"{days};{Index};{Month}",
            };
            string range = Count is > 0 ? $"count {Count}"
                : EndDate is { } end ? "until " + end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : "no end";
            return $"{Pattern}/{Interval}/{pattern}/{StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}/{range}";
        }
    }
}

/// <summary>What to write for one save: the master with the fields that changed, then each occurrence.</summary>
public sealed record ExWritePlan(ExEvent Master, ExFields MasterChanges,
    IReadOnlyList<ExInstanceChange> Changes, IReadOnlyList<ExInstanceDelete> Deletes);

/// <summary>
/// An occurrence to change. KnownId is the service's id for it when a stored copy carried one;
/// otherwise the occurrence is looked up by its original start.
/// </summary>
public sealed record ExInstanceChange(DateTime OriginalStartUtc, string? KnownId, ExEvent Event, ExFields Changes);

/// <summary>An occurrence to delete, found the same way as <see cref="ExInstanceChange"/>.</summary>
public sealed record ExInstanceDelete(DateTime OriginalStartUtc, string? KnownId);
