namespace Calendar.Core.Exchange;

/// <summary>Which form an item takes.</summary>
public enum ExItemType { Single, Occurrence, Exception, Master }

/// <summary>
/// The kind of recurrence pattern, which decides which of the rule's fields (Days, DayOfMonth,
/// Month, Index) apply. The relative patterns pick a weekday occurrence such as "second Tuesday";
/// the absolute ones pick a day number.
/// </summary>
public enum ExPattern
{
    Daily, Weekly, AbsoluteMonthly, RelativeMonthly, AbsoluteYearly, RelativeYearly,
}

/// <summary>The occurrence within the month, for a relative monthly or yearly rule.</summary>
public enum ExWeekIndex { First = 1, Second = 2, Third = 3, Fourth = 4, Last = -1 }

/// <summary>
/// Which fields of an item a change touches. Each field has its own bit so changes combine; for
/// example, Subject | Times is 9.
/// </summary>
[Flags]
public enum ExFields
{
    None       = 0,
    Subject    = 1 << 0,
    Body       = 1 << 1,
    Location   = 1 << 2,
    Times      = 1 << 3,
    Reminder   = 1 << 4,
    ShowAs     = 1 << 5,
    Recurrence = 1 << 6,
    All        = Subject | Body | Location | Times | Reminder | ShowAs | Recurrence,
}
