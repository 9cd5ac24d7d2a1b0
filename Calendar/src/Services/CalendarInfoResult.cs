namespace Calendar.Services;

/// <summary>
/// The Calendar Info dialog's answer: the name, colour and account chosen for a new or edited
/// calendar.
/// </summary>
public readonly record struct CalendarInfoResult(string Name, string Color, Calendar.ViewModels.AccountViewModel Account);
