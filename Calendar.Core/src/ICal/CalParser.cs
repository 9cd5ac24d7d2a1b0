namespace Calendar.Core.ICal;

/// <summary>
/// Text that is not an iCalendar object. The message is a sentence the reader can be shown as it
/// is, because importing a file reports it in a dialog.
/// </summary>
public sealed class CalendarFormatException(string message) : FormatException(message);

/// <summary>
/// Reads iCalendar text (RFC 5545) into components. Values are kept raw and still escaped, so
/// what the program does not understand is written back exactly as it came.
/// </summary>
public static class CalParser
{
    /// <summary>The VCALENDAR the text holds. Anything after its END line is not read.</summary>
    public static CalComponent ParseCalendar(string text)
    {
        CalComponent? calendar = null;
        var open = new Stack<CalComponent>();
        foreach (var (number, line) in Unfold(text))
        {
            var (name, parameters, value) = Split(line, number, calendar is null);
            if (calendar is null && (name != "BEGIN" || !value.Trim().Equals("VCALENDAR", StringComparison.OrdinalIgnoreCase)))
            {
                // The first line decides: web servers answer a dead address with an HTML page.
                throw NotACalendar();
            }
            if (name == "BEGIN")
            {
                var component = new CalComponent(value.Trim());
                if (open.TryPeek(out var parent))
                {
                    parent.Children.Add(component);
                }
                calendar ??= component;
                open.Push(component);
            }
            else if (name == "END")
            {
                if (!value.Trim().Equals(open.Peek().Name, StringComparison.OrdinalIgnoreCase))
                {
                    throw new CalendarFormatException($"Line {number} of the calendar closes a {value.Trim()} that isn't open.");
                }
                open.Pop();
                if (open.Count == 0)
                {
                    return calendar!;
                }
            }
            else
            {
                open.Peek().Properties.Add(new CalProperty(name, value, parameters));
            }
        }
        throw calendar is null ? NotACalendar() : new CalendarFormatException("The calendar is cut off before its end.");
    }

    private static CalendarFormatException NotACalendar() => new("This isn't a calendar (.ics) file.");

    /// <summary>
    /// Logical lines with the number of the physical line each starts on. A line that begins with
    /// a space or tab continues the one before it, less that one character.
    /// </summary>
    private static IEnumerable<(int Number, string Line)> Unfold(string text)
    {
        var lines = text.TrimStart('\uFEFF').ReplaceLineEndings("\n").Split('\n');
        var start = 0;
        string? current = null;
        for (var i = 0; i < lines.Length; i++)
        {
            if (current is not null && lines[i] is [' ' or '\t', ..])
            {
                current += lines[i][1..];
                continue;
            }
            if (!string.IsNullOrWhiteSpace(current))
            {
                yield return (start + 1, current);
            }
            current = lines[i];
            start = i;
        }
        if (!string.IsNullOrWhiteSpace(current))
        {
            yield return (start + 1, current);
        }
    }

    /// <summary>
    /// Name, parameters and raw value of a content line. Quoted parameter values may hold ':', ';'
    /// and ','; a single quoted value loses its quotes, a list of them keeps its own.
    /// </summary>
    private static (string Name, Dictionary<string, string> Parameters, string Value) Split(string line, int number, bool first)
    {
        var i = NameEnd(line, 0);
        var name = line[..i].ToUpperInvariant();
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (i > 0 && i < line.Length && line[i] == ';')
        {
            var nameStart = i + 1;
            i = NameEnd(line, nameStart);
            if (i == nameStart || i >= line.Length || line[i] != '=')
            {
                throw Bad();
            }
            var valueStart = ++i;
            var quoted = false;
            for (; i < line.Length && (quoted || line[i] is not (';' or ':')); i++)
            {
                quoted ^= line[i] == '"';
            }
            var raw = line[valueStart..i];
            parameters[line[nameStart..(valueStart - 1)]] = raw.Length >= 2 && raw[0] == '"' && raw.IndexOf('"', 1) == raw.Length - 1 ? raw[1..^1] : raw;
        }
        if (i <= 0 || i >= line.Length || line[i] != ':')
        {
            throw Bad();
        }
        return (name, parameters, line[(i + 1)..]);

        CalendarFormatException Bad() => first ? NotACalendar() : new($"Line {number} of the calendar can't be read.");
    }

    /// <summary>Where a property or parameter name (letters, digits and '-') that starts at <paramref name="start"/> ends.</summary>
    private static int NameEnd(string line, int start)
    {
        var i = start;
        while (i < line.Length && (char.IsAsciiLetterOrDigit(line[i]) || line[i] == '-'))
        {
            i++;
        }
        return i;
    }
}
