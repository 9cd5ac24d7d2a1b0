/*
 * Tests that run the main window's jobs through MainWindowViewModel on an app harness: navigating
 * views and dates, creating, editing, moving and deleting events, repeating series, search, the
 * calendar list, alerts, the update switch and the narrow layout. Questions the app asks are
 * recorded in the harness Ui's Asked list and answered from its Answers queue. Persisted state is
 * checked by loading it again from the Store. Most tests begin with AddAsync, which saves an event
 * and leaves its editor open, and later steps act on that open editor.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Calendar.Core;
using Calendar.Services;
using Calendar.ViewModels;
using RedCedar.UI;

namespace Calendar.Tests;

/// <summary>Every job the main window offers, run through the main view model as the App joins it.</summary>
public class MainWindowJobsTests
{
    /// <summary>Near today, so search finds it as an upcoming event.</summary>
    static readonly DateTime Day = DateTime.Today.AddDays(3);

    /// <summary>
    /// Matches by title, so a repeating event gives one entry per occurrence shown, and Length
    /// counts its occurrences in view.
    /// </summary>
    static OccurrenceViewModel[] Shown(MainWindowViewModel vm, string title) => vm.Occurrences.Where(o => o.Title == title).ToArray();

    /// <summary>A new event as the grid's drag makes it, saved with the inspector; it stays selected.</summary>
    static async Task<OccurrenceViewModel> AddAsync(MainWindowViewModel vm, DateTime start, string title, Action<EventEditorViewModel>? set = null)
    {
        // Selecting the day first keeps the new event in view, so its occurrence is present after
        // saving.
        vm.SelectDate(start);
        await vm.BeginNewEventAsync(start, start.AddHours(1), false);
        vm.Editor!.Title = title;
        set?.Invoke(vm.Editor);
        await vm.Editor.SaveCommand.ExecuteAsync(null);
        // After a save the editor stays open and the saved occurrence is the selection, which
        // callers use as the new event.
        return vm.SelectedOccurrence!;
    }

    [Fact]
    public async Task Views_and_dates_follow_the_picker_the_arrows_and_the_mini_month()
    {
        var vm = (await AppHarness.StartAsync()).Vm;
        var day = new DateTime(2030, 3, 12);
        vm.SelectDate(day);
        vm.ShowViewCommand.Execute(CalendarViewMode.Month);
        Assert.Equal(Fmt.MonthYear(day), vm.Title);
        // The month view shows whole weeks, so its day count is a multiple of seven.
        Assert.Equal(0, vm.Days.Count % 7);
        vm.NextCommand.Execute(null);
        // In month view Next goes to the first of the next month: 12 March becomes 1 April.
        Assert.Equal(new DateTime(2030, 4, 1), vm.SelectedDate);
        vm.PreviousCommand.Execute(null);
        vm.ShowDay(new DateTime(2030, 3, 20));   // a day double-clicked in the month
        Assert.True(vm.IsDayView);
        Assert.Equal(Fmt.DayTitle(new DateTime(2030, 3, 20)), vm.Title);
        Assert.Equal(Fmt.DayName(new DateTime(2030, 3, 20)), vm.Subtitle);
        vm.ViewMode = CalendarViewMode.Year;     // Ctrl+4
        Assert.Equal("2030", vm.Title);
        // 2030 is not a leap year, so the year view holds 365 days.
        Assert.Equal(365, vm.Days.Count);
        vm.ShowMonth(new DateTime(2030, 7, 1));  // a month title in the year
        Assert.True(vm.IsMonthView);
        // Opening a month from the year view also moves the mini month to it.
        Assert.Equal(new DateTime(2030, 7, 1), vm.MiniMonth);
        vm.MiniNextCommand.Execute(null);
        Assert.Equal(new DateTime(2030, 8, 1), vm.MiniMonth);
        vm.SelectDate(new DateTime(2030, 8, 14)); // a click in the mini month
        vm.IsWeekView = true;
        // Switching to the week view keeps the selected day among the shown days and gives a
        // subtitle.
        Assert.Contains(new DateTime(2030, 8, 14), vm.Days);
        Assert.True(vm.HasSubtitle);
        vm.TodayCommand.Execute(null);
        Assert.Equal(DateTime.Today, vm.SelectedDate);
        // Today changes the date but keeps the week view, and the saved state records that mode.
        Assert.Equal(CalendarViewMode.Week, vm.State.ViewMode);
    }

    [Fact]
    public async Task A_new_event_opens_in_the_inspector_and_lands_in_the_default_calendar()
    {
        var h = await AppHarness.StartAsync();
        var vm = h.Vm;
        vm.SelectDate(Day);
        await vm.NewEventCommand.ExecuteAsync(null);
        Assert.True(vm.Editor!.IsNew);
        // Here the selected day is not today, so the draft opens at 9 on it.
        Assert.Equal(Day.AddHours(9), vm.Occurrences.Single(o => o.IsDraft).Start);
        // At start Home is the default calendar.
        Assert.Same(h.Calendar("Home"), vm.Editor.Calendar);
        vm.Editor.Title = "Dentist";
        await vm.Editor.SaveCommand.ExecuteAsync(null);
        Assert.Same(h.Calendar("Home"), Shown(vm, "Dentist").Single().Calendar);
        // The editor stays open on the saved event.
        Assert.Equal("Dentist", vm.Editor!.Title);

        vm.SetDefaultCalendar(h.Calendar("Work"));   // Use for New Events
        Assert.True(h.Calendar("Work").IsDefault);
        Assert.False(h.Calendar("Home").IsDefault);
        // The default is stored by calendar key, and the flags on both calendars change.
        Assert.Equal(h.Calendar("Work").Key, h.Store.Load().DefaultCalendar);
        var dragged = await AddAsync(vm, Day.AddHours(14), "Planning");
        Assert.Same(h.Calendar("Work"), dragged.Calendar);
        // The store is loaded again to show the event was written to Work's resources on disk.
        Assert.Contains(h.Store.LoadAccount(vm.Accounts[0].Settings.Id).Calendars.Single(c => c.Name == "Work").Resources,
            r => r.Ics.Contains("SUMMARY:Planning"));
    }

    [Fact]
    public async Task The_inspector_edits_every_field_and_asks_before_losing_changes()
    {
        var h = await AppHarness.StartAsync();
        var vm = h.Vm;
        await AddAsync(vm, Day.AddHours(9), "Lunch");
        var ed = vm.Editor!;
        ed.Location = "Cafe";
        ed.Notes = "Bring cash";
        ed.Url = "https://example.com/menu";
        await ed.OpenUrlCommand.ExecuteAsync(null);
        // The URL goes to the Ui, which records what was opened.
        Assert.Equal(new Uri("https://example.com/menu"), h.Ui.Opened.Single());
        var was = ed.StartTime;
        ed.StartTime = Fmt.Time(Day.AddHours(10));
        // CommitStartTime takes the earlier start text. Moving the start from 9 to 10 moves the
        // end from 10 to 11, so the length stays one hour.
        ed.CommitStartTime(was);
        Assert.Equal(Fmt.Time(Day.AddHours(11)), ed.EndTime);
        ed.Alert = ed.AlertOptions.Single(a => a.Offset == TimeSpan.FromMinutes(-15));
        // Changing the calendar moves the event on save, so its occurrence then belongs to Work.
        ed.Calendar = h.Calendar("Work");
        await ed.SaveCommand.ExecuteAsync(null);
        var saved = Shown(vm, "Lunch").Single();
        Assert.Equal((Day.AddHours(10), Day.AddHours(11)), (saved.Start, saved.End));
        Assert.Same(h.Calendar("Work"), saved.Calendar);
        Assert.Equal(("Cafe", "Bring cash", "https://example.com/menu"), (saved.Location, saved.Occurrence!.Event.Description, saved.Occurrence.Event.Url));
        Assert.Equal([TimeSpan.FromMinutes(-15)], EventDraft.From(saved.Occurrence).Alarms);

        // The editor is still open on Lunch, so this save changes the same event again.
        vm.Editor!.IsAllDay = true;
        await vm.Editor.SaveCommand.ExecuteAsync(null);
        Assert.True(Shown(vm, "Lunch").Single().IsAllDay);

        vm.Editor!.Title = "Brunch";
        // Cancelling with an unsaved title asks to save. "Don't Save" drops the change and closes
        // the editor, so Lunch keeps its title.
        h.Ui.Answers.Enqueue("Don't Save");
        await vm.Editor.CancelCommand.ExecuteAsync(null);
        Assert.Equal("Save your changes?", h.Ui.Asked.Last());
        Assert.Null(vm.Editor);
        Assert.Single(Shown(vm, "Lunch"));

        // Once its calendar is read-only the event opens with editing off and a note, and a save
        // returns false.
        h.Calendar("Work").Info.ReadOnly = true;
        await vm.SelectOccurrenceAsync(Shown(vm, "Lunch").Single());
        Assert.False(vm.Editor!.CanEdit);
        Assert.Equal("This calendar is read-only, so its events can't be changed.", vm.Editor.ReadOnlyNote);
        vm.Editor.Title = "Brunch";
        Assert.False(await vm.SaveEditorAsync(vm.Editor));
    }

    [Fact]
    public async Task A_repeating_event_asks_how_far_a_change_or_a_delete_reaches()
    {
        var h = await AppHarness.StartAsync();
        var vm = h.Vm;
        // In month view all five daily occurrences are listed, so the counts below include each
        // one.
        vm.ViewMode = CalendarViewMode.Month;
        await AddAsync(vm, Day.AddHours(8), "Standup", ed =>
        {
            ed.Repeat = ed.RepeatOptions.Single(r => r.Kind == RepeatKind.Daily);
            ed.RepeatEnd = ed.RepeatEndOptions.Single(r => r.Kind == RepeatEndKind.AfterCount);
            ed.RepeatCount = "5";
        });
        Assert.Equal(5, Shown(vm, "Standup").Length);

        await vm.SelectOccurrenceAsync(Shown(vm, "Standup")[1]);
        vm.Editor!.Title = "Standup moved";
        // Answers the scope question so that only the second occurrence is renamed, leaving 4 and
        // 1.
        h.Ui.Answers.Enqueue("Only This Event");
        await vm.Editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal("You're changing a repeating event.", h.Ui.Asked.Last());
        Assert.Equal((4, 1), (Shown(vm, "Standup").Length, Shown(vm, "Standup moved").Length));

        // A new repeat rule applies from the occurrence on, without a question.
        var asked = h.Ui.Asked.Count;
        await vm.SelectOccurrenceAsync(Shown(vm, "Standup")[2]);
        vm.Editor!.RepeatCount = "2";
        await vm.Editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal(asked, h.Ui.Asked.Count);
        Assert.Equal(4, Shown(vm, "Standup").Length);   // 1st, 3rd, then two from the 4th

        await vm.SelectOccurrenceAsync(Shown(vm, "Standup")[0]);
        // The delete asks by title. This answer removes only the first occurrence, leaving 3.
        h.Ui.Answers.Enqueue("Delete This Event Only");
        await vm.Editor!.DeleteCommand.ExecuteAsync(null);
        Assert.Equal("Delete “Standup”?", h.Ui.Asked.Last());
        Assert.Equal(3, Shown(vm, "Standup").Length);
    }

    [Fact]
    public async Task Dragging_moves_or_resizes_an_event_and_a_draft()
    {
        var h = await AppHarness.StartAsync();
        var vm = h.Vm;
        var review = await AddAsync(vm, Day.AddHours(9), "Review");
        // A drag sets both start and end, so the event can change its length as well as its place:
        // 9 to 10 becomes 13 to 15.
        await vm.MoveOccurrenceAsync(review, Day.AddHours(13), Day.AddHours(15));
        Assert.Equal((Day.AddHours(13), Day.AddHours(15)), (Shown(vm, "Review").Single().Start, Shown(vm, "Review").Single().End));
        vm.Editor!.Title = "Design review";          // typed into its open editor, then dragged
        // The title typed into the open editor is saved together with the move.
        await vm.MoveOccurrenceAsync(Shown(vm, "Review").Single(), Day.AddHours(10), Day.AddHours(11));
        Assert.Equal(Day.AddHours(10), Shown(vm, "Design review").Single().Start);

        await vm.BeginNewEventAsync(Day.AddHours(8), Day.AddHours(9), false);
        // Dragging an unsaved draft moves the draft and updates the editor's times.
        await vm.MoveOccurrenceAsync(vm.Occurrences.Single(o => o.IsDraft), Day.AddHours(16), Day.AddHours(17));
        Assert.Equal(Day.AddHours(16), vm.Occurrences.Single(o => o.IsDraft).Start);
        Assert.Equal(Fmt.Time(Day.AddHours(17)), vm.Editor!.EndTime);
    }

    [Fact]
    public async Task The_delete_key_and_the_inspector_delete_after_asking()
    {
        var h = await AppHarness.StartAsync();
        var vm = h.Vm;
        await AddAsync(vm, Day.AddHours(9), "Gym");
        // The first delete is answered Cancel and keeps the event. The second has no queued answer
        // and goes through.
        h.Ui.Answers.Enqueue("Cancel");
        await vm.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.Single(Shown(vm, "Gym"));
        await vm.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.Empty(Shown(vm, "Gym"));
        Assert.Null(vm.Editor);

        await AddAsync(vm, Day.AddHours(9), "Yoga");
        await vm.Editor!.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(Shown(vm, "Yoga"));
        // No resources remain in any calendar, so both deletes reached the data folder.
        Assert.Empty(h.Store.LoadAccount(vm.Accounts[0].Settings.Id).Calendars.SelectMany(c => c.Resources));
    }

    [Fact]
    public async Task Search_lists_matches_under_day_headings_and_opens_one()
    {
        var vm = (await AppHarness.StartAsync()).Vm;
        await AddAsync(vm, Day.AddHours(9), "Piano lesson");
        await AddAsync(vm, Day.AddDays(1).AddHours(9), "Swim", ed => ed.Notes = "after piano");
        await AddAsync(vm, Day.AddHours(11), "Tennis");
        // Searching with nothing selected in the year view. "PIANO" matches one title and one set
        // of notes regardless of case.
        await vm.DeselectAsync();
        vm.ViewMode = CalendarViewMode.Year;
        vm.SearchText = "PIANO";
        Assert.Equal("2 events", vm.SearchSummary);
        // Each day with matches gets a heading, with its results following it: heading, Piano
        // lesson, heading, Swim.
        Assert.Equal([true, false, true, false], vm.SearchResults.Select(r => r.IsHeading));
        Assert.Equal(Fmt.LongDate(Day), vm.SearchResults[0].Heading);
        // Opening a result switches to the day view on its date and opens its editor.
        await vm.OpenSearchResultAsync(vm.SearchResults[3].Item);
        Assert.Equal("Swim", vm.Editor!.Title);
        Assert.Equal((CalendarViewMode.Day, Day.AddDays(1)), (vm.ViewMode, vm.SelectedDate));
        vm.ClearSearchCommand.Execute(null);
        Assert.Empty(vm.SearchResults);
    }

    [Fact]
    public async Task The_calendar_list_shows_hides_renames_makes_and_deletes_calendars()
    {
        var h = await AppHarness.StartAsync();
        var vm = h.Vm;
        var (home, work) = (h.Calendar("Home"), h.Calendar("Work"));
        await AddAsync(vm, Day.AddHours(9), "Homework");
        // Hiding Home hides its events, saves its key as hidden and passes the default to Work, a
        // calendar still shown.
        home.IsVisible = false;
        Assert.Empty(Shown(vm, "Homework"));
        Assert.Equal([home.Key], h.Store.Load().HiddenCalendars);
        Assert.True(work.IsDefault);   // new events go to a calendar that shows
        // ShowOnly acts as a toggle: the first call shows only Home and the second shows the
        // others again.
        vm.ShowOnly(home);
        Assert.Equal((true, false), (home.IsVisible, work.IsVisible));
        vm.ShowOnly(home);
        Assert.True(work.IsVisible);

        // For an existing calendar the result carries no account; the new calendar below is given
        // the first account.
        h.Ui.EditCalendar = () => new CalendarInfoResult("Office", "#C239B3", null!);
        await vm.EditCalendarAsync(work);
        Assert.Equal(("Office", "#C239B3"), (work.Name, work.Info.Color));
        h.Ui.EditCalendar = () => new CalendarInfoResult("Travel", "#00B7C3", vm.Accounts[0]);
        await vm.NewCalendarCommand.ExecuteAsync(null);
        var travel = h.Calendar("Travel");
        // The delete asks first and, with no queued answer, goes through.
        await vm.DeleteCalendarAsync(travel);
        Assert.Equal("Delete “Travel”?", h.Ui.Asked.Last());
        // The stored list shows that the rename was written and that Travel is gone.
        Assert.Equal(["Home", "Office"], h.Store.LoadAccount(vm.Accounts[0].Settings.Id).Calendars.Select(c => c.Name));

        vm.ToggleNavCommand.Execute(null);   // ≡ or Ctrl+Shift+B
        Assert.False(vm.ShowsNav);
        // SaveNow writes the state at once, so the collapsed panel is on disk.
        vm.SaveNow();
        Assert.True(h.Store.Load().NavCollapsed);
    }

    [Fact]
    public async Task A_due_alert_opens_the_reminder_once_also_after_a_restart()
    {
        var h = await AppHarness.StartAsync();
        var start = DateTime.Now.AddMinutes(-2);
        // Rounds down to whole minutes two minutes ago, so an alert at the start time is already
        // due.
        start = start.Date.AddHours(start.Hour).AddMinutes(start.Minute);
        await AddAsync(h.Vm, start, "Call Bob", ed => ed.Alert = ed.AlertOptions.Single(a => a.Offset == TimeSpan.Zero));
        // The app was last checking before the alert fell due; it starts again and its clock ticks twice.
        var state = h.Store.Load();
        // A last check ten minutes ago puts the due alert after it, as if the app had stopped
        // before the alert fell due.
        state.LastAlarmCheckUtc = DateTime.UtcNow.AddMinutes(-10);
        h.Store.Save(state);
        // A fresh view model on the same store and factory acts as the restart.
        var vm = new MainWindowViewModel(h.Store, h.Factory, h.Ui);
        // Tick is private and reached by reflection. Two ticks and a single reminder show that the
        // alert is shown once.
        var tick = typeof(MainWindowViewModel).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        tick.Invoke(vm, null);
        tick.Invoke(vm, null);
        Assert.Equal("Call Bob", h.Ui.Reminders.Single().Title);
    }

    [AvaloniaFact]
    public void The_about_boxs_update_switch_is_saved()
    {
        // Built without StartAsync. The update switch starts on, and clearing it saves
        // CheckForUpdates as false right away.
        var h = new AppHarness();
        var box = (CheckBox)AppUpdates.AboutControls(h.Vm.Updates)!;
        Assert.True(box.IsChecked);
        box.IsChecked = false;
        Assert.False(h.Store.Load().CheckForUpdates);
    }

    [Fact]
    public async Task The_narrow_layout_shows_one_pane_at_a_time_with_back()
    {
        var vm = (await AppHarness.StartAsync()).Vm;
        vm.IsCompact = true;
        // The narrow layout starts on the calendar pane alone.
        Assert.Equal((false, true, false), (vm.ShowsNav, vm.ShowsCalendar, vm.ShowsInspector));
        await vm.NewEventCommand.ExecuteAsync(null);   // Ctrl+N opens the event page too
        // A new event opens the event page, which shows the inspector in place of the calendar.
        Assert.Equal((CompactPage.Event, false, true), (vm.Page, vm.ShowsCalendar, vm.ShowsInspector));
        await vm.BackCommand.ExecuteAsync(null);
        Assert.Equal((CompactPage.View, true, false), (vm.Page, vm.ShowsCalendar, vm.ShowsInspector));
        await vm.BackCommand.ExecuteAsync(null);
        // Back goes from event to view to the calendar list, where the Back button is still shown.
        Assert.Equal((CompactPage.Calendars, true, false), (vm.Page, vm.ShowsNav, vm.ShowsBack));
        vm.IsCompact = false;
        // Leaving the narrow layout shows the list and the calendar side by side.
        Assert.Equal((true, true), (vm.ShowsNav, vm.ShowsCalendar));
    }

    // ---- the rules the jobs rest on ----

    [Fact]
    public async Task The_form_refuses_what_cannot_be_saved_and_knows_when_it_changed()
    {
        var vm = (await AppHarness.StartAsync()).Vm;
        await AddAsync(vm, Day.AddHours(9), "Talk");
        var ed = vm.Editor!;
        // Just saved, so nothing has changed yet.
        Assert.False(ed.IsDirty);
        // An end a day before the start cannot become a draft, and TryDraft gives the reason.
        ed.EndDate = Day.AddDays(-1);
        Assert.False(ed.TryDraft(out _, out var error));
        Assert.Equal("The event ends before it starts.", error);
        ed.StartDate = Day.AddDays(-2);              // the end date moves with the start date
        // The start moves back two days, so the end moves from a day before to three days before,
        // keeping its offset.
        Assert.Equal(Day.AddDays(-3), ed.EndDate);
        (ed.StartDate, ed.EndDate) = (Day, Day);
        ed.StartTime = "noon-ish";
        ed.CommitStartTime(Fmt.Time(Day.AddHours(9)));  // unreadable: put back
        Assert.Equal(Fmt.Time(Day.AddHours(9)), ed.StartTime);
        // The times are 9 to 10 again. A start at 23:30 keeps the hour length, so the end falls at
        // 00:30 on the next day.
        ed.StartTime = Fmt.Time(Day.AddHours(23.5));
        ed.CommitStartTime(Fmt.Time(Day.AddHours(9)));  // the end follows across midnight
        Assert.Equal((Day.AddDays(1), Fmt.Time(Day.AddHours(0.5))), (ed.EndDate, ed.EndTime));
        ed.Repeat = ed.RepeatOptions.Single(r => r.Kind == RepeatKind.Weekly);
        ed.RepeatEnd = ed.RepeatEndOptions.Single(r => r.Kind == RepeatEndKind.OnDate);
        // An end date a week before the start is refused.
        ed.RepeatUntil = Day.AddDays(-7);
        Assert.False(ed.TryDraft(out _, out error));
        Assert.Equal("The repeat ends before the event starts.", error);
        ed.RepeatEnd = ed.RepeatEndOptions.Single(r => r.Kind == RepeatEndKind.AfterCount);
        // A count of zero is refused as well.
        ed.RepeatCount = "0";
        Assert.False(ed.TryDraft(out _, out error));
        ed.RepeatCount = "3";
        // The form now differs from the saved event.
        Assert.True(ed.IsDirty);
        ed.IsAllDay = true;                          // timed alerts make no sense all day
        // In all-day mode the second alert option becomes the day-of-event reminder at 9 AM.
        Assert.Equal("On day of event (9 AM)", ed.AlertOptions[1].Label);
    }

    [Fact]
    public async Task Leaving_an_edit_can_be_cancelled_and_an_untitled_draft_goes_quietly()
    {
        var h = await AppHarness.StartAsync();
        var vm = h.Vm;
        var talk = await AddAsync(vm, Day.AddHours(9), "Talk");
        vm.Editor!.Location = "Hall";
        // Starting a new event with unsaved changes asks first. Cancel keeps the open edit.
        h.Ui.Answers.Enqueue("Cancel");
        await vm.NewEventCommand.ExecuteAsync(null);
        Assert.Equal("Hall", vm.Editor!.Location);
        h.Ui.Answers.Enqueue("Save");
        // Save writes the pending location and then opens the new draft.
        await vm.NewEventCommand.ExecuteAsync(null);
        Assert.Equal("Hall", Shown(vm, "Talk").Single().Location);
        Assert.True(vm.Editor!.IsNew);
        var asked = h.Ui.Asked.Count;
        // Leaving an untitled new draft asks nothing and drops it from the grid.
        await vm.SelectOccurrenceAsync(Shown(vm, "Talk").Single());
        Assert.Equal(asked, h.Ui.Asked.Count);
        Assert.DoesNotContain(vm.Occurrences, o => o.IsDraft);
    }

    [Fact]
    public async Task New_events_start_at_the_next_hour_today_and_go_to_a_writable_calendar()
    {
        var h = await AppHarness.StartAsync();
        var vm = h.Vm;
        vm.TodayCommand.Execute(null);
        await vm.NewEventCommand.ExecuteAsync(null);
        var start = vm.Occurrences.Single(o => o.IsDraft).Start;
        // The draft starts at the next whole hour today. At 23 the next hour is tomorrow, so it
        // falls back to 9 today.
        Assert.Equal(DateTime.Now.Hour == 23 ? DateTime.Today.AddHours(9) : DateTime.Today.AddHours(DateTime.Now.Hour + 1), start);
        vm.CloseEditor();
        vm.SetDefaultCalendar(h.Calendar("Work"));
        h.Calendar("Work").Info.ReadOnly = true;     // a default that became read-only is passed over
        // The default calendar now skips read-only Work and gives Home.
        Assert.Same(h.Calendar("Home"), vm.DefaultCalendar());
        h.Calendar("Home").Info.ReadOnly = true;
        await vm.NewEventCommand.ExecuteAsync(null);
        // With no writable calendar no editor opens, and the app says so.
        Assert.Null(vm.Editor);
        Assert.Equal("No calendar to add to", h.Ui.Asked.Last());
    }
}
