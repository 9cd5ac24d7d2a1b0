/*
 * Mirrors the main view model's persisted settings into selectable option lists for the settings
 * dialog, and writes each change straight back. The constructor reads the current values from the
 * main view model's `State` and picks the matching option objects, falling back to fixed defaults.
 * It assigns the backing fields directly, so the change hooks below do not fire and nothing is
 * saved while the dialog opens. After that, each property change copies its value into `State` and
 * calls `Changed`. The account commands delegate to the main view model and then reselect an
 * account.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Calendar.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calendar.ViewModels
{
    /// <summary>
    /// Backing state for the settings dialog: the account list and the calendar,
    /// event and notification preferences.
    /// </summary>
    public sealed partial class SettingsViewModel : ObservableObject
    {
        private readonly MainWindowViewModel _main;

        public SettingsViewModel(MainWindowViewModel main)
        {
            _main = main;
            var s = main.State;
            _selectedAccount = main.Accounts.FirstOrDefault();
            _selectedPage = Pages[0];
            // A stored interval missing from the list, such as 20, falls back to `Intervals[2]`,
            // the 15-minute option. Likewise `Hours[8]` is 8 o'clock, `Durations[3]` is one hour
            // and `Alerts[0]` is "None".
            _syncInterval = Intervals.FirstOrDefault(i => i.Minutes == s.SyncIntervalMinutes)
                   ?? Intervals[2];
            // `First` throws if the stored week start matches none of the four options, because
            // there is no fallback here.
            _weekStart = WeekStarts.First(w => w.Value == s.WeekStart);
            _dayStart = Hours.FirstOrDefault(h => h.Hour == s.DayStartHour) ?? Hours[8];
            _defaultDuration = Durations.FirstOrDefault(d => d.Minutes == s.DefaultDurationMinutes)
                   ?? Durations[3];
            _defaultAlert = Alerts.FirstOrDefault(a => a.Minutes == s.DefaultAlertMinutes) ?? Alerts[0];
            _showAlerts = s.ShowAlerts;
            _defaultCalendar = main.DefaultCalendar();
        }

        public IReadOnlyList<string> Pages { get; } = ["General", "Accounts"];

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAccountsPage))]
        [NotifyPropertyChangedFor(nameof(IsGeneralPage))]
        private string _selectedPage;

        /// <summary>
        /// These compare against the literal strings in `Pages`, so renaming a page requires
        /// changing both places.
        /// </summary>
        public bool IsAccountsPage => SelectedPage == "Accounts";
        public bool IsGeneralPage => SelectedPage == "General";

        public ObservableCollection<AccountViewModel> Accounts => _main.Accounts;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditAccountCommand), nameof(RemoveAccountCommand), nameof(MoveUpCommand), nameof(MoveDownCommand))]
        private AccountViewModel? _selectedAccount;

        /// <summary>
        /// Local accounts cannot be edited or removed, but they can still be reordered under
        /// `HasAccount`.
        /// </summary>
        private bool CanChangeAccount => SelectedAccount is { IsLocal: false };
        private bool HasAccount => SelectedAccount is not null;

        [RelayCommand]
        private async Task AddAccount()
        {
            await _main.AddAccountCommand.ExecuteAsync(null);
            // Selects whichever account ends up last after the main command finishes, or null if
            // the list is empty.
            SelectedAccount = Accounts.LastOrDefault();
        }

        [RelayCommand]
        private async Task AddSubscription()
        {
            await _main.AddSubscriptionCommand.ExecuteAsync(null);
            SelectedAccount = Accounts.LastOrDefault();
        }

        [RelayCommand(CanExecute = nameof(CanChangeAccount))]
        private async Task EditAccount()
        {
            // Guards against a null selection, because the command may be invoked directly.
            if (SelectedAccount is not { } account) return;
            await _main.EditAccountAsync(account);
            SelectedAccount = account;
        }

        [RelayCommand(CanExecute = nameof(CanChangeAccount))]
        private async Task RemoveAccount()
        {
            if (SelectedAccount is not { } account) return;
            await _main.RemoveAccountAsync(account);
            // The removed account is gone, so the selection moves to the first remaining account.
            // If the list is now empty it becomes null, which disables the edit, remove and move
            // commands.
            SelectedAccount = Accounts.FirstOrDefault();
        }

        [RelayCommand(CanExecute = nameof(HasAccount))]
        private void MoveUp()
        {
            if (SelectedAccount is not { } account) return;
            // The offset is relative, so -1 moves one place toward the top and 1 moves one place
            // toward the bottom.
            _main.MoveAccount(account, -1);
            SelectedAccount = account;
        }

        [RelayCommand(CanExecute = nameof(HasAccount))]
        private void MoveDown()
        {
            if (SelectedAccount is not { } account) return;
            _main.MoveAccount(account, 1);
            SelectedAccount = account;
        }

        public IReadOnlyList<WeekStartOption> WeekStarts { get; } =
        [
            new(WeekStartSetting.System,
                $"System setting ({CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek)})"),
            new(WeekStartSetting.Sunday, "Sunday"),
            new(WeekStartSetting.Monday, "Monday"),
            new(WeekStartSetting.Saturday, "Saturday"),
        ];

        public IReadOnlyList<HourOption> Hours { get; } =
            Enumerable.Range(0, 24).Select(h => new HourOption(h, Fmt.Hour(h))).ToList();

        public IReadOnlyList<IntervalOption> Durations { get; } =
        [
            new(15, "15 minutes"), new(30, "30 minutes"), new(45, "45 minutes"),
            new(60, "1 hour"), new(90, "1½ hours"), new(120, "2 hours"),
        ];

        public IReadOnlyList<AlertDefaultOption> Alerts { get; } =
        [
            new(null, "None"), new(0, "At time of event"), new(5, "5 minutes before"),
            new(10, "10 minutes before"), new(15, "15 minutes before"),
            new(30, "30 minutes before"), new(60, "1 hour before"),
        ];

        /// <summary>
        /// Each read asks the main view model again and returns a new list.
        /// </summary>
        public IReadOnlyList<CalendarViewModel> WritableCalendars =>
            _main.WritableCalendars().ToList();

        [ObservableProperty]
        private WeekStartOption _weekStart;

        [ObservableProperty]
        private HourOption _dayStart;

        [ObservableProperty]
        private IntervalOption _defaultDuration;

        [ObservableProperty]
        private AlertDefaultOption _defaultAlert;

        [ObservableProperty]
        private bool _showAlerts;

        [ObservableProperty]
        private CalendarViewModel? _defaultCalendar;

        public IReadOnlyList<IntervalOption> Intervals { get; } =
        [
            new(5, "Every 5 minutes"),
            new(10, "Every 10 minutes"),
            new(15, "Every 15 minutes"),
            new(30, "Every 30 minutes"),
            new(60, "Every hour"),
            new(0, "Manually"),
        ];

        [ObservableProperty]
        private IntervalOption _syncInterval;

        partial void OnWeekStartChanged(WeekStartOption value)
        {
            _main.State.WeekStart = value.Value;
            Changed();
        }

        partial void OnDayStartChanged(HourOption value)
        {
            _main.State.DayStartHour = value.Hour;
            Changed();
        }

        partial void OnDefaultDurationChanged(IntervalOption value)
        {
            _main.State.DefaultDurationMinutes = value.Minutes;
            Changed();
        }

        partial void OnDefaultAlertChanged(AlertDefaultOption value)
        {
            _main.State.DefaultAlertMinutes = value.Minutes;
            Changed();
        }

        partial void OnShowAlertsChanged(bool value)
        {
            _main.State.ShowAlerts = value;
            Changed();
        }

        partial void OnDefaultCalendarChanged(CalendarViewModel? value)
        {
            // Clearing the selection leaves the stored default calendar unchanged and saves
            // nothing.
            if (value is null) return;
            _main.State.DefaultCalendar = value.Key;
            Changed();
        }

        partial void OnSyncIntervalChanged(IntervalOption value)
        {
            // A value of 0 is the "Manually" option. The new interval is applied before the save
            // in `Changed`.
            _main.State.SyncIntervalMinutes = value.Minutes;
            _main.ApplySyncInterval();
            Changed();
        }

        /// <summary>
        /// Saves the settings, rebuilds the views and reports the change.
        /// </summary>
        private void Changed()
        {
            // `State` is saved first, then the views are rebuilt from it, and only then are
            // listeners told that settings changed.
            _main.SaveNow();
            _main.Rebuild();
            _main.SettingsChanged();
        }
    }
}
