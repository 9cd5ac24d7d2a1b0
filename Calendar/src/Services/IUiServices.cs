/*
 * Collects the user-interface operations that view-models use into one contract; every member
 * except ShowReminder and IsDarkTheme returns a task for callers to await.
 */
using Calendar.ViewModels;

namespace Calendar.Services;

/// <summary>
/// The user-interface operations the view-models rely on: dialogs, pickers,
/// reminders and opening links.
/// </summary>
public interface IUiServices
{
    /// <summary>
    /// Because the buttons are a params array, callers can list the labels inline, or pass none at
    /// all.
    /// </summary>
    Task<string> AskAsync(string title, string message, params string[] buttons);

    Task<string> PickCalendarFileAsync();

    Task<bool> EditAccountAsync(AccountEditorViewModel editor);

    Task ShowSettingsAsync(SettingsViewModel settings);

    /// <summary>
    /// The result type is nullable, so callers must check for null before they use the result.
    /// </summary>
    Task<CalendarInfoResult?> EditCalendarAsync(string title, string name, string color,
        IReadOnlyList<AccountViewModel> accounts, AccountViewModel account);

    Task<CalendarViewModel> ChooseCalendarAsync(string title, string message,
        IReadOnlyList<CalendarViewModel> calendars, CalendarViewModel selected);

    void ShowReminder(OccurrenceViewModel occurrence, MainWindowViewModel main);

    Task OpenUrlAsync(Uri uri);

    bool IsDarkTheme { get; }
}
