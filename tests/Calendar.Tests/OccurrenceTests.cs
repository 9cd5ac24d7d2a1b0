/*
 * Checks how calendar text becomes dated occurrences shown in a local zone, and how the weekday
 * parts of a recurrence rule are read and written back. Each test builds a calendar of one file
 * with Resource, then calls Expand, which asks for occurrences inside a month window of 2024 and
 * sorts them by start. The sorting is what lets later asserts pick occurrences by list position.
 */
using Calendar.Core;
using Calendar.Core.ICal;

namespace Calendar.Tests;

public class OccurrenceTests
{
    /// <summary>
    /// Forced non-null, so these tests need the zone on the machine. In January Berlin is UTC+1, so
    /// 15:00Z shows as 16:00.
    /// </summary>
    static readonly TimeZoneInfo Berlin = TimeZones.FindSystem("Europe/Berlin")!;

    /// <summary>
    /// The spread places the caller's lines between the calendar header and footer. Lines are
    /// joined with a bare "\n".
    /// </summary>
    static EventResource Resource(params string[] lines)
        => EventResource.Parse("r.ics", null, string.Join("\n", ["BEGIN:VCALENDAR", "VERSION:2.0", .. lines, "END:VCALENDAR"]));

    /// <summary>
    /// The window runs from the first of fromMonth to the first of toMonth. The defaults cover
    /// January 2024.
    /// </summary>
    static List<Occurrence> Expand(EventResource r, TimeZoneInfo local, int fromMonth = 1, int toMonth = 2)
        => r.Occurrences(new DateTime(2024, fromMonth, 1), new DateTime(2024, toMonth, 1), local).OrderBy(o => o.Start).ToList();

    [Fact]
    public void SingleUtcEventShowsInLocalTimeInsideTheWindowOnly()
    {
        var r = Resource("BEGIN:VEVENT", "UID:a", "DTSTART:20240110T150000Z", "DTEND:20240110T160000Z", "END:VEVENT");
        // Traced: 15:00Z plus Berlin's one winter hour gives 16:00–17:00 local.
        var o = Assert.Single(Expand(r, Berlin));
        Assert.Equal((new DateTime(2024, 1, 10, 16, 0, 0), new DateTime(2024, 1, 10, 17, 0, 0), false), (o.Start, o.End, o.IsRecurring));
        // The same event asked for over February and March yields nothing.
        Assert.Empty(Expand(r, Berlin, 2, 3));
    }

    [Fact]
    public void AllDayEventWithoutEndLastsOneDay()
    {
        // The event has neither DTEND nor DURATION, so the expected end is the next midnight.
        var r = Resource("BEGIN:VEVENT", "UID:b", "DTSTART;VALUE=DATE:20240112", "END:VEVENT");
        var o = Assert.Single(Expand(r, Berlin));
        Assert.True(o.IsAllDay);
        Assert.Equal((new DateTime(2024, 1, 12), new DateTime(2024, 1, 13)), (o.Start, o.End));
    }

    [Fact]
    public void WeeklyFloatingSeriesHonoursExdateRdateAndOverride()
    {
        // 1 January 2024 is a Monday, so the rule's six instances are the 1st, 3rd, 8th, 10th,
        // 15th and 17th. EXDATE removes the 3rd, RDATE adds the 6th at 12:00, and the second
        // VEVENT moves the 8th to 11:00. The 17th still appears, so COUNT is spent before
        // exclusions are taken out. The times carry no zone, so they stay at the same wall-clock
        // hour in Berlin.
        var r = Resource(
            "BEGIN:VEVENT", "UID:c", "SUMMARY:Standup", "DTSTART:20240101T090000", "DTEND:20240101T093000",
            "RRULE:FREQ=WEEKLY;BYDAY=MO,WE;COUNT=6", "EXDATE:20240103T090000", "RDATE:20240106T120000", "END:VEVENT",
            "BEGIN:VEVENT", "UID:c", "SUMMARY:Moved", "RECURRENCE-ID:20240108T090000",
            "DTSTART:20240108T110000", "DTEND:20240108T113000", "END:VEVENT");
        var list = Expand(r, Berlin);
        Assert.Equal(new[] { "01 09:00", "06 12:00", "08 11:00", "10 09:00", "15 09:00", "17 09:00" },
            list.Select(o => o.Start.ToString("dd HH:mm")));
        Assert.All(list, o => Assert.True(o.IsRecurring));
        // Index 2 is the overridden instance: it takes the override's summary and keeps its
        // RECURRENCE-ID as OriginalStart.
        Assert.Equal("Moved", list[2].Event.Summary);
        Assert.Equal(new DateTime(2024, 1, 8, 9, 0, 0), list[2].OriginalStart.Value);
        // Index 1 is the added date of the 6th; it gets the series' 30-minute length from DTSTART
        // to DTEND.
        Assert.Equal(TimeSpan.FromMinutes(30), list[1].End - list[1].Start);
        // An hourly rule with no end stops at its cap instead of running to the end of time.
        Assert.True(RecurrenceRule.TryParse("FREQ=HOURLY", out var hourly));
        Assert.Equal(100001, hourly.Expand(new DateTime(2024, 1, 1), null).Count());
    }

    [Fact]
    public void MonthlyLastFridayInACalendarDefinedZoneFollowsItsDaylightRules()
    {
        // The zone is defined only inside the calendar: -05:00 from the first Sunday of November,
        // -04:00 from the second Sunday of March. In 2024 that change falls on 10 March.
        var r = Resource(
            "BEGIN:VTIMEZONE", "TZID:Custom Eastern",
            "BEGIN:STANDARD", "DTSTART:20071104T020000", "TZOFFSETFROM:-0400", "TZOFFSETTO:-0500", "RRULE:FREQ=YEARLY;BYMONTH=11;BYDAY=1SU", "END:STANDARD",
            "BEGIN:DAYLIGHT", "DTSTART:20070311T020000", "TZOFFSETFROM:-0500", "TZOFFSETTO:-0400", "RRULE:FREQ=YEARLY;BYMONTH=3;BYDAY=2SU", "END:DAYLIGHT",
            "END:VTIMEZONE",
            "BEGIN:VEVENT", "UID:d", "DTSTART;TZID=Custom Eastern:20240126T100000", "DURATION:PT1H",
            "RRULE:FREQ=MONTHLY;BYDAY=-1FR", "END:VEVENT");
        // Expanded in UTC from January to the first of May. The event is at 10:00 local, which
        // gives 15:00Z in winter and 14:00Z from the 29 March Friday on.
        var list = Expand(r, TimeZoneInfo.Utc, 1, 5);
        Assert.Equal(new[] { "01-26 15:00", "02-23 15:00", "03-29 14:00", "04-26 14:00" }, list.Select(o => o.Start.ToString("MM-dd HH:mm")));
        // DURATION gives each occurrence one hour, on both sides of the offset change.
        Assert.All(list, o => Assert.Equal(TimeSpan.FromHours(1), o.End - o.Start));
    }

    [Theory]
    [InlineData("MO", DayOfWeek.Monday, null)]
    [InlineData("2TU", DayOfWeek.Tuesday, 2)]
    [InlineData(" -1fr ", DayOfWeek.Friday, -1)]
    public void WeekdayNumReadsAndWritesRuleForms(string text, DayOfWeek day, int? ordinal)
    {
        // The third case shows parsing trims spaces and accepts lower case.
        Assert.True(WeekdayNum.TryParse(text, out var w));
        Assert.Equal(new WeekdayNum(day, ordinal), w);
        // Writing back gives the trimmed, upper-case form; a null ordinal writes the day code
        // alone.
        Assert.Equal(text.Trim().ToUpperInvariant(), w.ToString());
        Assert.True(RecurrenceRule.TryParse("FREQ=MONTHLY;BYDAY=" + text, out var rule));
        // The rule writes its BYDAY part in WeekdayNum's own form.
        Assert.Equal("FREQ=MONTHLY;BYDAY=" + w, rule.ToString());
    }

    [Theory]
    [InlineData("XX")]
    [InlineData("0MO")]
    [InlineData("")]
    public void WeekdayNumRejectsOtherText(string text) => Assert.False(WeekdayNum.TryParse(text, out _));
}
