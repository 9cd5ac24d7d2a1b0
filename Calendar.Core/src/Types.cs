namespace Calendar.Core;

/// <summary>How a calendar is fetched. The kind decides which client writes to it.</summary>
public enum AccountKind { Local, CalDav, Subscription, Google, Microsoft, Exchange }

/// <summary>A participant's answer to an invitation. Mirrors iCalendar PARTSTAT.</summary>
public enum AttendeeStatus { NeedsAction, Accepted, Declined, Tentative, Delegated }

/// <summary>Which slice of the calendar is on screen.</summary>
public enum CalendarViewMode { Day, Week, Month, Year }

/// <summary>Which day a week begins on.</summary>
public enum WeekStartSetting { System, Sunday, Monday, Saturday }

/// <summary>How far a change reaches. One event, this one and the ones after it, or all of them.</summary>
public enum EditScope { ThisEvent, FutureEvents, AllEvents }

/// <summary>What happened to an event that was deleted.</summary>
public enum DeleteOutcome
{
    /// <summary>The resource changed.</summary>
    Changed,
    /// <summary>The whole resource is gone.</summary>
    DeleteResource,
}
