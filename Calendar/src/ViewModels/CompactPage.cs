namespace Calendar.ViewModels;

/// <summary>Which column the compact layout is showing.</summary>
public enum CompactPage
{
    Calendars,   // the calendar/account tree
    View,        // calendar week/month or to-do list
    Event        // selected event or to-do detail
}
