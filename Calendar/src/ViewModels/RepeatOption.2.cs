namespace Calendar.ViewModels;

/// <summary>The recurrence presets offered by the event editor.</summary>
public enum RepeatKind
{
    /// <summary>
    /// Custom covers rules outside the listed presets.
    /// </summary>
    Never, Daily, Weekdays, Weekly, Biweekly, Monthly, Yearly, Custom,
}

/// <summary>How a repeating event comes to an end.</summary>
public enum RepeatEndKind
{
    /// <summary>
    /// AfterCount ends after a set number of occurrences.
    /// </summary>
    Never, OnDate, AfterCount,
}
