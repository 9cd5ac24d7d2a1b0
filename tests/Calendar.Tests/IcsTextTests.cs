/*
 * Tests for the iCalendar reader and writer. They check that unknown properties, parameters and
 * components survive a round trip, that escapes in text values are undone on reading and redone on
 * writing, and that long lines fold at 75 UTF-8 bytes without splitting a character. Text that is
 * not a well-formed calendar must raise CalendarFormatException with a message that ends in a full
 * stop.
 */
using System.Text;
using Calendar.Core;
using Calendar.Core.ICal;

namespace Calendar.Tests;

public class IcsTextTests
{
    /// <summary>
    /// Drops each CRLF-plus-space fold marker, so texts folded at different points compare equal.
    /// </summary>
    static string Unfold(string s) => s.Replace("\r\n ", "");

    [Fact]
    public void UnknownPartsEscapesAndFoldsSurviveParseAndSerialize()
    {
        var ics = string.Join("\r\n",
            "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//Test//EN", "X-WR-CALNAME:Team",
            "BEGIN:VEVENT", "UID:rt-1", "DTSTAMP:20240101T000000Z",
            "DTSTART:20240105T090000Z", "DTEND:20240105T100000Z",
            @"SUMMARY:Budget\, Q1\; draft \\ notes",
            @"DESCRIPTION:Line one\nLine two is long enough that a writer has to fold it",
            "  somewhere after the seventy-fifth octet",
            "ATTENDEE;CN=\"Doe, Jane\";PARTSTAT=ACCEPTED;X-ODD=\"a:b;c\":mailto:jane@example.com",
            "X-CUSTOM;X-PARAM=1:kept as is",
            "BEGIN:VALARM", "ACTION:AUDIO", "TRIGGER:-PT5M", "X-ALARM-THING:yes", "END:VALARM",
            "END:VEVENT", "END:VCALENDAR", "");

        var resource = EventResource.Parse("rt.ics", "\"1\"", ics);
        var evt = resource.Primary!;
        Assert.Equal(@"Budget, Q1; draft \ notes", evt.Summary);
        Assert.StartsWith("Line one\nLine two", evt.Description);
        Assert.EndsWith("fold it somewhere after the seventy-fifth octet", evt.Description);
        Assert.Equal(new Attendee("Doe, Jane", "jane@example.com", AttendeeStatus.Accepted), Assert.Single(evt.Attendees));

        var written = resource.Serialize();
        // Equal after unfolding means the writer reproduces the input exactly, with the X- lines,
        // the alarm's unknown line, the quoting and the escapes, apart from where it folds.
        Assert.Equal(Unfold(ics), Unfold(written));
        Assert.All(written.Split("\r\n"), line => Assert.True(Encoding.UTF8.GetByteCount(line) <= 75, line));
    }

    [Fact]
    public void FoldsAt75OctetsWithoutSplittingCharacters()
    {
        // Mixes 2-byte, 3-byte and 4-byte UTF-8 characters, the emoji being a surrogate pair in
        // UTF-16. Twelve copies make the value span several folded lines.
        var text = string.Concat(Enumerable.Repeat("Grüße 日本語 😀 ", 12));
        var calendar = EventResource.NewCalendar();
        calendar.SetText("X-WR-CALNAME", text);

        var bytes = Encoding.UTF8.GetBytes(CalWriter.Write(calendar));
        // This encoding throws on invalid bytes, so a fold cut inside a multibyte sequence would
        // fail to decode.
        var strict = new UTF8Encoding(false, true);
        var lines = strict.GetString(bytes).Split("\r\n");
        Assert.True(lines.Length > 5);
        Assert.All(lines, line => Assert.True(strict.GetByteCount(line) <= 75));
        // Every line break falls between whole characters, so each line decodes on its own.
        foreach (var line in lines)
            Assert.Equal(line, strict.GetString(strict.GetBytes(line)));
        // Looks at each line's first character after any fold space. A low surrogate there would
        // mean an emoji was split across two lines.
        Assert.DoesNotContain(lines, l => l.Length > 0 && char.IsLowSurrogate(l[l[0] == ' ' ? 1 : 0]));
        Assert.Equal(text, CalParser.ParseCalendar(strict.GetString(bytes)).Text("X-WR-CALNAME"));
    }

    /// <summary>
    /// Cases: an HTML page, empty text, a calendar that never ends, a line without a colon, and an
    /// END that matches no BEGIN.
    /// </summary>
    [Theory]
    [InlineData("<!DOCTYPE html><html><body>Not found</body></html>")]
    [InlineData("")]
    [InlineData("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:x\r\n")]
    [InlineData("BEGIN:VCALENDAR\r\nthis is not a content line\r\nEND:VCALENDAR\r\n")]
    [InlineData("BEGIN:VCALENDAR\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n")]
    public void TextThatIsNotACalendarThrowsCalendarFormatException(string text)
    {
        var e = Assert.Throws<CalendarFormatException>(() => EventResource.Parse("x.ics", null, text));
        Assert.EndsWith(".", e.Message);
    }
}
