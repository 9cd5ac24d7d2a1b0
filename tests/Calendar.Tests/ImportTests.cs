/*
 * Tests for importing .ics files and opening items passed on the command line, run through the
 * main view model of an app harness. Delegates set on the harness's Ui answer the file picker, the
 * calendar choice and the account editor, and record any messages shown. Results are read back
 * from the data folder. The last test checks that a second start on the same data folder hands its
 * items to the running copy.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Calendar.Core;
using Calendar.Core.Accounts;
using Calendar.ViewModels;
using RedCedar.UI;

namespace Calendar.Tests;

public class ImportTests
{
    /// <summary>
    /// A daily series of five, an override of its 7 January occurrence under the same UID, and an
    /// unrelated Lunch event.
    /// </summary>
    const string Ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//t//t//EN\r\n"
        + "BEGIN:VEVENT\r\nUID:series\r\nDTSTAMP:20250101T000000Z\r\nDTSTART:20250106T090000Z\r\nDTEND:20250106T100000Z\r\nRRULE:FREQ=DAILY;COUNT=5\r\nSUMMARY:Standup\r\nEND:VEVENT\r\n"
        + "BEGIN:VEVENT\r\nUID:series\r\nDTSTAMP:20250101T000000Z\r\nRECURRENCE-ID:20250107T090000Z\r\nDTSTART:20250107T110000Z\r\nDTEND:20250107T120000Z\r\nSUMMARY:Standup moved\r\nEND:VEVENT\r\n"
        + "BEGIN:VEVENT\r\nUID:lunch\r\nDTSTAMP:20250101T000000Z\r\nDTSTART:20250108T120000Z\r\nDTEND:20250108T130000Z\r\nSUMMARY:Lunch\r\nEND:VEVENT\r\n"
        + "END:VCALENDAR\r\n";

    /// <summary>
    /// Writes into the harness folder and returns the path, which the picker delegate hands to the
    /// import.
    /// </summary>
    static string Write(AppHarness h, string name, string text)
    {
        var path = Path.Combine(h.Dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The Work calendar as written to the data folder.</summary>
    static List<string> Saved(AppHarness h) => new AppDataStore(h.Dir).LoadAccount(h.Calendar("Work").Account.Settings.Id)
        .Calendars.Single(c => c.Name == "Work").Resources.Select(r => r.Ics).ToList();

    [Fact]
    public async Task Import_adds_a_series_with_its_override_as_one_resource_and_other_events_apart()
    {
        var h = await AppHarness.StartAsync();
        h.Ui.PickFile = () => Write(h, "team.ics", Ics);
        IReadOnlyList<CalendarViewModel>? offered = null;
        // Records the calendars offered and picks Work.
        h.Ui.ChooseCalendar = c => (offered = c).Single(x => x.Name == "Work");

        await h.Vm.ImportCommand.ExecuteAsync(null);

        Assert.Equal(["Home", "Work"], offered!.Select(c => c.Name));
        var saved = Saved(h);
        Assert.Equal(2, saved.Count);
        // The override is stored in the same resource as its series, and Lunch is stored on its
        // own.
        Assert.Single(saved, s => s.Contains("RECURRENCE-ID") && s.Contains("RRULE"));
        Assert.Single(saved, s => s.Contains("Lunch") && !s.Contains("Standup"));
        // After the import the view jumps to the earliest imported day, 6 January 2025.
        Assert.Equal(new DateTime(2025, 1, 6), h.Vm.SelectedDate.Date);
    }

    [Fact]
    public async Task A_file_that_is_not_a_calendar_says_so_and_a_cancelled_picker_does_nothing()
    {
        var h = await AppHarness.StartAsync();
        // A null path acts as a cancelled picker, and nothing is asked.
        h.Ui.PickFile = () => null!;
        await h.Vm.ImportCommand.ExecuteAsync(null);
        Assert.Empty(h.Ui.Asked);

        // Plain text saved as .ics is refused with a message, and nothing reaches the calendar.
        h.Ui.PickFile = () => Write(h, "notes.ics", "Shopping: milk, eggs\n");
        await h.Vm.ImportCommand.ExecuteAsync(null);
        Assert.Equal(["Couldn't import the file"], h.Ui.Asked);
        Assert.Empty(Saved(h));
    }

    [Fact]
    public async Task Command_line_items_import_files_and_offer_links_as_subscriptions()
    {
        var h = await AppHarness.StartAsync();
        var offered = new List<string>();
        // Records each offered subscription URL and returns false, so no account is added and
        // Accounts stays at one.
        h.Ui.EditAccount = editor => { offered.Add(editor.SubscriptionUrl!); return Task.FromResult(false); };
        h.Ui.ChooseCalendar = c => c.Single(x => x.Name == "Work");

        // A webcal and an https .ics link are offered as subscriptions, the .ics file is imported,
        // and the .txt file is refused by name.
        await h.Vm.OpenItemsAsync([Write(h, "team.ics", Ics), "webcal://example.com/feed.ics",
            "https://example.com/cal/holidays.ics", Write(h, "readme.txt", "hi")]);

        Assert.Equal(2, Saved(h).Count);
        Assert.Equal(["webcal://example.com/feed.ics", "https://example.com/cal/holidays.ics"], offered);
        Assert.Equal(["Calendar can't open “readme.txt”"], h.Ui.Asked);
        Assert.Single(h.Vm.Accounts);
    }

    [AvaloniaFact]
    public async Task A_second_start_on_the_same_data_folder_hands_its_items_to_the_first()
    {
        // Two separate folders: a handoff happens only between starts that share a data folder.
        var dir = Directory.CreateTempSubdirectory("cal-one-").FullName;
        var other = Directory.CreateTempSubdirectory("cal-two-").FullName;
        var window = new Window();
        window.Show();
        var received = new List<string>();
        // Starts listening as the running copy for dir and collects whatever items a later start
        // hands over.
        using (OpenRequests.Start(Application.Current!, CalendarApp.Identity, dir, window, [],
            items => { received.AddRange(items); return Task.CompletedTask; }))
        {
            // A start on a different folder finds no running copy and returns false.
            Assert.False(SingleInstance.HandedOff(CalendarApp.Identity, other, ["--data-dir", other]));
            Assert.True(SingleInstance.HandedOff(CalendarApp.Identity, dir,
                ["--data-dir", dir, "team.ics", "webcal://example.com/feed.ics"]));
            // The handed-over items arrive asynchronously, so the test waits until both are in.
            await WindowStartTests.Until(() => received.Count == 2);
        }
        // The relative file name arrives as a full path and the URL arrives as given. The
        // --data-dir option and its value are not passed on.
        Assert.Equal([Path.GetFullPath("team.ics"), "webcal://example.com/feed.ics"], received);
        // Once the first copy has ended, the next start runs on its own.
        Assert.False(SingleInstance.HandedOff(CalendarApp.Identity, dir, ["--data-dir", dir]));
    }
}
