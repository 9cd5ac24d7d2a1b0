using System.Globalization;

namespace Calendar.Core.ICal;

/// <summary>
/// Time zones as iCalendar names and defines them: system zones by IANA or Windows id, and zones a
/// calendar defines itself in a VTIMEZONE.
/// </summary>
public static class TimeZones
{
    /// <summary>Ids that mean UTC itself; they resolve to <see cref="TimeZoneInfo.Utc"/> because callers compare zones by reference.</summary>
    private static readonly HashSet<string> UtcIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "UTC", "Etc/UTC", "Etc/UCT", "UCT", "Etc/Universal", "Universal", "Etc/Zulu", "Zulu", "Z", "GMT", "Etc/GMT",
    };

    /// <summary>
    /// The UTC instant of a wall-clock time in <paramref name="zone"/>; the value's Kind is ignored.
    /// As RFC 5545 says, a time that occurs twice means the first of them, and a time skipped by a
    /// change of clocks is read with the offset in force before the change.
    /// </summary>
    public static DateTime ToUtc(DateTime wallClock, TimeZoneInfo zone)
    {
        var wall = DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified);
        TimeSpan offset;
        if (zone.IsInvalidTime(wall))
        {
            // A day earlier lies before the gap, short of two changes of clocks within one day.
            offset = zone.GetUtcOffset(wall.AddDays(-1));
        }
        else if (zone.IsAmbiguousTime(wall))
        {
            // The larger offset gives the earlier instant.
            offset = zone.GetAmbiguousTimeOffsets(wall).Max();
        }
        else
        {
            offset = zone.GetUtcOffset(wall);
        }
        return DateTime.SpecifyKind(wall - offset, DateTimeKind.Utc);
    }

    /// <summary>A system zone by IANA or Windows id, or null. Never throws.</summary>
    public static TimeZoneInfo? FindSystem(string id)
    {
        if (UtcIds.Contains(id))
        {
            return TimeZoneInfo.Utc;
        }
        try
        {
            return TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone) ? zone : null;
        }
        catch (Exception e) when (e is InvalidTimeZoneException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The zone's IANA id, which other programs read; a zone with none keeps its own id.</summary>
    public static string IanaId(TimeZoneInfo zone)
        => !zone.HasIanaId && TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id;

    /// <summary>
    /// A zone built from a calendar's VTIMEZONE. The latest STANDARD and DAYLIGHT observances hold
    /// the rule in force; each changes the clocks yearly by its RRULE or once at its DTSTART.
    /// Null when the definition can't be read.
    /// </summary>
    public static TimeZoneInfo? FromDefinition(string tzid, CalComponent definition)
    {
        try
        {
            var standard = Latest(definition, "STANDARD");
            var daylight = Latest(definition, "DAYLIGHT");
            if (standard is null || daylight is null || daylight.To == standard.To)
            {
                // A zone that never changes its clocks.
                return (standard ?? daylight) is { } only
                    ? TimeZoneInfo.CreateCustomTimeZone(tzid, only.To, tzid, tzid)
                    : null;
            }
            if (Transition(daylight) is not { } start || Transition(standard) is not { } end)
            {
                return null;
            }
            // A single onset applies to its own year only; a rule from the start of time up to its
            // UNTIL, since the history before it is not kept.
            var first = Math.Min(FirstYear(daylight), FirstYear(standard));
            var last = Math.Max(LastYear(daylight), LastYear(standard));
            var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
                new DateTime(first, 1, 1), new DateTime(last, 12, 31), daylight.To - standard.To, start, end);
            return TimeZoneInfo.CreateCustomTimeZone(tzid, standard.To, tzid, tzid, tzid, [rule]);
        }
        catch (Exception e) when (e is ArgumentException or InvalidTimeZoneException or FormatException or OverflowException)
        {
            return null;
        }

        static int FirstYear(Observance o) => o.Rule is null ? o.Onset.Year : 1;
        static int LastYear(Observance o) => o.Rule is null ? o.Onset.Year : o.Rule.Until?.Value.Year ?? 9999;
    }

    /// <summary>
    /// A VTIMEZONE for a system zone. Its TZID is the zone's own id, which is the id the events
    /// that were resolved to it refer to. The last adjustment rule is the one in force from now on.
    /// </summary>
    public static CalComponent ToDefinition(TimeZoneInfo zone)
    {
        var definition = new CalComponent("VTIMEZONE");
        definition.Set("TZID", zone.Id);
        var rule = zone.GetAdjustmentRules().LastOrDefault();
        if (rule is null || rule.DaylightDelta == TimeSpan.Zero || rule.DateEnd < DateTime.Today)
        {
            var now = zone.GetUtcOffset(DateTime.UtcNow);
            definition.Children.Add(Write("STANDARD", null, now, now));
            return definition;
        }
        var standard = zone.BaseUtcOffset + rule.BaseUtcOffsetDelta;
        var daylight = standard + rule.DaylightDelta;
        definition.Children.Add(Write("DAYLIGHT", rule.DaylightTransitionStart, standard, daylight));
        definition.Children.Add(Write("STANDARD", rule.DaylightTransitionEnd, daylight, standard));
        return definition;
    }

    private sealed record Observance(DateTime Onset, TimeSpan To, RecurrenceRule? Rule);

    /// <summary>The observance of that kind that starts last. Throws FormatException when it can't be read.</summary>
    private static Observance? Latest(CalComponent definition, string kind)
        => definition.Components(kind).Select(c => new Observance(
                CalDateTime.FromProperty(c.Property("DTSTART"))?.Value ?? throw new FormatException(),
                ParseOffset(c.Value("TZOFFSETTO")),
                c.Value("RRULE") is { } text ? (RecurrenceRule.TryParse(text, out var r) ? r : throw new FormatException()) : null))
            .MaxBy(o => o.Onset);

    /// <summary>
    /// The yearly change of clocks, at the local time of the onset before the change, as both
    /// RFC 5545 and TimeZoneInfo count it. Null for a rule TimeZoneInfo can't express.
    /// </summary>
    private static TimeZoneInfo.TransitionTime? Transition(Observance o)
    {
        var time = new DateTime(1, 1, 1) + o.Onset.TimeOfDay;
        if (o.Rule is not { } rule)
        {
            return TimeZoneInfo.TransitionTime.CreateFixedDateRule(time, o.Onset.Month, o.Onset.Day);
        }
        if (rule.Frequency != Frequency.Yearly || rule.ByMonth is not [var month])
        {
            return null;
        }
        return rule.ByDay switch
        {
            // TimeZoneInfo's week 5 is the last one in the month.
            [{ Ordinal: >= 1 and <= 4 or -1 } day] => TimeZoneInfo.TransitionTime.CreateFloatingDateRule(time, month, day.Ordinal == -1 ? 5 : day.Ordinal!.Value, day.Day),
            [] when rule.ByMonthDay is [> 0 and var date] => TimeZoneInfo.TransitionTime.CreateFixedDateRule(time, month, date),
            _ => null,
        };
    }

    private static CalComponent Write(string kind, TimeZoneInfo.TransitionTime? transition, TimeSpan from, TimeSpan to)
    {
        var observance = new CalComponent(kind);
        var onset = new DateTime(1970, 1, 1);
        RecurrenceRule? rule = null;
        if (transition is { } t)
        {
            rule = new RecurrenceRule { Frequency = Frequency.Yearly, ByMonth = [t.Month] };
            if (t.IsFixedDateRule)
            {
                rule.ByMonthDay = [t.Day];
            }
            else
            {
                rule.ByDay = [new WeekdayNum(t.DayOfWeek, t.Week == 5 ? -1 : t.Week)];
            }
            // DTSTART is the first onset the rule gives, as RFC 5545 asks.
            onset = rule.Expand(onset + t.TimeOfDay.TimeOfDay, null).Skip(1).First();
        }
        observance.Set("DTSTART", onset.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
        observance.Set("TZOFFSETFROM", FormatOffset(from));
        observance.Set("TZOFFSETTO", FormatOffset(to));
        observance.Set("RRULE", rule?.ToString());
        return observance;
    }

    /// <summary>"+0100", "-0500" or "+053000". Throws FormatException otherwise.</summary>
    private static TimeSpan ParseOffset(string? text)
    {
        if (text is not [('+' or '-') and var sign, .. var digits])
        {
            throw new FormatException();
        }
        var offset = TimeSpan.ParseExact(digits, ["hhmm", "hhmmss"], CultureInfo.InvariantCulture);
        return sign == '-' ? -offset : offset;
    }

    private static string FormatOffset(TimeSpan offset)
        => (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString(offset.Seconds == 0 ? "hhmm" : "hhmmss", CultureInfo.InvariantCulture);
}
