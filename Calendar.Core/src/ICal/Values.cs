/*
 * Models iCalendar data: components that hold ordered property lists and child components, text
 * escaping, date-time and duration values, and the mapping of TZID strings to time zones.
 * Component lookups compare names without regard to case. CalDateTime parses property values into
 * a date, UTC, zoned or floating kind, and converts them to UTC or local time through a
 * TimeZoneResolver. The resolver tries system zones before the calendar's own VTIMEZONE
 * definitions and caches each answer. CalDuration reads and writes duration strings as TimeSpan
 * values.
 */
using System.Globalization;
using System.Text;

namespace Calendar.Core.ICal;

/// <summary>
/// An iCalendar component with its properties and nested components.
/// </summary>
public sealed class CalComponent(string name)
{
    /// <summary>
    /// The name is stored upper-cased, but every lookup below still compares names ignoring case,
    /// so callers may pass any casing.
    /// </summary>
    public string Name { get; } = name.ToUpperInvariant();
    public List<CalProperty> Properties { get; } = [];
    public List<CalComponent> Children { get; } = [];

    public CalProperty? Property(string name)
        => Properties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<CalProperty> All(string name)
        => Properties.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<CalComponent> Components(string name)
        => Children.Where(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Raw value of a property. <c>null</c> if absent.</summary>
    public string? Value(string name) => Property(name)?.Value;

    /// <summary>Value of a text property with backslash escapes resolved.</summary>
    public string? Text(string name) => Property(name)?.Text;

    public CalProperty? Set(string name, string? value, Dictionary<string, string?>? parameters = null)
    {
        // The index of the first match is taken before removal so that a replacement keeps its
        // original position. For example, with [A, B, C], Set("b", x) finds index 1, removal
        // leaves [A, C], and inserting gives [A, x, C]. Every removed copy sits at or after that
        // index, so it stays valid. When the match was last, the index equals Count and the
        // property is appended.
        var index = Properties.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Remove(name);
        // A null value acts as a delete: every property of that name is removed and null is
        // returned.
        if (value is null) return null;
        var property = new CalProperty(name, value, parameters);
        if (index < 0 || index >= Properties.Count)
            Properties.Add(property);
        else
            Properties.Insert(index, property);
        return property;
    }

    /// <summary>
    /// Null or empty text removes the property rather than writing an empty value.
    /// </summary>
    public void SetText(string name, string? text)
        => Set(name, string.IsNullOrEmpty(text) ? null : CalText.Escape(text));

    public void Remove(string name)
        => Properties.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The copy is deep: each property goes through its own Clone, and children are cloned
    /// recursively.
    /// </summary>
    public CalComponent Clone()
    {
        var copy = new CalComponent(Name);
        copy.Properties.AddRange(Properties.Select(p => p.Clone()));
        copy.Children.AddRange(Children.Select(c => c.Clone()));
        return copy;
    }

    public override string ToString() => CalWriter.Write(this);
}

// --------------------------------------------------------------------------

internal static class CalText
{
    public static string Unescape(string value)
    {
        // With no backslash, the input string itself is returned without allocating.
        if (value.IndexOf('\\') < 0) return value;
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            // A backslash that ends the string fails this test and is kept as written.
            if (ch == '\\' && i + 1 < value.Length)
            {
                // Only n or N maps to a newline. Any other escaped character stands for itself, so
                // "\;" gives ";" and "\\" gives one backslash.
                ch = value[++i] switch { 'n' or 'N' => '\n', var other => other };
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    public static string Escape(string text)
    {
        // Backslashes are doubled first, so the backslashes added by the later replacements are
        // not doubled again. CRLF and lone CR become LF before LF is turned into the two
        // characters "\n". For example, "a;b" CRLF "c" becomes "a\;b\nc".
        return text
            .Replace("\\", @"\\")
            .Replace(";", @"\;")
            .Replace(",", @"\,")
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Replace("\n", @"\n");
    }
}

// --------------------------------------------------------------------------
// RFC 5545 §3.3.5 date-time values

public readonly record struct CalDateTime(DateTime Value, CalTimeKind Kind, string? TzId = null)
{
    /// <summary>Date without wall-clock time (recurrence "all day" marker).</summary>
    public bool IsDate => Kind is CalTimeKind.Date;

    /// <summary>
    /// The date is stored at midnight; only its date part is ever formatted.
    /// </summary>
    public static CalDateTime FromDate(DateOnly date)
        => new(date.ToDateTime(TimeOnly.MinValue), CalTimeKind.Date);

    /// <summary>
    /// The DateTime kind is cleared so that meaning lives only in CalTimeKind; Value keeps the UTC
    /// clock digits.
    /// </summary>
    public static CalDateTime FromUtc(DateTime utc)
        => new(DateTime.SpecifyKind(utc, DateTimeKind.Unspecified), CalTimeKind.Utc);

    public static CalDateTime InZone(DateTime wallClock, TimeZoneInfo zone)
        => new(DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified), CalTimeKind.Zoned, TimeZones.IanaId(zone));

    public CalDateTime WithValue(DateTime value)
        => this with { Value = DateTime.SpecifyKind(value, DateTimeKind.Unspecified) };

    /// <summary>
    /// A zoned value whose TZID cannot be resolved falls back to the local zone. Date and floating
    /// values are read as local wall-clock times.
    /// </summary>
    public DateTime ToUtc(TimeZoneResolver zones, TimeZoneInfo local) => Kind switch
    {
        CalTimeKind.Utc => DateTime.SpecifyKind(Value, DateTimeKind.Utc),
        CalTimeKind.Zoned => TimeZones.ToUtc(Value, zones.Resolve(TzId) ?? local),
        _ => TimeZones.ToUtc(Value, local),
    };

    /// <summary>
    /// Date and floating values have no zone, so they come back unchanged. Other kinds go through
    /// UTC into the local zone, and the result has its kind cleared.
    /// </summary>
    public DateTime ToLocal(TimeZoneResolver zones, TimeZoneInfo local) => Kind switch
    {
        CalTimeKind.Date or CalTimeKind.Floating => Value,
        _ => DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(ToUtc(zones, local), local), DateTimeKind.Unspecified),
    };

    /// <summary>Comparison/dictionary key. Zoned values normalise to UTC so that
    /// exception instances match occurrences regardless of TZID spelling.</summary>
    public string InstanceKey(TimeZoneResolver zones, TimeZoneInfo local)
        => IsDate
            ? Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
            : ToUtc(zones, local).ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Zoned and floating values share the suffix-free form; the zone travels only in the TZID
    /// parameter from FormatParameters.
    /// </summary>
    public string Format() => Kind switch
    {
        CalTimeKind.Date => Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
        CalTimeKind.Utc => Value.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
        _ => Value.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// UTC and floating values yield an empty dictionary. A zoned value without a TzId gets no
    /// TZID, so it reads back as floating.
    /// </summary>
    public Dictionary<string, string?> FormatParameters()
    {
        var p = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (Kind is CalTimeKind.Date) p["VALUE"] = "DATE";
        if (Kind is CalTimeKind.Zoned && TzId is not null) p["TZID"] = TzId;
        return p;
    }

    public CalProperty ToProperty(string name) => new(name, Format(), FormatParameters());

    // ----- parsing ------------------------------------------------------

    public static CalDateTime? FromProperty(CalProperty? p)
        => p is not null && TryParse(p.Value, p.Param("TZID"), p.Param("VALUE"), out var result) ? result : null;

    /// <summary>Multi-valued form (EXDATE, RDATE): comma separated.</summary>
    public static IEnumerable<CalDateTime> ListFromProperty(CalProperty p)
    {
        // For PERIOD lists, each item is start/end or start/duration, and only the start is kept.
        // VALUE is not passed on, so a start parses as a date only when it is eight characters
        // long. Empty items fail TryParse and are skipped.
        if (p.Param("VALUE")?.Equals("PERIOD", StringComparison.OrdinalIgnoreCase) == true)
        {
            foreach (var item in p.Value.Split(','))
            {
                var start = item.Split('/')[0];
                if (TryParse(start, p.Param("TZID"), null, out var dt)) yield return dt;
            }
            yield break;
        }

        // Entries are trimmed and empty ones dropped. Entries that fail to parse are skipped
        // silently rather than failing the whole list.
        foreach (var item in p.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (TryParse(item, p.Param("TZID"), p.Param("VALUE"), out var dt)) yield return dt;
    }

    public static bool TryParse(string text, string? tzid, string? valueType, out CalDateTime result)
    {
        result = default;
        text = text.Trim();

        // Eight characters, or VALUE=DATE, selects the date form. With VALUE=DATE, a longer
        // date-time text keeps only its first eight characters, and its time is dropped.
        if (text.Length == 8 || valueType?.Equals("DATE", StringComparison.OrdinalIgnoreCase) == true)
        {
            if (text.Length >= 8 && DateTime.TryParseExact(text[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                result = new(d, CalTimeKind.Date);
                return true;
            }
            return false;
        }

        // A trailing Z in either case marks UTC and is stripped before the exact parse.
        var isUtc = text.EndsWith('Z') || text.EndsWith('z');
        var core = isUtc ? text[..^1] : text;

        // Seconds are optional; a yyyyMMdd'T'HHmm value parses with zero seconds.
        if (!DateTime.TryParseExact(core, ["yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return false;

        // A TZID on a UTC value is ignored. Surrounding double quotes on the TZID are trimmed.
        if (isUtc)
            result = new(dt, CalTimeKind.Utc);
        else if (!string.IsNullOrWhiteSpace(tzid))
            result = new(dt, CalTimeKind.Zoned, tzid.Trim('"'));
        else
            result = new(dt, CalTimeKind.Floating);
        return true;
    }
}

// --------------------------------------------------------------------------
// RFC 5545 §3.3.6 ISO 8601 duration

public static class CalDuration
{
    public static bool TryParse(string? text, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Upper-casing lets lower-case designators such as "pt1h" parse.
        var s = text.Trim().ToUpperInvariant();

        var negative = false;
        var i = 0;
        // The empty-string case was rejected above, so s[0] exists. A leading plus sign is
        // accepted and has no effect.
        if (s[i] is '+' or '-') negative = s[i++] == '-';
        if (i >= s.Length || s[i++] != 'P') return false;

        // A number of -1 means no digits are pending, so a designator without digits before it
        // fails. For example, "P1DT2H30M" adds one day, sets the time flag at T, then adds two
        // hours and thirty minutes.
        var time = false; long number = -1; var total = TimeSpan.Zero;
        for (; i < s.Length; i++)
        {
            var c = s[i];
            if (char.IsAsciiDigit(c)) { number = (number < 0 ? 0 : number * 10) + (c - '0'); continue; }
            if (c == 'T') { time = true; continue; }
            if (number < 0) return false;

            // W and D are valid only before T, and H, M and S only after it. M therefore always
            // means minutes, and any other letter fails.
            TimeSpan? unit = c switch
            {
                'W' when !time => TimeSpan.FromDays(7 * number),
                'D' when !time => TimeSpan.FromDays(number),
                'H' when time => TimeSpan.FromHours(number),
                'M' when time => TimeSpan.FromMinutes(number),
                'S' when time => TimeSpan.FromSeconds(number),
                _ => null,
            };
            if (unit is null) return false;
            total += unit.Value; number = -1;
        }
        // The sign is applied once, to the whole sum.
        duration = negative ? -total : total;
        return true;
    }

    public static string Format(TimeSpan duration)
    {
        // Zero formats as "PT0S" because the code below would write nothing after P.
        if (duration == TimeSpan.Zero) return "PT0S";
        var sb = new StringBuilder();
        // A negative value writes the minus sign and then formats its magnitude.
        if (duration < TimeSpan.Zero) { sb.Append('-'); duration = -duration; }
        sb.Append('P');
        // Whole weeks in the date part only — never mixed with D/T form.
        if (duration.Days > 0 && duration.Days % 7 == 0 && duration.Ticks % TimeSpan.TicksPerDay == 0)
            return sb.Append(duration.Days / 7).Append('W').ToString();
        // Only the days, hours, minutes and seconds components are written, so fractions of a
        // second are dropped. For example, 90 minutes gives "PT1H30M", and one day plus two hours
        // gives "P1DT2H".
        if (duration.Days > 0) sb.Append(duration.Days).Append('D');
        if (duration.Hours > 0 || duration.Minutes > 0 || duration.Seconds > 0)
        {
            sb.Append('T');
            if (duration.Hours > 0) sb.Append(duration.Hours).Append('H');
            if (duration.Minutes > 0) sb.Append(duration.Minutes).Append('M');
            if (duration.Seconds > 0) sb.Append(duration.Seconds).Append('S');
        }
        return sb.ToString();
    }
}

// --------------------------------------------------------------------------
// VTIMEZONE resolution

public sealed class TimeZoneResolver
{
    /// <summary>
    /// Shared resolver with no definitions, so only system zones resolve through it; its cache is
    /// shared across callers.
    /// </summary>
    public static TimeZoneResolver Empty { get; } = new();

    /// <summary>
    /// Failed lookups are cached as null too, so an unknown TZID is searched only once.
    /// </summary>
    private readonly Dictionary<string, TimeZoneInfo?> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CalComponent> _definitions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A later VTIMEZONE with the same TZID replaces an earlier one, and definitions without a TZID
    /// are skipped.
    /// </summary>
    public TimeZoneResolver(CalComponent? calendar = null)
    {
        if (calendar is null) return;
        foreach (var tz in calendar.Components("VTIMEZONE"))
        {
            var id = tz.Value("TZID");
            if (id is not null) _definitions[id] = tz;
        }
    }

    public TimeZoneInfo? Resolve(string? tzid)
    {
        if (string.IsNullOrWhiteSpace(tzid)) return null;
        // The lock serialises the cache check and fill, which matters when one instance such as
        // Empty is used from several threads.
        lock (_cache)
        {
            if (_cache.TryGetValue(tzid, out var cached)) return cached;
            // A system zone wins over the calendar's definition of the same TZID.
            var zone = TimeZones.FindSystem(tzid)
                       ?? (_definitions.TryGetValue(tzid, out var def) ? TimeZones.FromDefinition(tzid, def) : null);
            return _cache[tzid] = zone;
        }
    }
}
