using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calendar.ViewModels;

/// <summary>
/// The account kinds offered when linking an account; Other follows the named services.
/// </summary>
public enum AccountChoice { ICloud, Google, Microsoft, Exchange, Fastmail, Yahoo, Other }

/// <summary>Which column the compact layout is showing.</summary>
public enum CompactPage
{
    Calendars,   // the calendar/account tree
    View,        // calendar week/month or to-do list
    Event        // selected event or to-do detail
}
