namespace Calendar.ViewModels;

/// <summary>
/// The recurrence presets offered by the event editor; Custom covers rules outside the listed presets.
/// </summary>
public enum RepeatKind
{
    Never, Daily, Weekdays, Weekly, Biweekly, Monthly, Yearly, Custom,
}

/// <summary>
/// How a repeating event comes to an end; AfterCount ends after a set number of occurrences.
/// </summary>
public enum RepeatEndKind
{
    Never, OnDate, AfterCount,
}
