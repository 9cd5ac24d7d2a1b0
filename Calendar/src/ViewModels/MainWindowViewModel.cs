/*
 * Acts as the main window's view model for a calendar app: it loads the saved app state, builds
 * one account view model per saved account, and keeps the visible date range, the occurrences in
 * it and the inspector's editor in step. Rebuild is the central step: it expands each visible
 * calendar's events into occurrences for Range and replaces Days, Occurrences and, in year view,
 * BusyDays. Nearly every change calls it, including navigation, editing, sync, visibility and
 * account changes. Writes to an account first take that account's Gate semaphore, then persist
 * through SaveAccount, reload the calendar and rebuild. The constructor loads state and builds the
 * first view, StartAsync starts the clock and the first sync, and Shutdown stops both timers
 * before a final save.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calendar.Core;
using Calendar.Core.Accounts;
using Calendar.Core.ICal;
using Calendar.Services;
using RedCedar;
using RedCedar.Updates;
using RedCedar.UI;

namespace Calendar.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Loads the AppState once in the constructor, and later saves it along with each account's
    /// data.
    /// </summary>
    private readonly AppDataStore _store;
    /// <summary>
    /// The single live AppState. SaveNow copies the current UI values into it before writing it
    /// out.
    /// </summary>
    private readonly AppState _state;
    private readonly CalendarAccountFactory _factory;
    private readonly IUiServices _ui;
    /// <summary>
    /// Fires SyncAllAsync every SyncIntervalMinutes. ApplySyncInterval leaves it stopped when that
    /// setting is zero or less.
    /// </summary>
    private readonly DispatcherTimer _syncTimer;
    /// <summary>
    /// Ticks every 20 seconds once StartAsync runs. It drives the day rollover, NowTicked and
    /// reminder checks.
    /// </summary>
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// The UTC start of the next reminder window. It is persisted as LastAlarmCheckUtc so the next
    /// launch can pick up from it.
    /// </summary>
    private DateTime _lastReminderCheck;
    /// <summary>
    /// The date the clock last saw. Tick compares it with DateTime.Today to notice midnight.
    /// </summary>
    private DateTime _today;
    /// <summary>
    /// Stops SyncAllAsync runs from overlapping. SyncShowingProgressAsync also restores IsBusy from
    /// it.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// Kept in the same order as _state.Accounts; MoveAccount reorders both lists together.
    /// </summary>
    public ObservableCollection<AccountViewModel> Accounts { get; } = new();

    /// <summary>
    /// Its generated change handler also raises ShowsNav (see OnIsNavCollapsedChanged).
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CalendarMargin))]
    private bool _isNavCollapsed;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Each change rebuilds the grid and saves the state, through OnViewModeChanged.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDayView), nameof(IsWeekView), nameof(IsMonthView), nameof(IsYearView), nameof(IsTimeGrid))]
    private CalendarViewMode _viewMode;
    /// <summary>
    /// Each change moves MiniMonth to this date's month and rebuilds. Callers pass midnight values,
    /// which the Today and Tomorrow comparisons in Subtitle rely on.
    /// </summary>
    [ObservableProperty] private DateTime _selectedDate;
    /// <summary>
    /// The first day of the month shown in the mini calendar. MiniPrevious and MiniNext move it
    /// alone, until SelectedDate changes again.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(MiniMonthTitle))]
    private DateTime _miniMonth;

    /// <summary>
    /// Days, Occurrences and BusyDays are replaced with new instances by Rebuild, never mutated in
    /// place.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<DateTime> _days = Array.Empty<DateTime>();
    [ObservableProperty] private IReadOnlyList<OccurrenceViewModel> _occurrences = Array.Empty<OccurrenceViewModel>();
    [ObservableProperty] private IReadOnlySet<DateTime> _busyDays = new HashSet<DateTime>();

    /// <summary>
    /// The change handler moves the IsSelected flag from the old occurrence to the new one.
    /// </summary>
    [ObservableProperty] private OccurrenceViewModel? _selectedOccurrence;
    /// <summary>
    /// A non-null editor means the inspector is open.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsInspectorOpen))]
    private EventEditorViewModel? _editor;

    public const double CompactWidth = 720;

    /// <summary>
    /// Each layout keeps its own view mode. OnIsCompactChanged swaps between these two when the
    /// layout changes.
    /// </summary>
    private CalendarViewMode _wideViewMode;
    private CalendarViewMode _compactViewMode;
    /// <summary>
    /// Toggling this swaps the view mode (OnIsCompactChanged) and re-raises every layout property
    /// that depends on it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowsNav), nameof(ShowsCalendar), nameof(ShowsInspector), nameof(ShowsBack), nameof(ShowsSearch), nameof(CalendarMargin), nameof(InspectorMargin), nameof(InspectorWidth), nameof(ShowsSubtitle))]
    private bool _isCompact;

    /// <summary>
    /// Each change reruns the search through OnSearchTextChanged.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsSearching))] private string _searchText = string.Empty;
    [ObservableProperty] private IReadOnlyList<SearchResultViewModel> _searchResults = Array.Empty<SearchResultViewModel>();
    [ObservableProperty] private string _searchSummary = string.Empty;

    /// <summary>
    /// Keys of the reminders already shown in this run, so overlapping windows never show one
    /// twice. The set is not persisted.
    /// </summary>
    private readonly HashSet<string> _shownReminders = new();

    /// <summary>
    /// The one page the compact layout shows at a time. The wide layout ignores it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNav), nameof(ShowsCalendar), nameof(ShowsInspector), nameof(ShowsBack), nameof(ShowsSearch), nameof(BackLabel))]
    private CompactPage _page = CompactPage.View;
    /// <summary>
    /// Makes OpenItemsAsync batches run one at a time instead of interleaving their dialogs.
    /// </summary>
    private readonly SemaphoreSlim _opening = new(1, 1);

    public MainWindowViewModel(AppDataStore store, CalendarAccountFactory factory, IUiServices ui, UpdateService? updates = null, Action? close = null)
    {
        _store = store;
        _factory = factory;
        _ui = ui;
        // The state is loaded before anything below reads _state.
        _state = store.Load();
        // The updater reads and writes CheckForUpdates on _state, saving on each write, and
        // reports through the status line. It falls back to an UpdateService with version "0.0.0"
        // and a no-op close action when none are given.
        Updates = new AppUpdates(
            updates ?? new UpdateService(CalendarApp.Updates, "0.0.0"),
            CalendarApp.Updates,
            () => _state.CheckForUpdates,
            value =>
            {
                _state.CheckForUpdates = value;
                SaveNow();
            },
            (title, message, buttons) => _ui.AskAsync(title, message, buttons),
            text => Status(text),
            close ?? (() => { }));
        Updates.Start();

        // These assign the backing fields directly, so the generated change handlers (Rebuild,
        // SaveNow) don't run before the accounts and timers exist.
        _viewMode = _state.ViewMode;
        _isNavCollapsed = _state.NavCollapsed;
        _selectedDate = DateTime.Today;
        _miniMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // The theme flag is static and is set before any occurrence view model is made.
        OccurrenceViewModel.DarkTheme = ui.IsDarkTheme;

        // Account view models are built in saved order, and each one reloads its calendars with
        // the saved hidden set.
        foreach (var settings in _state.Accounts)
            AddAccountViewModel(settings);

        _syncTimer = new DispatcherTimer();
        // A tick that comes while a sync is already running returns at once through the _syncing
        // check.
        _syncTimer.Tick += async (_, _) => await SyncAllAsync();
        ApplySyncInterval();

        // The clock is created here but only started by StartAsync.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _clock.Tick += (_, _) => Tick();
        // Alarms that came due while the app wasn't running fire now rather
        // than vanish: ask from the last check, but not older than 15 minutes,
        // so a long absence doesn't replay everything.
        var last = (_state.LastAlarmCheckUtc ?? DateTime.UtcNow).ToUniversalTime();
        // Example: a last check two hours ago gives a start 15 minutes ago, while one five minutes
        // ago is used as it is. With no saved value the start is now, so nothing is replayed.
        var fifteenMinutesAgo = DateTime.UtcNow.AddMinutes(-15);
        // The value is marked UTC because CheckReminders compares it against DateTime.UtcNow.
        _lastReminderCheck = DateTime.SpecifyKind(last > fifteenMinutesAgo ? last : fifteenMinutesAgo, DateTimeKind.Utc);

        // Set before the first Rebuild, so the first Tick only rebuilds if midnight has actually
        // passed.
        _today = DateTime.Today;
        Rebuild();
    }

    public AppState State => _state;

    /// <summary>Anything that starts timers or touches a server.</summary>
    public async Task StartAsync()
    {
        // The clock starts before the first sync, which the caller awaits.
        _clock.Start();
        await SyncAllAsync();
    }

    /// <summary>
    /// Copies the live view mode, sidebar state, reminder window and calendar visibility into
    /// _state, then writes it.
    /// </summary>
    public void SaveNow()
    {
        // In the compact layout this saves the wide layout's mode, not the compact one.
        _state.ViewMode = SavedViewMode;
        _state.NavCollapsed = IsNavCollapsed;
        _state.LastAlarmCheckUtc = _lastReminderCheck;
        // This takes the keys of hidden calendars now present, plus saved hidden keys that no
        // present calendar has. Example: saved ["a","z"], present a (visible) and b (hidden),
        // gives ["b","z"].
        _state.HiddenCalendars = Accounts.SelectMany(a => a.Calendars)
            .Where(c => !c.IsVisible).Select(c => c.Key)
            .Concat(_state.HiddenCalendars.Where(k => !Accounts.SelectMany(a => a.Calendars).Any(c => c.Key == k)))
            .Distinct().ToList();
        // A failed write is only traced, and the app carries on with the state in memory.
        try { _store.Save(_state); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Trace.WriteLine($"Couldn't save settings: {e.Message}"); }
    }

    /// <summary>
    /// The timers stop first so no tick can sync or save after the final save.
    /// </summary>
    public void Shutdown()
    {
        _syncTimer.Stop();
        _clock.Stop();
        SaveNow();
    }

    public void ApplySyncInterval()
    {
        // Stopping first means a changed interval restarts its countdown.
        _syncTimer.Stop();
        if (_state.SyncIntervalMinutes > 0)
        {
            _syncTimer.Interval = TimeSpan.FromMinutes(_state.SyncIntervalMinutes);
            _syncTimer.Start();
        }
    }

    /// <summary>
    /// Rebuild and RunSearch make new occurrence view models, which are created after DarkTheme is
    /// set.
    /// </summary>
    public void ThemeChanged(bool dark)
    {
        OccurrenceViewModel.DarkTheme = dark;
        Rebuild();
        if (IsSearching) RunSearch();
    }

    [RelayCommand] private void ToggleNav() => IsNavCollapsed = !IsNavCollapsed;

    public AppUpdates Updates { get; }
    #region Status

    /// <summary>
    /// Every plain status call also clears the error flag.
    /// </summary>
    private void Status(string text, bool error = false)
    {
        StatusText = text;
        StatusIsError = error;
    }

    #endregion
    #region Navigation

    /// <summary>
    /// The setters only act on true, so radio-style bindings that uncheck one option don't change
    /// the mode.
    /// </summary>
    public bool IsDayView { get => ViewMode == CalendarViewMode.Day; set { if (value) ViewMode = CalendarViewMode.Day; } }
    public bool IsWeekView { get => ViewMode == CalendarViewMode.Week; set { if (value) ViewMode = CalendarViewMode.Week; } }
    public bool IsMonthView { get => ViewMode == CalendarViewMode.Month; set { if (value) ViewMode = CalendarViewMode.Month; } }
    public bool IsYearView { get => ViewMode == CalendarViewMode.Year; set { if (value) ViewMode = CalendarViewMode.Year; } }
    public bool IsTimeGrid => ViewMode is CalendarViewMode.Day or CalendarViewMode.Week;

    public string MiniMonthTitle => Fmt.MonthYear(MiniMonth);

    /// <summary>The span of the visible week, in week view only; other views
    /// mark nothing.</summary>
    public DateTime? WeekHighlightStart => ViewMode == CalendarViewMode.Week ? Range.Start : null;
    /// <summary>
    /// Rebuild raises both highlight properties, since they follow Range.
    /// </summary>
    public DateTime? WeekHighlightEnd => ViewMode == CalendarViewMode.Week ? Range.End : null;

    /// <summary>Content's breathing room, by layout and whether the sidebar
    /// shows.</summary>
    public Thickness CalendarMargin => IsCompact
        ? new Thickness(8)
        : IsNavCollapsed ? new Thickness(12) : new Thickness(0, 12, 12, 12);

    public DayOfWeek FirstDayOfWeek => Fmt.FirstDayOfWeek(_state.WeekStart);

    /// <summary>A settings change that doesn't itself pass through the main
    /// window: dependents re-read from here.</summary>
    public void SettingsChanged()
    {
        OnPropertyChanged(nameof(FirstDayOfWeek));
        OnPropertyChanged(nameof(DayStartHour));
        OnPropertyChanged(nameof(DefaultDurationMinutes));
    }

    /// <summary>Where the time grids start.</summary>
    public int DayStartHour => _state.DayStartHour;
    public int DefaultDurationMinutes => _state.DefaultDurationMinutes;

    /// <summary>
    /// A half-open span [Start, End): Rebuild lists days while d &lt; End. Day view gives
    /// SelectedDate to the next midnight, and year view gives 1 January to the next 1 January.
    /// </summary>
    public (DateTime Start, DateTime End) Range
    {
        get
        {
            switch (ViewMode)
            {
                case CalendarViewMode.Day:
                    return (SelectedDate, SelectedDate.AddDays(1));
                case CalendarViewMode.Week:
                {
                    var start = Fmt.StartOfWeek(SelectedDate, FirstDayOfWeek);
                    return (start, start.AddDays(7));
                }
                case CalendarViewMode.Month:
                    return MonthGridRange(SelectedDate);
                default:
                    // The default arm serves year view and any other mode.
                    return (new DateTime(SelectedDate.Year, 1, 1), new DateTime(SelectedDate.Year + 1, 1, 1));
            }
        }
    }

    /// <summary>The month grid covers whole weeks: from the week of the month's
    /// first day to the end of the week of its last day.</summary>
    private (DateTime Start, DateTime End) MonthGridRange(DateTime date)
    {
        var first = new DateTime(date.Year, date.Month, 1);
        var start = Fmt.StartOfWeek(first, FirstDayOfWeek);
        var end = Fmt.StartOfWeek(first.AddMonths(1).AddDays(-1), FirstDayOfWeek).AddDays(7);
        return (start, end);
    }

    /// <summary>
    /// Range.End.AddDays(-1) is the last visible day. A week crossing a month shows an abbreviated
    /// start month and the end's month and year, and one crossing a year shows both months with
    /// their years.
    /// </summary>
    public string Title => ViewMode switch
    {
        CalendarViewMode.Day => Fmt.DayTitle(SelectedDate),
        CalendarViewMode.Year => SelectedDate.Year.ToString(),
        CalendarViewMode.Week when Range.Start.Month != Range.End.AddDays(-1).Month =>
            Range.Start.Year != Range.End.AddDays(-1).Year
                ? $"{Fmt.MonthYear(Range.Start)} – {Fmt.MonthYear(Range.End.AddDays(-1))}"
                : $"{System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(Range.Start.Month)} – {Fmt.MonthYear(Range.End.AddDays(-1))}",
        _ => Fmt.MonthYear(SelectedDate)
    };

    /// <summary>
    /// Day view labels today, tomorrow and yesterday relative to DateTime.Today. Week view numbers
    /// the week by its fourth day, Range.Start plus 3.
    /// </summary>
    public string Subtitle => ViewMode switch
    {
        CalendarViewMode.Day => SelectedDate == DateTime.Today
            ? $"Today · {Fmt.DayName(SelectedDate)}"
            : SelectedDate == DateTime.Today.AddDays(1)
                ? $"Tomorrow · {Fmt.DayName(SelectedDate)}"
                : SelectedDate == DateTime.Today.AddDays(-1)
                    ? $"Yesterday · {Fmt.DayName(SelectedDate)}"
                    : Fmt.DayName(SelectedDate),
        CalendarViewMode.Week => Fmt.WeekNumber(Range.Start.AddDays(3)),
        _ => string.Empty
    };

    public bool HasSubtitle => Subtitle.Length > 0;

    /// <summary>
    /// This also asks the view to scroll to the current time.
    /// </summary>
    [RelayCommand] private void Today()
    {
        SelectedDate = DateTime.Today;
        ScrollToNowRequested?.Invoke();
    }

    [RelayCommand] private void Previous() => Step(-1);
    [RelayCommand] private void Next() => Step(1);

    /// <summary>
    /// Direction is -1 or 1 from the commands. Month view steps to the 1st of the adjacent month,
    /// so 31 January goes to 1 February. Year view uses AddYears, so 29 February becomes 28
    /// February.
    /// </summary>
    public void Step(int direction)
    {
        SelectedDate = ViewMode switch
        {
            CalendarViewMode.Day => SelectedDate.AddDays(direction),
            CalendarViewMode.Week => SelectedDate.AddDays(7 * direction),
            CalendarViewMode.Month => new DateTime(SelectedDate.Year, SelectedDate.Month, 1).AddMonths(direction),
            _ => SelectedDate.AddYears(direction)
        };
    }

    /// <summary>
    /// This only moves the mini calendar; the selection and the grid stay put.
    /// </summary>
    [RelayCommand] private void MiniPrevious() => MiniMonth = MiniMonth.AddMonths(-1);
    [RelayCommand] private void MiniNext() => MiniMonth = MiniMonth.AddMonths(1);

    [RelayCommand] private void ShowView(CalendarViewMode mode) => ViewMode = mode;

    /// <summary>
    /// Setting the date and then the mode each rebuild the grid. The time of day is dropped.
    /// </summary>
    public void ShowDay(DateTime date)
    {
        SelectedDate = date.Date;
        ViewMode = CalendarViewMode.Day;
    }

    public void ShowMonth(DateTime date)
    {
        SelectedDate = date.Date;
        ViewMode = CalendarViewMode.Month;
    }

    /// <summary>Selects a date without changing the view.</summary>
    public void SelectDate(DateTime date) => SelectedDate = date.Date;

    public event Action? ScrollToNowRequested;
    #endregion

    /// <summary>
    /// Evaluated afresh on each enumeration, so it always reflects the current visibility toggles.
    /// </summary>
    public IEnumerable<CalendarViewModel> VisibleCalendars
        => Accounts.SelectMany(a => a.Calendars).Where(c => c.IsVisible);

    /// <summary>
    /// Includes hidden calendars; only read-only ones are left out.
    /// </summary>
    public IEnumerable<CalendarViewModel> WritableCalendars()
        => Accounts.SelectMany(a => a.Calendars).Where(c => !c.IsReadOnly);

    #region Occurrences

    /// <summary>
    /// Recomputes everything shown for Range: the days, the occurrences (plus the preview of a new
    /// event being drafted), the selection, busy days in year view, the dependent titles and each
    /// calendar's IsDefault flag.
    /// </summary>
    public void Rebuild()
    {
        var (start, end) = Range;
        var days = new List<DateTime>();
        // Example: day view yields 1 date, week view 7 and year view 365 or 366.
        for (var d = start; d < end; d = d.AddDays(1)) days.Add(d);
        var vms = new List<OccurrenceViewModel>();
        foreach (var cal in VisibleCalendars)
            foreach (var resource in cal.Events)
            {
                // An event that fails to expand is traced and skipped, so one bad event can't
                // blank the whole grid.
                try
                {
                    foreach (var occurrence in resource.Occurrences(start, end, TimeZoneInfo.Local))
                        vms.Add(OccurrenceViewModel.From(occurrence, cal));
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException)
                { Trace.WriteLine($"Couldn't show {resource.Href}: {e.Message}"); }
            }
        // The one being created: drawn like any other, so the user sees where it
        // will land and can drag it.
        if (Editor is { IsNew: true } draft && draft.TryDraft(out var preview, out _))
            vms.Add(new OccurrenceViewModel(null, draft.Calendar, preview.Start, preview.End, preview.IsAllDay,
                string.IsNullOrWhiteSpace(preview.Title) ? "New Event" : preview.Title, preview.Location));
        // Sorted by start, and for equal starts the later end comes first. Example: 9:00–11:00
        // sorts before 9:00–10:00.
        vms.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : b.End.CompareTo(a.End));

        // The view models are all new, so the selection is carried over by key. If that occurrence
        // left the range, the selection clears.
        var selectedKey = SelectedOccurrence?.Key;
        Days = days;
        Occurrences = vms;
        SelectedOccurrence = selectedKey == null ? null : vms.FirstOrDefault(o => o.Key == selectedKey);

        // Busy days are only recomputed in year view; other views leave the last set in place.
        if (ViewMode == CalendarViewMode.Year)
        {
            var busy = new HashSet<DateTime>();
            foreach (var o in vms)
                // The walk starts at the year's first day for an event that began before it.
                for (var d = o.Start.Date < start ? start : o.Start.Date; d < o.End || d == o.Start.Date; d = d.AddDays(1))
                {
                    busy.Add(d);
                    // Stops once the walk is more than 400 days past the range start, bounding
                    // very long events.
                    if ((d - start).Days > 400) break;
                }
            BusyDays = busy;
        }

        // These computed properties depend on Range or today's date, so they are raised by hand
        // after each rebuild.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(WeekHighlightStart));
        OnPropertyChanged(nameof(WeekHighlightEnd));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(HasSubtitle));
        OnPropertyChanged(nameof(HasNoWritableCalendars));
        // The calendar rows' menus follow where new events go, which visibility and accounts change.
        var target = DefaultCalendar();
        foreach (var c in Accounts.SelectMany(a => a.Calendars)) c.IsDefault = c == target;
    }

    public bool HasNoWritableCalendars => !WritableCalendars().Any();

    /// <summary>
    /// Passed to each account's Reload as the visibility callback. It rebuilds, refreshes any
    /// search and persists the hidden set.
    /// </summary>
    private void OnCalendarVisibilityChanged(CalendarViewModel _)
    {
        Rebuild();
        if (IsSearching) RunSearch();
        SaveNow();
    }
    #endregion
    #region Inspector

    public bool IsInspectorOpen => Editor is not null;

    /// <summary>
    /// Raised at the end of BeginNewEventAsync, once the draft is showing.
    /// </summary>
    public event Action? FocusTitleRequested;

    /// <summary>Called when switching events (or closing the inspector). Offers
    /// to save, discard, or stay.</summary>
    private async Task<bool> ConfirmLeaveEditorAsync()
    {
        var editor = Editor;
        if (editor is null || !editor.IsDirty || editor.IsReadOnly) return true;
        // A new event nobody gave a title is abandoned without a word; one with
        // a title gets the full offer.
        if (editor.IsNew && string.IsNullOrWhiteSpace(editor.Title)) return true;
        var action = await _ui.AskAsync(
            editor.IsNew ? "Add this event?" : "Save your changes?",
            editor.IsNew ? "The new event hasn't been added to your calendar yet." : "You've changed this event but haven't saved it.",
            editor.IsNew ? "Add Event" : "Save", "Don't Save", "Cancel");
        if (action is null or "Cancel") return false;
        return action == "Don't Save" || await SaveEditorAsync(editor);
    }

    /// <summary>Selects an occurrence and opens it in the inspector.</summary>
    public async Task SelectOccurrenceAsync(OccurrenceViewModel occurrence)
    {
        if (occurrence is not null && ReferenceEquals(occurrence, SelectedOccurrence) && Editor is not null) return;
        if (occurrence is { IsDraft: true }) return;
        if (!await ConfirmLeaveEditorAsync()) return;
        // Recorded before Editor is replaced, because the rebuild below must remove the old
        // draft's preview.
        var newDraft = Editor?.IsNew == true;
        SelectedOccurrence = occurrence;
        // Only occurrences backed by a real Occurrence get an editor.
        Editor = occurrence?.Occurrence is { } o
            ? new EventEditorViewModel(this, occurrence, EventDraft.From(o), occurrence.Calendar)
            : null;
        // Leaving a new event's draft removes its preview from the grid.
        if (newDraft) Rebuild();
    }

    /// <summary>
    /// No confirmation here; the callers that need one run ConfirmLeaveEditorAsync first.
    /// </summary>
    public void CloseEditor()
    {
        var wasNew = Editor?.IsNew == true;
        Editor = null;
        SelectedOccurrence = null;
        // A draft lives only in the grid; losing it without removing the preview
        // would leave a ghost until the next change of anything else.
        if (wasNew) Rebuild();
    }

    /// <summary>Closes the inspector, unless leaving the editor is
    /// cancelled.</summary>
    public async Task DeselectAsync()
    {
        if (!await ConfirmLeaveEditorAsync()) return;
        CloseEditor();
    }
    #endregion
    #region Creating and editing events

    public async Task BeginNewEventAsync(DateTime start, DateTime end, bool allDay)
    {
        if (!await ConfirmLeaveEditorAsync()) return;
        // This is null only when every calendar is read-only.
        var target = DefaultCalendar();
        if (target is null)
        {
            await _ui.AskAsync("No calendar to add to",
                "All your calendars are read-only. Make a calendar (File → New Calendar) to add events to.", "OK");
            return;
        }
        // The alert setting in minutes becomes a negative offset: 10 gives −10 minutes, before the
        // start. All-day events get no alert.
        var draft = new EventDraft
        {
            Title = string.Empty,
            IsAllDay = allDay,
            Start = start,
            End = end,
            Alarms = allDay || _state.DefaultAlertMinutes is null
                ? new List<TimeSpan>()
                : new List<TimeSpan> { TimeSpan.FromMinutes(-_state.DefaultAlertMinutes.Value) }
        };
        // Cleared before the new editor opens, so Rebuild doesn't carry the old selection over.
        SelectedOccurrence = null;
        Editor = new EventEditorViewModel(this, null, draft, target);
        // Moving the draft (its time fields) rebuilds the grid, so the preview
        // follows the edit; the title alone doesn't need a rebuild.
        Editor.PropertyChanged += (_, e) =>
        {
            if (Editor is { IsNew: true } && e.PropertyName is nameof(EventEditorViewModel.StartDate)
                or nameof(EventEditorViewModel.EndDate) or nameof(EventEditorViewModel.IsAllDay)
                or nameof(EventEditorViewModel.Calendar)
                or nameof(EventEditorViewModel.StartTime) or nameof(EventEditorViewModel.EndTime))
                Rebuild();
        };
        // The rebuild draws the preview, which is then selected by its IsDraft flag.
        Rebuild();
        SelectedOccurrence = Occurrences.FirstOrDefault(o => o.IsDraft);
        // A start outside the visible range moves SelectedDate there, which rebuilds again so the
        // draft is visible.
        if (start.Date < Range.Start || start.Date >= Range.End) SelectedDate = start.Date;
        ShowEventPage();
        FocusTitleRequested?.Invoke();
    }

    [RelayCommand]
    private Task NewEvent()
    {
        // Today's new event starts at the next hour; another day's an hour
        // after the time grid's first hour.
        var day = ViewMode == CalendarViewMode.Week && SelectedDate < Range.Start ? Range.Start : SelectedDate;
        // Example: today at 14:37 gives 15:00. Another day with DayStartHour 8 gives 9:00, and the
        // hour is clamped to 0–23.
        var start = day == DateTime.Today
            ? DateTime.Today.AddHours(DateTime.Now.Hour + 1)
            : day.AddHours(Math.Clamp(_state.DayStartHour + 1, 0, 23));
        // At 23:xx today, Hour + 1 gives midnight of the next day. The start then falls back to
        // DayStartHour + 1 on the same day, capped at 22; with DayStartHour 8 that is 9:00.
        if (start.Date != day) start = day.AddHours(Math.Min(_state.DayStartHour + 1, 22));
        return BeginNewEventAsync(start, start.AddMinutes(_state.DefaultDurationMinutes), false);
    }

    /// <summary>
    /// Picks among writable calendars in this order: the saved default if visible, the saved
    /// default, the first visible one, then the first of any. It returns null only when none are
    /// writable.
    /// </summary>
    public CalendarViewModel? DefaultCalendar()
    {
        var writable = WritableCalendars().ToList();
        return writable.FirstOrDefault(c => c.Key == _state.DefaultCalendar && c.IsVisible)
               ?? writable.FirstOrDefault(c => c.Key == _state.DefaultCalendar)
               ?? writable.FirstOrDefault(c => c.IsVisible)
               ?? writable.FirstOrDefault();
    }

    [RelayCommand]
    private Task DeleteSelected()
    {
        var selected = SelectedOccurrence;
        // Draft previews and an empty selection are ignored here.
        return selected is { IsDraft: false } ? DeleteOccurrenceAsync(selected) : Task.CompletedTask;
    }

    public Task OpenUrlAsync(Uri uri) => _ui.OpenUrlAsync(uri);
    #endregion
    #region Search

    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);

    [RelayCommand] private void ClearSearch() => SearchText = string.Empty;

    /// <summary>Finds the events whose title, location, or notes contain the
    /// query, one occurrence each: the next within two years, otherwise the
    /// latest within the past five, grouped by date.</summary>
    private void RunSearch()
    {
        var query = SearchText.Trim();
        if (query.Length == 0) { SearchResults = Array.Empty<SearchResultViewModel>(); return; }

        var now = DateTime.Now;
        var found = new List<OccurrenceViewModel>();
        foreach (var cal in VisibleCalendars)
            foreach (var resource in cal.Events)
            {
                // A cheap check on the raw VEVENT components skips resources with no match before
                // any recurrence is expanded.
                if (!resource.Calendar.Components("VEVENT").Select(c => new CalendarEvent(c))
                        .Any(e => Matches(e, query))) continue;
                try
                {
                    // The next occurrence from today if there is one, otherwise the
                    // most recent past one.
                    var match = resource.Occurrences(now.Date, now.Date.AddYears(2), TimeZoneInfo.Local).Where(o => Matches(o.Event, query)).MinBy(o => o.Start)
                              ?? resource.Occurrences(now.Date.AddYears(-5), now.Date, TimeZoneInfo.Local).Where(o => Matches(o.Event, query)).MaxBy(o => o.Start);
                    if (match is { } occurrence) found.Add(OccurrenceViewModel.From(occurrence, cal));
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException) { }
                // Once 300 are found, the rest of this calendar's events are skipped.
                if (found.Count >= 300) break;
            }

        // The list is flattened: a heading row per date, then that date's items, in start order.
        var results = new List<SearchResultViewModel>();
        foreach (var day in found.OrderBy(o => o.Start).GroupBy(o => o.Start.Date))
        {
            results.Add(new SearchResultViewModel { Heading = day.Key == DateTime.Today ? "Today" : Fmt.LongDate(day.Key) });
            results.AddRange(day.Select(o => new SearchResultViewModel { Item = o }));
        }
        SearchResults = results;
        SearchSummary = found.Count switch { 0 => "No events found", 1 => "1 event", var n => $"{n} events" };
    }

    /// <summary>
    /// A case-insensitive substring match in the current culture, against the summary, location and
    /// description.
    /// </summary>
    internal static bool Matches(CalendarEvent e, string query)
        => e.Summary.Contains(query, StringComparison.CurrentCultureIgnoreCase)
           || e.Location.Contains(query, StringComparison.CurrentCultureIgnoreCase)
           || e.Description.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    public async Task OpenSearchResultAsync(OccurrenceViewModel result)
    {
        // Year view has no list to show it in; step back to day.
        if (ViewMode == CalendarViewMode.Year) ViewMode = CalendarViewMode.Day;
        SelectedDate = result.Start.Date;
        // The instance already in the grid is preferred so its highlight and scrolling apply; the
        // search copy is the fallback.
        var shown = Occurrences.FirstOrDefault(o => o.Key == result.Key) ?? result;
        await SelectOccurrenceAsync(shown);
        ScrollToOccurrenceRequested?.Invoke(shown);
    }

    public event Action<OccurrenceViewModel>? ScrollToOccurrenceRequested;

    private void Tick()
    {
        // At midnight a user who was looking at the old today follows it to the new today.
        if (DateTime.Today != _today)
        {
            if (SelectedDate == _today) SelectedDate = DateTime.Today;
            _today = DateTime.Today;
            Rebuild();
        }
        NowTicked?.Invoke();
        CheckReminders();
    }

    public event Action? NowTicked;

    /// <summary>
    /// Shows each alarm that came due in the window (since, now]. The window advances even when
    /// alerts are off, so turning them on later doesn't replay the alarms from the gap.
    /// </summary>
    private void CheckReminders()
    {
        var now = DateTime.UtcNow;
        var since = _lastReminderCheck;
        _lastReminderCheck = now;
        if (!_state.ShowAlerts) return;

        var localNow = DateTime.Now;
        foreach (var cal in VisibleCalendars)
            foreach (var resource in cal.Events)
            {
                // Resources with no VALARM in any VEVENT are skipped before their recurrences are
                // expanded.
                if (!resource.Calendar.Components("VEVENT").Any(e => e.Components("VALARM").Any())) continue;
                try
                {
                    // Occurrences are expanded from a day before now through Reminders.Lookahead
                    // ahead, and the due check then applies the window.
                    foreach (var due in Reminders.Due(
                        resource.Occurrences(localNow.AddDays(-1), localNow + Reminders.Lookahead, TimeZoneInfo.Local), since, now, TimeZoneInfo.Local))
                        if (_shownReminders.Add(due.Key))
                            _ui.ShowReminder(OccurrenceViewModel.From(due.Occurrence, cal), this);
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException)
                { }
            }
    }
    #endregion
    #region Event details (compact layout)

    /// <summary>Opens an event's detail page in the compact layout; the full
    /// window shows it beside the grid instead.</summary>
    public async Task ShowOccurrenceAsync(OccurrenceViewModel occurrence)
    {
        SelectedDate = occurrence.Start.Date;
        if (ViewMode == CalendarViewMode.Year) ViewMode = CalendarViewMode.Day;
        if (Occurrences.FirstOrDefault(o => o.Key == occurrence.Key) is { } shown)
        {
            await SelectOccurrenceAsync(shown);
            ScrollToOccurrenceRequested?.Invoke(shown);
            ShowEventPage();
        }
    }
    #endregion

    /// <summary>
    /// Built from the saved list rather than the live toggles, and rebuilt as a new set on each
    /// read.
    /// </summary>
    private ISet<string> Hidden => _state.HiddenCalendars.ToHashSet(StringComparer.Ordinal);

    private AccountViewModel AddAccountViewModel(AccountSettings settings)
    {
        // Each account gets its implementation from the factory and its data from the store, keyed
        // by the account's Id.
        var vm = new AccountViewModel(settings, _factory.Create(settings), _store.LoadAccount(settings.Id));
        Accounts.Add(vm);
        vm.Reload(Hidden, OnCalendarVisibilityChanged);
        return vm;
    }

    [RelayCommand] private Task Refresh() => SyncAllAsync();

    /// <summary>
    /// Accounts sync concurrently on a snapshot of the list, since the list can change during the
    /// awaits. Only the first failed account is reported.
    /// </summary>
    public async Task SyncAllAsync()
    {
        if (_syncing) return;
        _syncing = true;
        IsBusy = true;
        // Accounts that are all local sync without the "Checking" message.
        if (Accounts.Any(a => !a.IsLocal)) Status("Checking for changes…");
        try
        {
            await Task.WhenAll(Accounts.ToList().Select(SyncAsync));
            var failed = Accounts.Where(a => a.HasError).ToList();
            if (failed.Count > 0) Status($"{failed[0].DisplayName}: {failed[0].Error}", error: true);
            else if (Accounts.Any(a => !a.IsLocal)) Status($"Updated at {Fmt.Time(DateTime.Now)}");
            else Status(string.Empty);
        }
        finally { _syncing = false; IsBusy = false; }
    }

    /// <summary>
    /// Holds the account's Gate for the whole sync, so event writes wait for it. Errors of the
    /// listed kinds are stored on the account, and any others escape to the caller.
    /// </summary>
    private async Task SyncAsync(AccountViewModel account)
    {
        await account.Gate.WaitAsync();
        try
        {
            account.IsSyncing = true;
            var data = account.Data;
            var impl = account.Account;
            // The sync runs off the UI thread.
            await Task.Run(() => impl.SyncAsync(data, CancellationToken.None));
            account.Error = null;
            SaveAccount(account);
            account.Reload(Hidden, OnCalendarVisibilityChanged);
        }
        catch (AppException e) { account.Error = e.Message; }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.Xml.XmlException or UriFormatException)
        { account.Error = e.Message; }
        finally
        {
            account.IsSyncing = false;
            account.Gate.Release();
        }
        // Rebuilds even after a failed sync, so the account's error state shows.
        Rebuild();
        if (IsSearching) RunSearch();
    }

    /// <summary>
    /// Persists the account's data, then the app state.
    /// </summary>
    private void SaveAccount(AccountViewModel account)
    {
        try { _store.SaveAccount(account.Settings.Id, account.Data); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Trace.WriteLine($"Couldn't save {account.DisplayName}: {e.Message}"); }
        SaveNow();
    }

    /// <summary>
    /// Writes an edited resource with its stored ETag. The entry is replaced where it stood, or
    /// appended if it has gone, and the sent text is kept when the server returns none.
    /// </summary>
    private async Task PutExistingAsync(CalendarViewModel cal, StoredResource stored, EventResource resource)
    {
        var account = cal.Account;
        await account.Gate.WaitAsync();
        try
        {
            var ics = resource.Serialize();
            var saved = await account.Account.PutAsync(cal.Info, stored.Href, ics, stored.ETag, isNew: false, CancellationToken.None);
            var index = cal.Info.Resources.IndexOf(stored);
            var updated = new StoredResource { Href = saved.Href, ETag = saved.ETag, Ics = saved.Ics ?? ics };
            if (index >= 0) cal.Info.Resources[index] = updated;
            else cal.Info.Resources.Add(updated);
            SaveAccount(account);
            cal.Reload();
        }
        finally { account.Gate.Release(); }
    }

    /// <summary>
    /// Any entry with the saved href is removed first, so the list never holds two entries for it.
    /// </summary>
    private async Task PutNewAsync(CalendarViewModel cal, EventResource resource)
    {
        var account = cal.Account;
        await account.Gate.WaitAsync();
        try
        {
            var ics = resource.Serialize();
            var saved = await account.Account.PutAsync(cal.Info, resource.Href, ics, null, isNew: true, CancellationToken.None);
            resource.Href = saved.Href;
            cal.Info.Resources.RemoveAll(r => r.Href == saved.Href);
            cal.Info.Resources.Add(new StoredResource { Href = saved.Href, ETag = saved.ETag, Ics = saved.Ics ?? ics });
            SaveAccount(account);
            cal.Reload();
        }
        finally { account.Gate.Release(); }
    }

    /// <summary>
    /// The entry is removed from the list only after the delete call returns.
    /// </summary>
    private async Task DeleteStoredAsync(CalendarViewModel cal, StoredResource stored)
    {
        var account = cal.Account;
        await account.Gate.WaitAsync();
        try
        {
            await account.Account.DeleteAsync(cal.Info, stored.Href, stored.ETag, CancellationToken.None);
            cal.Info.Resources.Remove(stored);
            SaveAccount(account);
            cal.Reload();
        }
        finally { account.Gate.Release(); }
    }

    /// <summary>A fresh href in the calendar, for a new event or one moving
    /// there.</summary>
    private string NewHref(CalendarViewModel cal)
        => cal.Account.Account.NewHref(cal.Info, Guid.NewGuid().ToString().ToUpperInvariant());

    /// <summary>Applies an edit to a copy of the occurrence's event and writes
    /// it back. An edit that splits off a new event puts that one in the target
    /// calendar; an event moving to another calendar is written there and
    /// deleted from its source.</summary>
    private async Task<string> ApplyEditAsync(CalendarViewModel source, Occurrence occurrence, EventDraft draft, EditScope scope, CalendarViewModel target)
    {
        var stored = source.Stored(occurrence.Resource)
            ?? throw new AppException("This event isn't in the calendar any more. It may have been deleted on another device.");
        var resource = occurrence.Resource.Clone();
        var extra = EventEditing.Edit(resource, occurrence, draft, scope, TimeZoneInfo.Local, () => NewHref(target));
        if (extra is not null)
        {
            await PutExistingAsync(source, stored, resource);
            await PutNewAsync(target, extra);
            return extra.Href;
        }
        if (!ReferenceEquals(target, source))
        {
            resource.Href = NewHref(target);
            resource.ETag = null;
            await PutNewAsync(target, resource);
            await DeleteStoredAsync(source, stored);
            return resource.Href;
        }
        await PutExistingAsync(source, stored, resource);
        return resource.Href;
    }

    /// <summary>
    /// Both wordings map to the same scopes; any other answer, including a dismissed dialog, is
    /// null, meaning cancel.
    /// </summary>
    private async Task<EditScope?> AskScopeAsync(bool deleting, string title)
    {
        var action = deleting
            ? await _ui.AskAsync($"Delete “{title}”?",
                "This is a repeating event. Delete only this occurrence, or this and all future occurrences?",
                "Delete This Event Only", "Delete All Future Events", "Cancel")
            : await _ui.AskAsync("You're changing a repeating event.",
                "Change only this occurrence of the event, or this and all future occurrences?",
                "Only This Event", "All Future Events", "Cancel");
        return action switch
        {
            "Only This Event" or "Delete This Event Only" => EditScope.ThisEvent,
            "All Future Events" or "Delete All Future Events" => EditScope.FutureEvents,
            _ => null
        };
    }

    /// <summary>Writes the editor's changes out; returns false when an error was
    /// shown or nothing was written. Repeating events ask how broad the change
    /// is, like deleting does.</summary>
    public async Task<bool> SaveEditorAsync(EventEditorViewModel editor)
    {
        // IsSaving stops a second save from starting while one is in flight.
        if (editor.IsReadOnly || editor.IsSaving) return false;
        if (!editor.TryDraft(out var draft, out var error))
        {
            editor.Error = error;
            return false;
        }
        // Nothing changed: just close.
        if (!editor.IsDirty && !editor.IsNew)
        {
            CloseEditor();
            return true;
        }
        editor.Error = null;
        editor.IsSaving = true;
        // This title is used only in messages.
        var title = string.IsNullOrWhiteSpace(draft.Title) ? "New Event" : draft.Title.Trim();
        try
        {
            string href;
            if (editor.IsNew)
            {
                var resource = EventResource.Create(NewHref(editor.Calendar), EventEditing.NewEvent(draft, TimeZoneInfo.Local));
                await PutNewAsync(editor.Calendar, resource);
                href = resource.Href;
            }
            else
            {
                var vm = editor.Occurrence!;
                var occurrence = vm.Occurrence!;
                // A non-recurring event always uses AllEvents.
                var scope = EditScope.AllEvents;
                if (occurrence.IsRecurring)
                {
                    // A changed repeat rule applies from this occurrence on.
                    if (editor.RuleChanged) scope = EditScope.FutureEvents;
                    else if (await AskScopeAsync(false, title) is { } chosen) scope = chosen;
                    else return false;
                }
                // The editor's calendar may differ from the occurrence's, which moves the event
                // there.
                href = await ApplyEditAsync(vm.Calendar, occurrence, draft, scope, editor.Calendar);
            }
            Editor = null;
            SelectedOccurrence = null;
            Rebuild();
            Status($"Saved “{title}”.");
            // The write may change the href, so the saved event is found again by href and start.
            await ReselectAsync(href, draft.Start);
            return true;
        }
        catch (AppException e)
        {
            editor.Error = e.Message;
            // After a conflict the account is resynced in the background, without waiting.
            if (e.IsConflict) _ = SyncAsync(editor.Calendar.Account);
            return false;
        }
        finally { editor.IsSaving = false; }
    }

    /// <summary>
    /// Prefers the occurrence with the same href and start, else the first with that href.
    /// </summary>
    private async Task ReselectAsync(string href, DateTime start)
    {
        OccurrenceViewModel? match = Occurrences.FirstOrDefault(o => o.Occurrence?.Resource.Href == href && o.Start == start)
            ?? Occurrences.FirstOrDefault(o => o.Occurrence?.Resource.Href == href);
        if (match is not null) await SelectOccurrenceAsync(match);
    }

    /// <summary>Drag/resize side effect: moves the occurrence to the new span,
    /// asking the scope question first if it's part of a repeating event.</summary>
    public async Task MoveOccurrenceAsync(OccurrenceViewModel vm, DateTime start, DateTime end)
    {
        // Dragging the draft just retimes the editor, and the rebuild redraws the preview.
        if (vm.IsDraft)
        {
            Editor?.SetTimes(start, end);
            Rebuild();
            return;
        }
        // The rebuild redraws the item from unchanged data, putting it back where it was.
        if (vm.IsReadOnly || vm.Occurrence is not { } occurrence)
        {
            Status(vm.Calendar.Account.IsSubscription ? "Subscribed calendars can't be changed." : "This calendar is read-only.", true);
            Rebuild();
            return;
        }
        // Moving from inside another event's editor closes that one first: two
        // editors drafting at once, with the first still able to save, is how
        // an edit gets addressed to the wrong occurrence.
        if (Editor is not null && Editor.Occurrence?.Key != vm.Key && !await ConfirmLeaveEditorAsync())
        {
            Rebuild();
            return;
        }
        // The event open in the editor moves with the changes made there, so they aren't lost.
        var draft = (Editor is { } open && open.Occurrence?.Key == vm.Key && open.TryDraft(out var edited, out _) ? edited : EventDraft.From(occurrence))
            with { Start = start, End = end };
        var scope = EditScope.AllEvents;
        if (occurrence.IsRecurring)
        {
            // Cancelling the scope question rebuilds to undo the drag.
            if (await AskScopeAsync(false, vm.Title) is not { } chosen) { Rebuild(); return; }
            scope = chosen;
        }
        try
        {
            IsBusy = true;
            var href = await ApplyEditAsync(vm.Calendar, occurrence, draft, scope, vm.Calendar);
            Editor = null;
            SelectedOccurrence = null;
            Rebuild();
            await ReselectAsync(href, start);
            Status($"Moved “{vm.Title}” to {Fmt.Span(start, end, vm.IsAllDay)}.");
        }
        catch (AppException e)
        {
            Rebuild();
            await _ui.AskAsync("Couldn't move the event", e.Message, "OK");
            if (e.IsConflict) _ = SyncAsync(vm.Calendar.Account);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Deleting a draft just closes its editor, and read-only items are ignored.
    /// </summary>
    public async Task DeleteOccurrenceAsync(OccurrenceViewModel vm)
    {
        if (vm.IsDraft) { CloseEditor(); return; }
        if (vm.IsReadOnly || vm.Occurrence is not { } occurrence) return;
        EditScope scope;
        if (occurrence.IsRecurring)
        {
            if (await AskScopeAsync(true, vm.Title) is not { } chosen) return;
            scope = chosen;
        }
        else
        {
            var delete = await _ui.AskAsync($"Delete “{vm.Title}”?",
                $"It will be deleted from {vm.Calendar.Name}{(vm.Calendar.Account.IsLocal ? "" : $" on {vm.Calendar.Account.DisplayName}")}.",
                "Delete", "Cancel");
            if (delete != "Delete") return;
            scope = EditScope.AllEvents;
        }
        try
        {
            IsBusy = true;
            var stored = vm.Calendar.Stored(occurrence.Resource)
                ?? throw new AppException("This event was already deleted.");
            var resource = occurrence.Resource.Clone();
            // Depending on the outcome, the whole resource is deleted, or the edited copy is
            // written back.
            if (EventEditing.Delete(resource, occurrence, scope, TimeZoneInfo.Local) == DeleteOutcome.DeleteResource)
                await DeleteStoredAsync(vm.Calendar, stored);
            else
                await PutExistingAsync(vm.Calendar, stored, resource);
            Editor = null;
            SelectedOccurrence = null;
            Rebuild();
            Status($"Deleted “{vm.Title}”.");
        }
        catch (AppException e)
        {
            await _ui.AskAsync("Couldn't delete the event", e.Message, "OK");
            if (e.IsConflict) _ = SyncAsync(vm.Calendar.Account);
        }
        finally { IsBusy = false; }
    }
    #region Accounts

    [RelayCommand] private Task AddAccount() => AddAccountOfKindAsync(AccountKind.CalDav);
    [RelayCommand] private Task AddSubscription() => AddAccountOfKindAsync(AccountKind.Subscription);

    /// <summary>Subscribes to a calendar published at a URL, offering it in the
    /// account sheet with the address filled in.</summary>
    public Task SubscribeToAsync(string url) => AddAccountOfKindAsync(AccountKind.Subscription, url);

    /// <summary>
    /// The new settings join _state, their secrets are stored, and the view model is created and
    /// saved before the first sync.
    /// </summary>
    private async Task AddAccountOfKindAsync(AccountKind kind, string? subscriptionUrl = null)
    {
        var editor = new AccountEditorViewModel(_factory, existing: null, kind);
        if (subscriptionUrl is not null) editor.SubscriptionUrl = subscriptionUrl;
        if (!await _ui.EditAccountAsync(editor)) return;
        var settings = editor.Settings;
        _state.Accounts.Add(settings);
        StoreSecrets(settings, editor);
        var vm = AddAccountViewModel(settings);
        SaveNow();
        Status($"Adding {vm.DisplayName}…");
        await SyncShowingProgressAsync(vm);
        Status(vm.HasError ? $"{vm.DisplayName}: {vm.Error}" : $"Added {vm.DisplayName}.", error: vm.HasError);
    }

    public async Task EditAccountAsync(AccountViewModel account)
    {
        // Local accounts have no settings to edit.
        if (account.IsLocal) return; // the calendar on this computer
        // The saved password is carried so the editor can show it.
        var editor = new AccountEditorViewModel(_factory, account.Settings, account.Settings.Kind)
        {
            SavedPassword = _factory.Secrets.Get(SecretKeys.Password(account.Settings.Id))
        };
        if (!await _ui.EditAccountAsync(editor)) return;
        editor.ApplyTo(account.Settings);
        StoreSecrets(account.Settings, editor);
        // A fresh implementation is made, so the changed settings apply to the sync below.
        account.Account = _factory.Create(account.Settings);
        account.NotifyNameChanged();
        SaveNow();
        await SyncShowingProgressAsync(account);
    }

    /// <summary>
    /// IsBusy goes back to _syncing afterwards, so a full sync still running keeps the indicator
    /// on.
    /// </summary>
    private async Task SyncShowingProgressAsync(AccountViewModel account)
    {
        IsBusy = true;
        try { await SyncAsync(account); }
        finally { IsBusy = _syncing; }
    }

    private void StoreSecrets(AccountSettings settings, AccountEditorViewModel editor)
    {
        // An empty password leaves the stored one untouched, and so does an empty token.
        if (settings.UsesPassword && !string.IsNullOrEmpty(editor.Password))
            _factory.Secrets.Set(SecretKeys.Password(settings.Id), editor.Password);
        var token = editor.RefreshToken;
        if (!string.IsNullOrEmpty(token))
            _factory.Secrets.Set(SecretKeys.RefreshToken(settings.Id), token);
        if (editor.IsDevelopment) _factory.Secrets.Set(SecretKeys.ClientSecret(settings.Id), editor.ClientSecretToSave);
    }

    /// <summary>
    /// Local accounts can't be removed.
    /// </summary>
    public async Task RemoveAccountAsync(AccountViewModel account)
    {
        if (account.IsLocal) return; // not an account; the calendar is just here
        var what = account.IsSubscription
            ? "You'll stop receiving updates to this calendar, and its events will be removed from Calendar."
            : "Its calendars will be removed from this computer. They stay on the server, and on your other devices.";
        var remove = await _ui.AskAsync($"Remove “{account.DisplayName}”?", what,
            account.IsSubscription ? "Unsubscribe" : "Remove", "Cancel");
        if (remove is not ("Remove" or "Unsubscribe")) return;
        if (Editor?.Calendar.Account == account || Editor?.Occurrence?.Calendar.Account == account) CloseEditor();
        // A sync of the account still running finishes first, so it can't save the data again
        // after it is deleted below.
        await account.Gate.WaitAsync();
        account.Gate.Release();
        Accounts.Remove(account);
        _state.Accounts.Remove(account.Settings);
        _store.DeleteAccountData(account.Settings.Id);
        _factory.Secrets.RemovePrefix(SecretKeys.Prefix(account.Settings.Id));
        _factory.OAuth?.Forget(account.Settings.Id);
        if (account.Settings.Kind == AccountKind.Microsoft && _factory.Microsoft is { } microsoft)
            await microsoft.SignOutAsync(account.Settings);
        SaveNow();
        Rebuild();
        if (IsSearching) RunSearch();
    }

    /// <summary>
    /// Example: index 2 with delta −1 moves to 1. Targets out of range are ignored, and Accounts
    /// and _state.Accounts move together.
    /// </summary>
    public void MoveAccount(AccountViewModel account, int delta)
    {
        var index = Accounts.IndexOf(account);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= Accounts.Count) return;
        Accounts.Move(index, target);
        _state.Accounts.Remove(account.Settings);
        _state.Accounts.Insert(target, account.Settings);
        SaveNow();
    }

    [RelayCommand]
    private async Task OpenSettings()
        => await _ui.ShowSettingsAsync(new SettingsViewModel(this));

    [RelayCommand] private Task NewCalendar() => NewCalendarInAsync(null);

    public async Task NewCalendarInAsync(AccountViewModel? account)
    {
        // Only accounts that can create calendars and have no sync error are offered.
        var accounts = Accounts.Where(a => a.Account.CanCreateCalendars && !a.HasError).ToList();
        // The preset colour comes from the total number of calendars.
        var preset = CalendarColors.ForIndex(Accounts.Sum(a => a.Calendars.Count));
        var result = await _ui.EditCalendarAsync("New Calendar", "Untitled", preset, accounts, account ?? accounts.FirstOrDefault());
        // Returns when the dialog is cancelled or no account was chosen.
        if (result is not { Account: { } target } created) return;
        try
        {
            IsBusy = true;
            await target.Gate.WaitAsync();
            try
            {
                var info = await target.Account.CreateCalendarAsync(created.Name, created.Color, CancellationToken.None);
                // A new calendar goes after the highest order: orders 0, 1, 4 give 5, and an empty
                // account gives 0.
                info.Order = target.Data.Calendars.Count == 0 ? 0 : target.Data.Calendars.Max(c => c.Order) + 1;
                target.Data.Calendars.Add(info);
                SaveAccount(target);
                target.Reload(Hidden, OnCalendarVisibilityChanged);
            }
            finally { target.Gate.Release(); }
            Rebuild();
            Status($"Made the calendar “{created.Name}”.");
        }
        catch (AppException e) { await _ui.AskAsync("Couldn't make the calendar", e.Message, "OK"); }
        finally { IsBusy = false; }
    }

    public async Task EditCalendarAsync(CalendarViewModel cal)
    {
        // The account list is null here, so the dialog edits the calendar only.
        var result = await _ui.EditCalendarAsync("Calendar Info", cal.Name, cal.Info.Color, null, null);
        if (result is not { } edit) return;
        try
        {
            var account = cal.Account;
            await account.Gate.WaitAsync();
            try
            {
                switch (account.Settings.Kind)
                {
                    // Local and subscribed calendars, and read-only ones, only
                    // change their appearance here; the others are renamed and
                    // recoloured on the server too.
                    case AccountKind.Local:
                    case AccountKind.Subscription:
                        cal.Info.LocalAppearance = true;
                        break;
                    default:
                        if (!cal.Info.ReadOnly)
                            await account.Account.UpdateCalendarAsync(cal.Info, edit.Name, edit.Color, CancellationToken.None);
                        else
                            cal.Info.LocalAppearance = true;
                        break;
                }
                cal.Info.Name = edit.Name;
                cal.Info.Color = edit.Color;
                SaveAccount(account);
                cal.Reload();
            }
            finally { account.Gate.Release(); }
            Rebuild();
        }
        catch (AppException e) { await _ui.AskAsync("Couldn't change the calendar", e.Message, "OK"); }
    }

    public async Task DeleteCalendarAsync(CalendarViewModel cal)
    {
        var account = cal.Account;
        // A subscription holds a single calendar, so deleting it removes the account instead.
        if (account.IsSubscription) // the only calendar of its account
        {
            await RemoveAccountAsync(account);
            return;
        }
        var count = cal.Events.Count;
        var where = account.IsLocal ? "" : $" from {account.DisplayName} and your other devices";
        var choice = await _ui.AskAsync($"Delete “{cal.Name}”?",
            $"The calendar and its {count} event{(count == 1 ? "" : "s")} will be deleted{where}. This can't be undone.",
            "Delete", "Cancel");
        if (choice != "Delete") return;
        try
        {
            // An editor on this calendar is closed without asking, since its calendar is going
            // away.
            if (Editor?.Calendar == cal || Editor?.Occurrence?.Calendar == cal) CloseEditor();
            await account.Gate.WaitAsync();
            try
            {
                await account.Account.DeleteCalendarAsync(cal.Info, CancellationToken.None);
                account.Data.Calendars.Remove(cal.Info);
                SaveAccount(account);
                account.Reload(Hidden, OnCalendarVisibilityChanged);
            }
            finally { account.Gate.Release(); }
            Rebuild();
        }
        catch (AppException e) { await _ui.AskAsync("Couldn't delete the calendar", e.Message, "OK"); }
    }

    public void SetDefaultCalendar(CalendarViewModel cal)
    {
        // Rebuild moves the IsDefault flags to match.
        _state.DefaultCalendar = cal.Key;
        SaveNow();
        Rebuild();
        Status($"New events will go in “{cal.Name}”.");
    }

    /// <summary>
    /// If this calendar is already the only visible one, every calendar is shown; otherwise only
    /// this one is. Each change fires the visibility callback.
    /// </summary>
    public void ShowOnly(CalendarViewModel cal)
    {
        var all = Accounts.SelectMany(a => a.Calendars).ToList();
        var onlyShown = all.All(c => c.IsVisible == (c == cal));
        foreach (var c in all) c.IsVisible = onlyShown || c == cal;
    }
    #endregion
    #region Importing

    [RelayCommand] private async Task Import()
    {
        var path = await _ui.PickCalendarFileAsync();
        if (path is not null) await ImportFileAsync(path);
    }

    public async Task ImportFileAsync(string path)
    {
        List<EventResource> resources;
        CalComponent calendar;
        try
        {
            // Parse and read errors stop the import before anything is written.
            calendar = CalParser.ParseCalendar(await File.ReadAllTextAsync(path));
            resources = SubscriptionAccount.Split(calendar).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CalendarFormatException)
        {
            await _ui.AskAsync("Couldn't import the file",
                e is CalendarFormatException ? e.Message : $"Calendar couldn't read the file: {e.Message}", "OK");
            return;
        }
        if (resources.Count == 0)
        {
            await _ui.AskAsync("Nothing to import", "The file doesn't contain any events.", "OK");
            return;
        }
        // Only writable calendars are offered, with the default one preselected.
        var target = await _ui.ChooseCalendarAsync("Import Events",
            $"Add {resources.Count} event{(resources.Count == 1 ? "" : "s")} from “{Path.GetFileName(path)}” to:",
            WritableCalendars().ToList(), DefaultCalendar());
        if (target is null) return;
        IsBusy = true;
        var added = 0;
        try
        {
            foreach (var resource in resources)
            {
                // Each event gets a fresh href in the target calendar.
                resource.Href = NewHref(target);
                Status($"Importing {added + 1} of {resources.Count}…");
                await PutNewAsync(target, resource);
                added++;
            }
            Status($"Imported {added} event{(added == 1 ? "" : "s")} into “{target.Name}”.");
        }
        catch (AppException e) { Status($"Imported {added} of {resources.Count}: {e.Message}", error: true); }
        finally { IsBusy = false; Rebuild(); }
        // Moves to the first resource's start, converted to local time, if it has one and anything
        // was added.
        if (resources.Select(r => r.Primary?.Start).FirstOrDefault() is { } start && added > 0)
            SelectedDate = start.ToLocal(resources[0].Zones, TimeZoneInfo.Local).Date;
    }
    #endregion
    #region Compact layout pages

    /// <summary>
    /// In the compact layout each property follows Page; in the wide layout the sidebar follows
    /// IsNavCollapsed and the inspector follows Editor.
    /// </summary>
    public bool ShowsNav => IsCompact ? Page == CompactPage.Calendars : !IsNavCollapsed;
    public bool ShowsCalendar => !IsCompact || Page == CompactPage.View;
    public bool ShowsInspector => IsCompact ? Page == CompactPage.Event && IsInspectorOpen : IsInspectorOpen;
    public bool ShowsBack => IsCompact && Page != CompactPage.Calendars;
    public bool ShowsSearch => !IsCompact || Page != CompactPage.Event;
    public string BackLabel => Page == CompactPage.Event ? Title : "Calendars";

    /// <summary>The inspector's margin: the desktop layout's (0,12,12,12), the
    /// compact page's 8.</summary>
    public Thickness InspectorMargin => IsCompact ? new Thickness(8) : new Thickness(0, 12, 12, 12);

    /// <summary>A fixed 350 on desktop; NaN on the compact event page, which is
    /// full width.</summary>
    public double InspectorWidth => IsCompact ? double.NaN : 350;

    public bool ShowsSubtitle => HasSubtitle && !IsCompact;

    /// <summary>The desktop layout's view mode, which is the one saved.</summary>
    private CalendarViewMode SavedViewMode => IsCompact ? _wideViewMode : ViewMode;

    [RelayCommand]
    private async Task Back()
    {
        // Back means nothing outside the compact layout.
        if (!IsCompact) return;
        if (Page == CompactPage.Event)
        {
            await DeselectAsync();
            // The page changes only if the editor actually closed, since leaving may have been
            // cancelled.
            if (!IsInspectorOpen) Page = CompactPage.View;
        }
        else
            Page = CompactPage.Calendars;
    }

    /// <summary>Shows the calendar page in the compact layout.</summary>
    public void ShowViewPage()
    {
        if (IsCompact) Page = CompactPage.View;
    }

    public void ShowEventPage()
    {
        if (IsCompact && IsInspectorOpen) Page = CompactPage.Event;
    }
    #endregion

    /// <summary>
    /// Chains derived notifications: BackLabel follows Title, and ShowsSubtitle follows
    /// HasSubtitle.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(Title)) OnPropertyChanged(nameof(BackLabel));
        if (e.PropertyName == nameof(HasSubtitle)) OnPropertyChanged(nameof(ShowsSubtitle));
        // Opening search from the list page jumps to the grid, where the
        // results page belongs.
        if (e.PropertyName == nameof(IsSearching) && IsSearching && IsCompact && Page == CompactPage.Calendars) Page = CompactPage.View;
    }

    partial void OnIsNavCollapsedChanged(bool value) => OnPropertyChanged(nameof(ShowsNav));

    partial void OnViewModeChanged(CalendarViewMode value)
    {
        Rebuild();
        SaveNow();
    }

    partial void OnSelectedDateChanged(DateTime value)
    {
        MiniMonth = new DateTime(value.Year, value.Month, 1);
        Rebuild();
    }

    partial void OnSelectedOccurrenceChanged(OccurrenceViewModel? oldValue, OccurrenceViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }

    /// <summary>
    /// Posted at background priority, so an editor opened in the same sequence, such as by
    /// ReselectAsync after a save, is seen before the page changes.
    /// </summary>
    partial void OnEditorChanged(EventEditorViewModel? value)
    {
        OnPropertyChanged(nameof(ShowsInspector));
        // Leaving the event page once the inspector has closed, unless another
        // event opened in the meantime.
        if (value is null && IsCompact && Page == CompactPage.Event)
            Dispatcher.UIThread.Post(() =>
            {
                if (!IsInspectorOpen && IsCompact && Page == CompactPage.Event) Page = CompactPage.View;
            }, DispatcherPriority.Background);
    }

    partial void OnSearchTextChanged(string value) => RunSearch();

    /// <summary>
    /// Mode changes rebuild and save. Since IsCompact already has its new value, SavedViewMode then
    /// reads _wideViewMode.
    /// </summary>
    partial void OnIsCompactChanged(bool value)
    {
        if (value)
        {
            _wideViewMode = ViewMode;
            ViewMode = _compactViewMode;
            return;
        }
        _compactViewMode = ViewMode;
        ViewMode = _wideViewMode;
    }

    /// <summary>
    /// Matched by extension alone, ignoring case.
    /// </summary>
    public static bool IsCalendarFile(string path) =>
        path.EndsWith(".ics", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".ical", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".ifb", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the webcal: and webcals: schemes count, ignoring case.
    /// </summary>
    public static bool IsCalendarLink(string item) =>
        item.StartsWith("webcal:", StringComparison.OrdinalIgnoreCase)
        || item.StartsWith("webcals:", StringComparison.OrdinalIgnoreCase);

    public async Task OpenItemsAsync(IReadOnlyList<string> items)
    {
        await _opening.WaitAsync();
        try
        {
            foreach (var item in items)
            {
                // A webcal link, or an item that SingleInstance.Link accepts and that has a
                // calendar extension, is subscribed to. Other calendar files are imported, and
                // anything else gets a message.
                if (IsCalendarLink(item) || SingleInstance.Link(item) is not null && IsCalendarFile(item)) await SubscribeToAsync(item);
                else if (IsCalendarFile(item)) await ImportFileAsync(item);
                else await _ui.AskAsync($"Calendar can't open “{(SingleInstance.Link(item) is null ? Path.GetFileName(item) : item)}”",
                    "Calendar opens calendar files (.ics), which other calendars and apps export and invitations carry, and webcal: links.", "OK");
            }
        }
        finally { _opening.Release(); }
    }
}
