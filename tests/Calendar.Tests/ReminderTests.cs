/*
 * Checks which of one meeting's alarms Reminders.Due reports for a UTC window, using the meeting's
 * occurrences as seen from Berlin.
 */
using Calendar.Core;
using Calendar.Core.ICal;

namespace Calendar.Tests;

public class ReminderTests
{
    static readonly TimeZoneInfo Berlin = TimeZones.FindSystem("Europe/Berlin")!;

    /// <summary>
    /// The meeting runs 10:00–11:00Z on 10 January. Its three alarms fire at 09:45 (15 minutes
    /// before start), 11:00 (at the end) and 08:00 (a fixed time).
    /// </summary>
    static readonly EventResource Meeting = EventResource.Parse("m.ics", null, string.Join("\n",
        "BEGIN:VCALENDAR", "BEGIN:VEVENT", "UID:m", "DTSTART:20240110T100000Z", "DTEND:20240110T110000Z",
        "BEGIN:VALARM", "ACTION:DISPLAY", "TRIGGER:-PT15M", "END:VALARM",
        "BEGIN:VALARM", "ACTION:DISPLAY", "TRIGGER;RELATED=END:PT0S", "END:VALARM",
        "BEGIN:VALARM", "ACTION:DISPLAY", "TRIGGER;VALUE=DATE-TIME:20240110T080000Z", "END:VALARM",
        "END:VEVENT", "END:VCALENDAR"));

    /// <summary>
    /// Fire times come back as hour*100+minute, sorted; 09:45 becomes 945.
    /// </summary>
    static int[] DueHours(int afterHour, int afterMinute, int untilHour)
    {
        var occurrences = Meeting.Occurrences(new DateTime(2024, 1, 9), new DateTime(2024, 1, 12), Berlin);
        return Reminders.Due(occurrences, Utc(afterHour, afterMinute), Utc(untilHour, 0), Berlin)
            .Select(d => d.FireUtc.Hour * 100 + d.FireUtc.Minute).Order().ToArray();
    }

    static DateTime Utc(int h, int m) => new(2024, 1, 10, h, m, 0, DateTimeKind.Utc);

    [Fact]
    public void RelativeAndAbsoluteAlarmsFallDueInTheirWindow()
    {
        Assert.Equal(new[] { 800, 945, 1100 }, DueHours(7, 0, 12));
        // A window from 9:00 to 10:00 catches only the 09:45 alarm.
        Assert.Equal(new[] { 945 }, DueHours(9, 0, 10));
        // The window's start is excluded and its end included, so no alarm comes twice.
        Assert.Equal(new[] { 1100 }, DueHours(9, 45, 11));
        // The 11:00 alarm sits on the window's excluded start, so nothing is due.
        Assert.Empty(DueHours(11, 0, 12));
    }
}
