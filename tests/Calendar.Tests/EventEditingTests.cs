/*
 * Tests that drafts become iCalendar events and that editing or deleting one occurrence, the rest
 * of a series or the whole series changes the right occurrences. Most checks serialize and parse
 * back before reading, so they see what would be stored rather than the objects in memory. Series
 * gives a weekly event on Mondays from 8 January 2024 at 10, January lists its occurrences in that
 * month, and Days turns them into one string that a single assertion can compare.
 */
using System.Text.RegularExpressions;
using Calendar.Core;
using Calendar.Core.ICal;

namespace Calendar.Tests;

public class EventEditingTests
{
    static readonly TimeZoneInfo Local = TimeZoneInfo.Local;

    /// <summary>
    /// Round-trips through text with a null second argument, so later reads come only from what
    /// Serialize wrote.
    /// </summary>
    static EventResource Reparse(EventResource r) => EventResource.Parse(r.Href, null, r.Serialize());

    static List<Occurrence> January(EventResource r)
        => r.Occurrences(new DateTime(2024, 1, 1), new DateTime(2024, 2, 1), Local).OrderBy(o => o.Start).ToList();

    /// <summary>
    /// Each occurrence becomes day and hour, so the plain Monday series reads "08 10 15 10 22 10 29
    /// 10".
    /// </summary>
    static string Days(EventResource r) => string.Join(" ", January(r).Select(o => o.Start.ToString("dd HH")));

    /// <summary>Mondays from January 8th at 10, open-ended.</summary>
    static EventResource Series()
    {
        var draft = new EventDraft
        {
            Title = "Sync", Start = new DateTime(2024, 1, 8, 10, 0, 0), End = new DateTime(2024, 1, 8, 11, 0, 0),
            Rule = new RecurrenceRule { Frequency = Frequency.Weekly },
        };
        // The draft goes through NewEvent in the local zone, then into a resource, and is reparsed
        // so tests start from stored text.
        return Reparse(EventResource.Create("s.ics", EventEditing.NewEvent(draft, Local)));
    }

    [Fact]
    public void NewEventFromDraftSerializesAndParsesBackToTheSameEvent()
    {
        // The test needs the system to know Europe/Berlin; the ! makes a missing zone fail with a
        // null reference.
        var berlin = TimeZones.FindSystem("Europe/Berlin")!;
        var draft = new EventDraft
        {
            Title = " Review ", Location = "Room 4", Notes = "Bring, the; notes\nand more", Url = "https://example.com/r?a=1",
            Start = new DateTime(2024, 3, 4, 9, 0, 0), End = new DateTime(2024, 3, 4, 10, 30, 0),
            Alarms = [TimeSpan.FromMinutes(-15), TimeSpan.FromHours(-1)],
            Rule = new RecurrenceRule { Frequency = Frequency.Weekly, Count = 3 },
        };
        // The checks below require a TZID-qualified start, a VTIMEZONE block for that zone and one
        // DISPLAY alarm for each of the two offsets.
        var text = EventResource.Create("n.ics", EventEditing.NewEvent(draft, berlin)).Serialize();
        Assert.Contains("DTSTART;TZID=Europe/Berlin:20240304T090000\r\n", text);
        Assert.Contains("BEGIN:VTIMEZONE\r\nTZID:Europe/Berlin\r\n", text);
        Assert.Equal(2, Regex.Count(text, "BEGIN:VALARM\r\nACTION:DISPLAY"));

        var back = EventResource.Parse("n.ics", null, text);
        var all = back.Occurrences(new DateTime(2024, 3, 1), new DateTime(2024, 4, 1), berlin).ToList();
        // A weekly rule with COUNT=3 from Monday 4 March gives the 4th, 11th and 18th.
        Assert.Equal(new[] { 4, 11, 18 }, all.Select(o => o.Start.Day));
        var read = EventDraft.From(all[0]);
        // The title's spaces are trimmed. The notes, which hold a comma, a semicolon and a
        // newline, and the URL with its query come back unchanged.
        Assert.Equal(("Review", "Room 4", draft.Notes, draft.Url, draft.Start, draft.End, false),
            (read.Title, read.Location, read.Notes, read.Url, read.Start, read.End, read.IsAllDay));
        Assert.Equal(draft.Alarms, read.Alarms);
        Assert.Equal("FREQ=WEEKLY;COUNT=3", read.Rule?.ToString());
    }

    [Fact]
    public void AllDayDraftWritesDatesWithExclusiveEnd()
    {
        // The end date is exclusive, so this trip covers the 10th and 11th.
        var draft = new EventDraft { Title = "Trip", IsAllDay = true, Start = new DateTime(2024, 1, 10), End = new DateTime(2024, 1, 12) };
        var r = Reparse(EventResource.Create("t.ics", EventEditing.NewEvent(draft, Local)));
        var o = Assert.Single(January(r));
        // The single occurrence keeps the 12th as its end, so the exclusive end passes through
        // writing and reading unchanged.
        Assert.Equal((true, new DateTime(2024, 1, 10), new DateTime(2024, 1, 12)), (o.IsAllDay, o.Start, o.End));
    }

    [Fact]
    public void EditThisEventMakesAnOverride()
    {
        var r = Series();
        // The second Monday, 15 January.
        var occ = January(r)[1];
        var draft = EventDraft.From(occ) with { Title = "Moved", Start = occ.Start.AddHours(4), End = occ.End.AddHours(4) };
        // A ThisEvent edit changes only the existing resource; the null result means no second
        // resource comes back.
        Assert.Null(EventEditing.Edit(r, occ, draft, EditScope.ThisEvent, Local, () => "x.ics"));
        r = Reparse(r);
        // Only the 15th moves, from 10 to 14; the other Mondays keep their time.
        Assert.Equal("08 10 15 14 22 10 29 10", Days(r));
        Assert.Equal(new[] { "Sync", "Moved", "Sync", "Sync" }, January(r).Select(o => o.Event.Summary));
    }

    [Fact]
    public void EditFutureEventsSplitsTheSeries()
    {
        var r = Series();
        // The third Monday, 22 January, is where the series is cut.
        var occ = January(r)[2];
        // FutureEvents returns a new resource built with the supplied name. It holds the
        // occurrences from the 22nd on, and the original stops before them.
        var cut = EventEditing.Edit(r, occ, EventDraft.From(occ) with { Title = "Later" }, EditScope.FutureEvents, Local, () => "later.ics");
        Assert.NotNull(cut);
        Assert.Equal("08 10 15 10", Days(Reparse(r)));
        Assert.Equal("22 10 29 10", Days(Reparse(cut)));
        Assert.All(January(cut), o => Assert.Equal("Later", o.Event.Summary));
        // The split-off part gets its own UID, so the two resources are separate events.
        Assert.NotEqual(r.Uid, cut.Uid);
    }

    [Fact]
    public void EditAllEventsMovesTheWholeSeries()
    {
        var r = Series();
        var occ = January(r)[1];
        // Shifting one occurrence by a day with AllEvents moves the whole series from Mondays to
        // Tuesdays.
        var draft = EventDraft.From(occ) with { Start = occ.Start.AddDays(1), End = occ.End.AddDays(1) };
        Assert.Null(EventEditing.Edit(r, occ, draft, EditScope.AllEvents, Local, () => "x.ics"));
        Assert.Equal("09 10 16 10 23 10 30 10", Days(Reparse(r)));
    }

    [Fact]
    public void DeleteWithEachScope()
    {
        var r = Series();
        // Removes only the 15th.
        Assert.Equal(DeleteOutcome.Changed, EventEditing.Delete(r, January(r)[1], EditScope.ThisEvent, Local));
        Assert.Equal("08 10 22 10 29 10", Days(Reparse(r)));

        r = Series();
        // Cutting at the 22nd leaves only the 8th and 15th.
        Assert.Equal(DeleteOutcome.Changed, EventEditing.Delete(r, January(r)[2], EditScope.FutureEvents, Local));
        Assert.Equal("08 10 15 10", Days(Reparse(r)));

        // A FutureEvents delete from the first occurrence, or an AllEvents delete, covers the
        // whole series. It reports DeleteResource instead of Changed.
        Assert.Equal(DeleteOutcome.DeleteResource, EventEditing.Delete(r, January(r)[0], EditScope.FutureEvents, Local));
        Assert.Equal(DeleteOutcome.DeleteResource, EventEditing.Delete(r, January(r)[1], EditScope.AllEvents, Local));
    }
}
