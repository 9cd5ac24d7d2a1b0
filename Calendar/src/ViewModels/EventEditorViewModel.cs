using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calendar.Core;
using Calendar.Core.ICal;

namespace Calendar.ViewModels;

/// <summary>The editor pane: one event, start → end with a picker each, a little form for the
/// recurrence rule, and an alert — all of it saved as RFC 5545 fields on save.</summary>
public sealed partial class EventEditorViewModel : ObservableObject
{
    private readonly MainWindowViewModel _main;
    private readonly EventDraft _original;
    private readonly CalendarViewModel _originalCalendar;
    private readonly RecurrenceRule? _originalRule;
    private readonly List<TimeSpan> _extraAlarms;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _title;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _location;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _notes;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty), nameof(HasUrl))] private string _url;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty), nameof(ShowTimes))] private bool _isAllDay;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private DateTime? _startDate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _startTime;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private DateTime? _endDate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _endTime;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty), nameof(IsRepeating), nameof(ShowRepeatUntil), nameof(ShowRepeatCount))]
    private RepeatOption _repeat;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty), nameof(ShowRepeatUntil), nameof(ShowRepeatCount))]
    private RepeatEndOption _repeatEnd;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private DateTime? _repeatUntil;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _repeatCount;
    [ObservableProperty] private IReadOnlyList<AlertOption> _alertOptions;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private AlertOption? _alert;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private CalendarViewModel _calendar;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _error;
    [ObservableProperty] private bool _isSaving;

    /// <summary>
    /// Kept true until the constructor ends, so that setting the fields does not start the change
    /// handlers and IsDirty stays false.
    /// </summary>
    private bool _loading = true;

    public EventEditorViewModel(MainWindowViewModel main, OccurrenceViewModel? occurrence,
                                EventDraft draft, CalendarViewModel calendar)
    {
        _main = main;
        Occurrence = occurrence;
        _original = draft;
        _originalCalendar = calendar;
        _originalRule = draft.Rule;
        // Only the first alarm can be edited; the rest are carried over unchanged and added back
        // after it in TryDraft.
        _extraAlarms = draft.Alarms.Skip(1).ToList();

        Calendars = main.WritableCalendars().ToList();
        if (!Calendars.Contains(calendar)) Calendars.Insert(0, calendar);

        _title = draft.Title;
        _location = draft.Location;
        _notes = draft.Notes;
        _url = draft.Url;
        _isAllDay = draft.IsAllDay;
        _startDate = draft.Start.Date;
        _startTime = Fmt.Time(draft.Start);
        // An all-day event ends the day *after* its last day; the editor speaks in days.
        var end = draft.IsAllDay ? draft.End.Date.AddDays(-1) : draft.End.Date;
        // Clamped so that a stored end earlier than the start, or an all-day end at the start's
        // own midnight, still opens with the end date on or after the start date.
        _endDate = end < draft.Start.Date ? draft.Start.Date : end;
        _endTime = Fmt.Time(draft.End);
        _calendar = calendar;

        RepeatOptions = BuildRepeatOptions(draft.Rule);
        _repeat = RepeatOptions.First(o => o.Kind == KindOf(draft.Rule));
        _repeatEnd = RepeatEndOptions.First(o =>
            o.Kind == (draft.Rule?.Count is not null ? RepeatEndKind.AfterCount
                     : draft.Rule?.Until is not null ? RepeatEndKind.OnDate
                     : RepeatEndKind.Never));
        // A UTC UNTIL is turned into local time before its date is taken, so a timed repeat that
        // ends late in the evening here shows its own last day and not the next day in UTC.
        _repeatUntil = draft.Rule?.Until is { } u
            ? (u.Kind == CalTimeKind.Utc
                   ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(u.Value, DateTimeKind.Utc),
                                                     TimeZoneInfo.Local)
                   : u.Value).Date
            : draft.Start.Date.AddMonths(3);
        // Ten is only what the count box shows; BuildRule sets COUNT only when "After" is chosen.
        _repeatCount = (draft.Rule?.Count ?? 10).ToString(CultureInfo.CurrentCulture);

        // The first alarm stored goes into the menu even when no preset matches, so the First
        // lookup just below always finds it.
        _alertOptions = BuildAlertOptions(draft.IsAllDay, draft.Alarms.Count > 0 ? draft.Alarms[0] : null);
        _alert = draft.Alarms.Count > 0
            ? _alertOptions.First(a => a.Offset == draft.Alarms[0])
            : _alertOptions[0];

        // Where this event is happening: the organizer, the guests, and — if someone booked it in
        // another zone — a note saying so.
        if (occurrence?.Occurrence is { } o)
        {
            Organizer = o.Event.Organizer;
            Attendees = o.Event.Attendees;
            var zone = o.Event.Start.TzId is { } tzid ? o.Resource.Zones.Resolve(tzid) : null;
            // The note appears only when the zone's offset from UTC differs from the local one
            // right now, so a zone that shares our offset at this moment shows nothing.
            if (!draft.IsAllDay && zone is not null
                && zone.GetUtcOffset(DateTime.UtcNow) != TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow))
                TimeZoneNote = $"Set in {zone.DisplayName.Split(')').Last().Trim()} " +
                               $"({Fmt.Time(o.Event.Start.Value)} there)";
        }

        _loading = false;
    }

    // --- identity --------------------------------------------------------------------------------
    public OccurrenceViewModel? Occurrence { get; }
    public bool IsNew => Occurrence is null || Occurrence.IsDraft;
    public bool IsReadOnly => _originalCalendar.IsReadOnly;
    public bool CanEdit => !IsReadOnly;
    public bool CanDelete => !IsNew && !IsReadOnly;
    public string ReadOnlyNote => _originalCalendar.Account.IsSubscription
        ? "This event is from a subscribed calendar, so it can't be changed."
        : "This calendar is read-only, so its events can't be changed.";
    public bool IsRecurring => Occurrence?.IsRecurring ?? false;

    /// <summary>An event link the reader can actually open — `http(s)` only, so a stray value in the
    /// data can't be handed to the system as something to launch.</summary>
    public bool HasUrl => Uri.TryCreate(Url?.Trim(), UriKind.Absolute, out var u)
        && u.Scheme is "http" or "https";

    public bool ShowTimes => !IsAllDay;

    // --- bindable surface -------------------------------------------------------
    public IReadOnlyList<RepeatOption> RepeatOptions { get; }
    public IReadOnlyList<RepeatEndOption> RepeatEndOptions { get; } =
    [
        new(RepeatEndKind.Never, "Never"),
        new(RepeatEndKind.OnDate, "On date"),
        new(RepeatEndKind.AfterCount, "After"),
    ];
    public bool IsRepeating => Repeat.Kind != RepeatKind.Never;
    public bool ShowRepeatUntil => IsRepeating && RepeatEnd.Kind == RepeatEndKind.OnDate;
    public bool ShowRepeatCount => IsRepeating && RepeatEnd.Kind == RepeatEndKind.AfterCount;
    public List<CalendarViewModel> Calendars { get; }

    /// <summary>The organizer and the guests — shown read-only, so the reader can see who's coming
    /// without it being something this app asks people about.</summary>
    public Attendee? Organizer { get; }
    public IReadOnlyList<Attendee> Attendees { get; } = [];
    public bool HasPeople => Attendees.Count > 0 || Organizer is not null;
    public IReadOnlyList<string> PeopleLines => (Organizer is { } o
            ? new[] { o.Display + " (organizer)" } : [])
        .Concat(Attendees.Where(a => !string.Equals(a.Email, Organizer?.Email, StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Display + a.Status switch
            {
                AttendeeStatus.Accepted => " — accepted",
                AttendeeStatus.Declined => " — declined",
                AttendeeStatus.Tentative => " — maybe",
                _ => "",
            })).ToList();

    /// <summary>Set when the event was booked in another time zone and is showing in ours.</summary>
    public string? TimeZoneNote { get; }
    public bool HasTimeZoneNote => TimeZoneNote is not null;
    public bool HasError => !string.IsNullOrEmpty(Error);
    public string SaveLabel => IsNew ? "Add Event" : "Save";
    public string CloseLabel => IsNew ? "Cancel" : "Close";
    public string Heading => IsNew ? "New Event" : IsReadOnly ? "Event" : "Edit Event";

    // --- time fields commit on leaving the field --------------------------------------------------
    public void CommitStartTime(string? previous)
    {
        if (!Fmt.TryParseTime(StartTime, out var t))
        {
            // Input that cannot be read is put back as the value it had before, or as 9 AM when
            // there was none, and the end is left alone.
            StartTime = previous ?? Fmt.Time(DateTime.Today.AddHours(9));
            return;
        }
        var start = StartDate ?? DateTime.Today;
        var newStart = start.Date + t;
        StartTime = Fmt.Time(newStart);

        // Keep the end where it put itself: Apple moves the end by the same amount as the start, so a
        // 45-minute stand-up stays 45 minutes — and since an all-day event's end is its last day, that
        // carries across a day boundary cleanly too.
        if (previous is null || !Fmt.TryParseTime(previous, out var prevT)
            || EndDate is not { } endDate || !Fmt.TryParseTime(EndTime, out var endT)) return;
        // Measured against the start date as it now stands, which was not changed here, so the
        // shift is exactly the change of time of day: moving 9:00 to 10:30 pushes an end of 9:45
        // to 11:15, and an end of 23:30 rolls over to the next date.
        var prevStart = (StartDate ?? DateTime.Today).Date + prevT;
        // Adding to the full end date and time lets the shift cross midnight in either direction,
        // and EndDate picks up the new day.
        var shifted = endDate.Date + endT + (newStart - prevStart);
        EndDate = shifted.Date;
        EndTime = Fmt.Time(shifted);
    }
    public void CommitEndTime(string? previous)
    {
        // The end time only gets rewritten in a standard form; its date is never changed here, and
        // a range that ends too early is left for TryDraft to refuse.
        if (!Fmt.TryParseTime(EndTime, out var t)) { EndTime = previous ?? StartTime; return; }
        EndTime = Fmt.Time(DateTime.Today + t);
    }

    /// <summary>Puts a start and an end into the form; for an all-day event the end date shown is
    /// its last day.</summary>
    public void SetTimes(DateTime start, DateTime end)
    {
        StartDate = start.Date;
        StartTime = Fmt.Time(start);
        // Only here does the end date shown lose a day for an all-day event, so a call with an
        // exclusive end gives back the last day.
        EndDate = IsAllDay ? end.Date.AddDays(-1) : end.Date;
        EndTime = Fmt.Time(end);
    }

    /// <summary>Whether anything in the form differs from what was opened — drives the prompt on
    /// switching away. A new event always counts as dirty.</summary>
    public bool IsDirty => !_loading
        && (IsNew || !ReferenceEquals(Calendar, _originalCalendar)
            || (TryDraft(out var d, out _) && !Same(d, _original)));

    /// <summary>Builds the event as it stands, for save and for the dirty check. On failure it hands
    /// back in <paramref name="error"/> the message the reader should see.</summary>
    public bool TryDraft(out EventDraft draft, out string? error)
    {
        // On failure the caller still gets the draft it opened with, never a half-built one.
        draft = _original;
        error = null;
        if (StartDate is not { } sd || EndDate is not { } ed)
        { error = "Choose when the event starts and ends."; return false; }

        DateTime start, end;
        if (IsAllDay)
        {
            start = sd.Date;
            // The last day is turned back into the exclusive end that the stored event uses; a
            // one-day event runs from midnight to the next midnight.
            end = ed.Date.AddDays(1);
        }
        else
        {
            if (!Fmt.TryParseTime(StartTime, out var st) || !Fmt.TryParseTime(EndTime, out var et))
            { error = "Enter the times like 9:30 or 2:15 PM."; return false; }
            start = sd.Date + st;
            end = ed.Date + et;
        }
        // An end equal to the start is accepted for a timed event, so an event of zero length can
        // be saved; an all-day event ends at least a day after it starts.
        if (end < start || (IsAllDay && end == start)) { error = "The event ends before it starts."; return false; }

        var rule = BuildRule(start, out error);
        // BuildRule reports a problem through error and returns null, so a null rule alone doesn't
        // tell "no repeat" apart from "bad input".
        if (error is not null) return false;

        var alarms = new List<TimeSpan>();
        if (Alert?.Offset is { } first) alarms.Add(first);
        alarms.AddRange(_extraAlarms);

        draft = new EventDraft
        {
            Title = Title ?? string.Empty,
            Location = Location ?? string.Empty,
            Notes = Notes ?? string.Empty,
            Url = Url ?? string.Empty,
            IsAllDay = IsAllDay,
            Start = start, End = end,
            Rule = rule,
            Alarms = alarms,
        };
        return true;
    }

    /// <summary>
    /// Rules are compared by their string form, since two built separately are never the same
    /// object.
    /// </summary>
    public bool RuleChanged => TryDraft(out var d, out _) && d.Rule?.ToString() != _originalRule?.ToString();

    private RecurrenceRule? BuildRule(DateTime start, out string? error)
    {
        error = null;
        RecurrenceRule? rule = Repeat.Kind switch
        {
            RepeatKind.Never => null,
            RepeatKind.Daily => new() { Frequency = Frequency.Daily },
            RepeatKind.Weekdays => new()
            {
                Frequency = Frequency.Weekly,
                ByDay =
                [
                    new WeekdayNum(DayOfWeek.Monday, null),
                    new WeekdayNum(DayOfWeek.Tuesday, null),
                    new WeekdayNum(DayOfWeek.Wednesday, null),
                    new WeekdayNum(DayOfWeek.Thursday, null),
                    new WeekdayNum(DayOfWeek.Friday, null),
                ],
            },
            RepeatKind.Weekly => new() { Frequency = Frequency.Weekly },
            RepeatKind.Biweekly => new() { Frequency = Frequency.Weekly, Interval = 2 },
            RepeatKind.Monthly => new() { Frequency = Frequency.Monthly },
            RepeatKind.Yearly => new() { Frequency = Frequency.Yearly },
            // "Custom" is a rule the menu couldn't have produced; keep what the event already had.
            _ => _originalRule?.Clone(),
        };
        // Covers "Never", and also "Custom" when there is no earlier rule to copy.
        if (rule is null) return null;

        // A preset that matches the event's own rule keeps that rule, so nothing the menu doesn't
        // show is lost.
        if (Repeat.Kind != RepeatKind.Custom && _originalRule is not null
            && KindOf(_originalRule) == Repeat.Kind)
            rule = _originalRule.Clone();

        // Both ends are cleared and only the one that was chosen is set back, so a rule never
        // carries COUNT and UNTIL at once.
        rule.Count = null;
        rule.Until = null;
        switch (RepeatEnd.Kind)
        {
            case RepeatEndKind.OnDate:
                if (RepeatUntil is not { } until || until.Date < start.Date)
                { error = "The repeat ends before the event starts."; return null; }
                // An all-day repeat ends on its last date; a timed one at the end of its last day.
                rule.Until = IsAllDay
                    ? CalDateTime.FromDate(DateOnly.FromDateTime(until))
                    : CalDateTime.FromUtc(TimeZones.ToUtc(until.Date.AddDays(1).AddSeconds(-1),
                                                          TimeZoneInfo.Local));
                break;
            case RepeatEndKind.AfterCount:
                if (!int.TryParse(RepeatCount, NumberStyles.Integer, CultureInfo.CurrentCulture,
                                  out var count) || count is < 1 or > 9999)
                { error = "Enter how many times the event repeats."; return null; }
                rule.Count = count;
                break;
        }
        return rule;
    }

    /// <summary>True when two drafts would save the same event.</summary>
    private static bool Same(EventDraft a, EventDraft b) =>
        a.Title == b.Title && a.Location == b.Location && a.Notes == b.Notes && a.Url == b.Url
        && a.IsAllDay == b.IsAllDay && a.Start == b.Start && a.End == b.End
        && a.Rule?.ToString() == b.Rule?.ToString() && a.Alarms.SequenceEqual(b.Alarms);

    // --- recurrence ↔ menu ------------------------------------------------------------------------
    /// <summary>Which menu item a rule corresponds to. Anything the menu can't say — a rule with BYDAY
    /// ordinals ("second Thursday"), or one carrying any other rule part, which would rebuild fresh and
    /// drop them — is custom.</summary>
    public static RepeatKind KindOf(RecurrenceRule? rule)
    {
        if (rule is null) return RepeatKind.Never;
        // Any rule part the menu can't show makes the rule custom, because choosing a preset for
        // it would build a new rule without that part.
        if (rule.ByMonth.Count > 0 || rule.ByMonthDay.Count > 0 || rule.BySetPos.Count > 0
            || rule.ByYearDay.Count > 0 || rule.ByWeekNo.Count > 0 || rule.Other.Count > 0)
            return RepeatKind.Custom;

        bool weekdays() => rule.ByDay.Count == 5
            && rule.ByDay.All(d => d.Ordinal is null
                && d.Day is not DayOfWeek.Sunday and not DayOfWeek.Saturday);

        return (rule.Frequency, rule.Interval, rule.ByDay.Count) switch
        {
            (Frequency.Daily, 1, 0) => RepeatKind.Daily,
            (Frequency.Weekly, 1, 5) when weekdays() => RepeatKind.Weekdays,
            (Frequency.Weekly, 1, <= 1) when rule.ByDay.All(d => d.Ordinal is null) => RepeatKind.Weekly,
            (Frequency.Weekly, 2, <= 1) when rule.ByDay.All(d => d.Ordinal is null) => RepeatKind.Biweekly,
            (Frequency.Monthly, 1, 0) => RepeatKind.Monthly,
            (Frequency.Yearly, 1, 0) => RepeatKind.Yearly,
            _ => RepeatKind.Custom,
        };
    }

    private static IReadOnlyList<RepeatOption> BuildRepeatOptions(RecurrenceRule? rule)
    {
        var list = new List<RepeatOption>
        {
            new(RepeatKind.Never, "Never"),
            new(RepeatKind.Daily, "Every Day"),
            new(RepeatKind.Weekdays, "Every Weekday"),
            new(RepeatKind.Weekly, "Every Week"),
            new(RepeatKind.Biweekly, "Every 2 Weeks"),
            new(RepeatKind.Monthly, "Every Month"),
            new(RepeatKind.Yearly, "Every Year"),
        };
        // A custom rule gets a menu item of its own that describes it, so the First lookup in the
        // constructor can find KindOf's answer.
        if (KindOf(rule) == RepeatKind.Custom)
            list.Add(new(RepeatKind.Custom, Describe(rule!)));
        return list;
    }

    /// <summary>The rule in words.</summary>
    public static string Describe(RecurrenceRule rule)
    {
        var unit = rule.Frequency switch
        {
            Frequency.Daily => "day",
            Frequency.Weekly => "week",
            Frequency.Monthly => "month",
            Frequency.Yearly => "year",
            Frequency.Hourly => "hour",
            _ => "time",
        };
        var s = rule.Interval == 1 ? $"Every {unit}" : $"Every {rule.Interval} {unit}s";
        if (rule.ByDay.Count > 0)
        {
            var days = rule.ByDay.Select(d => (d.Ordinal switch
            {
                null => "",
                -1 => "last ",
                1 => "first ",
                2 => "second ",
                3 => "third ",
                4 => "fourth ",
                var n => $"{n}th ",
            }) + Fmt.ShortDay(d.Day));
            // One BYSETPOS picks out a single day from the list, for example "the last of Mon,
            // Tue, Wed, Thu, Fri".
            s += rule.BySetPos is [var pos]
                ? $" on the {(pos == -1 ? "last" : pos switch { 1 => "first", 2 => "second", 3 => "third", 4 => "fourth", _ => $"{pos}th" })} of {string.Join(", ", days)}"
                : " on " + string.Join(", ", days);
        }
        if (rule.ByMonthDay.Count > 0)
            s += $" on day {string.Join(", ", rule.ByMonthDay.Select(d => d == -1 ? "last" : d.ToString(CultureInfo.CurrentCulture)))}";
        if (rule.ByMonth.Count > 0)
            s += $" in {string.Join(", ", rule.ByMonth.Select(m => CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(m)))}";
        return s;
    }

    // --- alerts -----------------------------------------------------------------------------------
    // For an all-day event the offsets count from the start of its first day, so 9 AM the day before
    // is fifteen hours earlier.
    private static IReadOnlyList<AlertOption> BuildAlertOptions(bool allDay, TimeSpan? current)
    {
        var list = allDay
            ? new List<AlertOption>
            {
                new(null, "None"),
                new(TimeSpan.FromHours(9), "On day of event (9 AM)"),
                new(TimeSpan.FromHours(-15), "1 day before (9 AM)"),
                new(TimeSpan.FromHours(-39), "2 days before (9 AM)"),
                new(TimeSpan.FromHours(-159), "1 week before (9 AM)"),
            }
            : new List<AlertOption>
            {
                new(null, "None"),
                new(TimeSpan.Zero, "At time of event"),
                new(TimeSpan.FromMinutes(-5), "5 minutes before"),
                new(TimeSpan.FromMinutes(-10), "10 minutes before"),
                new(TimeSpan.FromMinutes(-15), "15 minutes before"),
                new(TimeSpan.FromMinutes(-30), "30 minutes before"),
                new(TimeSpan.FromHours(-1), "1 hour before"),
                new(TimeSpan.FromHours(-2), "2 hours before"),
                new(TimeSpan.FromDays(-1), "1 day before"),
                new(TimeSpan.FromDays(-2), "2 days before"),
                new(TimeSpan.FromDays(-7), "1 week before"),
            };
        // A stored offset that is not in the list gets an item of its own, so opening and then
        // saving keeps it as it was.
        if (current is { } c && list.All(o => o.Offset != c))
            list.Add(new(c, Describe(c)));
        return list;
    }

    private static string Describe(TimeSpan offset)
    {
        var before = offset < TimeSpan.Zero;
        var span = offset.Duration();
        // Whole days come first, then whole hours, then minutes: -36h gives "36 hours before", and
        // -90min gives "90 minutes before".
        var text = span.TotalDays >= 1 && span.Ticks % TimeSpan.TicksPerDay == 0
            ? $"{span.TotalDays:0} day{(span.TotalDays == 1 ? "" : "s")}"
            : span.TotalHours >= 1 && span.Ticks % TimeSpan.TicksPerHour == 0
                ? $"{span.TotalHours:0} hour{(span.TotalHours == 1 ? "" : "s")}"
                : $"{span.TotalMinutes:0} minutes";
        return $"{text} {(before ? "before" : "after")}";
    }

    // --- save / cancel / delete -------------------------------------------------------------------
    [RelayCommand] private Task Save() => _main.SaveEditorAsync(this);
    [RelayCommand]
    private Task Cancel()
    {
        if (IsNew) { _main.CloseEditor(); return Task.CompletedTask; }
        // Closing an event that exists already just clears the selection; a new event's editor is
        // closed outright, which throws the draft away.
        return _main.DeselectAsync();
    }
    [RelayCommand] private Task Delete() => Occurrence is { } o ? _main.DeleteOccurrenceAsync(o) : Task.CompletedTask;

    [RelayCommand]
    private async Task OpenUrl()
    {
        // Checks HasUrl again at the moment it runs, so only an absolute http or https link is
        // ever passed on.
        if (HasUrl) await _main.OpenUrlAsync(new Uri(Url!.Trim()));
    }

    // --- bound toggles refresh what they gate -----------------------------------------------------
    partial void OnIsAllDayChanged(bool value)
    {
        if (_loading) return;
        // A timed offset means nothing on an all-day event, and the other way round, so the alert
        // goes back to "None" when the kind changes.
        AlertOptions = BuildAlertOptions(value, null);
        Alert = AlertOptions[0];
        if (!value)
        {
            // Switching off all-day: give it the default-length slot an hour after the day starts.
            var day = (StartDate ?? DateTime.Today).AddHours(_main.State.DayStartHour + 1);
            StartTime = Fmt.Time(day);
            EndDate = day.Date;
            EndTime = Fmt.Time(day.AddMinutes(_main.State.DefaultDurationMinutes));
        }
    }

    /// <summary>Moving a range moves its end: pulling the start date back a week re-dates the end a
    /// week earlier too, rather than "ending" before it starts. Running out of range is caught by the
    /// normal negative-duration check when the event is saved.</summary>
    partial void OnStartDateChanged(DateTime? oldValue, DateTime? newValue)
    {
        // A null at either end means there was no range to move, and the loading check keeps the
        // stored end from moving while the form is filled.
        if (_loading || oldValue is null || newValue is null || EndDate is null) return;
        // Only the change in whole days is added, so the time of the end is kept as it was.
        EndDate = EndDate.Value + (newValue.Value.Date - oldValue.Value.Date);
    }
}
