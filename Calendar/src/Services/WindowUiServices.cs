/*
 * Provides the app's desktop Avalonia dialogs: message boxes, a calendar-file picker and modal
 * editor windows. Most dialogs are owned by whichever application window is active, skipping the
 * reminder window, and fall back to the window given to the constructor. Settings, reminders and
 * URL launches use that constructor window directly. Editor windows take their view model as
 * DataContext and are sized against their owner before they are shown.
 */
namespace Calendar.Services;

using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Calendar.ViewModels;
using Calendar.Views;

using AvaloniaApplication = Avalonia.Application;

/// <summary>Desktop UI services: dialogs hosted by the main window.</summary>
public sealed class WindowUiServices : IUiServices
{
    /// <summary>
    /// Fallback owner for dialogs and the fixed owner for settings, reminders and URL launches.
    /// </summary>
    private Avalonia.Controls.Window window;

    /// <summary>Initializes services for the given window.</summary>
    public WindowUiServices(Avalonia.Controls.Window window)
    {
        this.window = window;
    }

    /// <inheritdoc />
    public bool IsDarkTheme => AvaloniaApplication.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <inheritdoc />
    public async Task<string> AskAsync(string title, string message, params string[] buttons)
    {
        return await RedCedar.UI.MessageDialog.ShowAsync(ActiveWindow(), title, message, buttons);
    }

    /// <summary>The application's active window, falling back to the designated one.</summary>
    private Avalonia.Controls.Window ActiveWindow()
    {
        // Without a classic desktop lifetime there is no window list to search, so the designated
        // window is used.
        if (AvaloniaApplication.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // A dialog never opens over the reminder window.
            return lifetime.Windows.FirstOrDefault(w =>
                w.IsActive && w is not ReminderWindow)
                ?? this.window;
        }

        return this.window;
    }

    /// <inheritdoc />
    public async Task<string> PickCalendarFileAsync()
    {
        var provider = this.ActiveWindow().StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = "Import events",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Calendar files")
                {
                    // The picker also offers the All filter, so these patterns suggest calendar
                    // files but do not limit the choice.
                    Patterns = ["*.ics", "*.ical", "*.ifb", "*.icalendar"],
                    MimeTypes = ["text/calendar"],
                    AppleUniformTypeIdentifiers = ["com.apple.ical.ics"],
                },
                FilePickerFileTypes.All,
            ],
        };

        var files = await provider.OpenFilePickerAsync(options);
        // Stays null when the picker is cancelled or no chosen item maps to a local file path.
        string? path = null;
        foreach (var file in files)
        {
            // The ??= keeps the first local path found, while every returned item is still
            // disposed.
            path ??= file.TryGetLocalPath();
            file.Dispose();
        }

        return path;
    }

    /// <inheritdoc />
    public async Task<bool> EditAccountAsync(AccountEditorViewModel editor)
    {
        var window = new AccountEditorWindow { DataContext = editor };
        RedCedar.UI.DialogFit.Apply(window, this.ActiveWindow());
        // The view model closes the dialog through this delegate, and the bool it passes becomes
        // the value returned by ShowDialog.
        editor.Close = saved => window.Close(saved);
        // Link requests from the editor are launched through the designated window by
        // OpenUrlAsync.
        editor.OpenUrlRequested += uri => this.OpenUrlAsync(uri);
        return await window.ShowDialog<bool>(this.ActiveWindow());
    }

    /// <inheritdoc />
    public async Task ShowSettingsAsync(SettingsViewModel settings)
    {
        var window = new SettingsWindow { DataContext = settings };
        // Unlike the other dialogs, settings is sized against and owned by the designated window,
        // not the active one.
        RedCedar.UI.DialogFit.Apply(window, this.window);
        await window.ShowDialog(this.window);
    }

    /// <inheritdoc />
    public Task<CalendarInfoResult?> EditCalendarAsync(string title, string name, string color, IReadOnlyList<AccountViewModel> accounts, AccountViewModel? account)
    {
        return CalendarInfoDialog.ShowAsync(this.ActiveWindow(), title, name, color, accounts, account);
    }

    /// <inheritdoc />
    public Task<CalendarViewModel?> ChooseCalendarAsync(string title, string message, IReadOnlyList<CalendarViewModel> calendars, CalendarViewModel? selected)
    {
        return CalendarInfoDialog.ChooseAsync(this.ActiveWindow(), title, message, calendars, selected);
    }

    /// <inheritdoc />
    public void ShowReminder(OccurrenceViewModel occurrence, MainWindowViewModel main)
    {
        // Reminder windows are skipped by ActiveWindow, so later dialogs are never parented to
        // them.
        ReminderWindow.Show(this.window, occurrence, main);
    }

    /// <inheritdoc />
    public async Task OpenUrlAsync(Uri uri)
    {
        await this.window.Launcher.LaunchUriAsync(uri);
    }
}
