namespace Calendar.ViewModels;

/// <summary>Which column the compact layout is showing.</summary>
public enum CompactPage
{
    Calendars,   // the calendar/account tree
    View,        // the calendar view (day, week, month or year)
    Event        // the selected event's details
}
