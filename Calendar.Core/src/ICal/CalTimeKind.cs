namespace Calendar.Core.ICal;

/// <summary>How a date-time is anchored. The only distinction that survives a round trip.</summary>
public enum CalTimeKind
{
    /// <summary>A whole day (VALUE=DATE). Never carries a UTC marker.</summary>
    Date,
    /// <summary>Has no time zone; means "the same wall clock time wherever the viewer is".</summary>
    Floating,
    /// <summary>Ends in Z.</summary>
    Utc,
    /// <summary>Carries a TZID, named against the calendar's own VTIMEZONE components.</summary>
    Zoned
}
