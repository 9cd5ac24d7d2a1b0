namespace Calendar.Views;

/// <summary>How an event block is drawn on the calendar surface.</summary>
public enum EventBlockStyle
{
    /// <summary>
    /// Block spans its start-to-end time range.
    /// </summary>
    Timed,

    Bar,

    Dot,
}
