using System.Globalization;
using Calendar.Core.ICal;
using RedCedar;

namespace Calendar.Core.Exchange;

/// <summary>
/// <see cref="EventResource"/> ⇄ <see cref="ExEvent"/>.
///
/// The service keeps one master per series, and each changed or deleted occurrence as a stored
/// item of its own. The master is always the truth, and each stored item says how it differs.
/// </summary>
public static class ExConvert
{
    /// <summary>The iCalendar property that carries the service's item id on an override, so the override stays addressable across edits.</summary>
    public const string ItemIdProperty = "X-EXCHANGE-ID";

    // --------------------------------------------------------------- Exchange -> iCal

    /// <summary>
    /// One calendar from the service: the whole series as the master and each changed
    /// occurrence as the exception, re-attached to it.
    /// </summary>
    public static EventResource ToResource(string href, ExEvent primary,
        IReadOnlyList<ExEvent> instances, DateTime? windowStartUtc = null,
        DateTime? windowEndUtc = null, IEnumerable<DateTime>? deletedUtc = null)
    {
        var calendar = EventResource.NewCalendar();
        var master = ToVEvent(primary);
        bool recurring = primary.Type == ExItemType.Master && primary.Recurrence is not null;
        if (recurring)
            master.Rule = ToRule(primary.Recurrence!, primary);
        calendar.Children.Add(master.Component);

        var result = EventResource.FromCalendar(href, calendar);
        result.EnsureTimeZones();
        if (!recurring)
            return result;

        // The occurrence each stored item covers, and the key used to match against the
        // computed rule in the window
        var items = new Dictionary<string, ExEvent>(StringComparer.Ordinal);
        foreach (var instance in instances)
            if (instance.Type is ExItemType.Occurrence or ExItemType.Exception)
                items[KeyOf(instance.OriginalStartUtc ?? instance.StartUtc, primary)] = instance;

        // What the series should hold in the window: the computed occurrences, less those
        // the service did not return.
        // Stored items whose original start the rule does not produce stay as RDATEs.
        HashSet<string>? expected = null;
        if (windowStartUtc is { } from && windowEndUtc is { } to)
        {
            // The window is trimmed by a day on each side: an occurrence at the service's window
            // edge may be missing only because of where the edge fell, so it must not become an
            // exception date.
            var wfrom = from.AddDays(1);
            var wto = to.AddDays(-1);
            expected = new HashSet<string>(StringComparer.Ordinal);
            // The scan runs two days past each side of the shrunk window, so occurrences near the
            // edge still land in the expected set and are not turned into RDATEs by mistake.
            foreach (var occurrence in result.Occurrences(wfrom.AddDays(-2), wto.AddDays(2), TimeZoneInfo.Utc))
            {
                var day = occurrence.OriginalStart.IsDate
                    ? occurrence.OriginalStart.Value
                    : occurrence.OriginalStart.ToUtc(result.Zones, TimeZoneInfo.Utc);
                // All-day originals are already naive dates, so the key takes them as they are
                // instead of moving them through the series' zone again.
                var key = KeyOf(day, primary, occurrence.OriginalStart.IsDate);
                expected.Add(key);
                // Only occurrences inside the trimmed window and with no stored item count as
                // removed; anything outside it or covered by an item keeps its rule-produced
                // place.
                if (day < wfrom || day >= wto || items.ContainsKey(key))
                    continue;
                master.AddExDate(occurrence.OriginalStart);
            }
        }

        // Deleted occurrences count as exception dates
        foreach (var day in deletedUtc ?? Array.Empty<DateTime>())
            master.AddExDate(FrameValue(day, primary));

        var component = master.Component; // the master, which builds the rule
        // Items are written in key order so the same input always gives the same output.
        foreach (var (key, item) in items.OrderBy(static p => p.Key, StringComparer.Ordinal))
        {
            var day = FrameValue(item.OriginalStartUtc ?? item.StartUtc, primary);
            // A stored item whose original start the rule never produces in the window is added as
            // an RDATE, or the override would point at an occurrence the series does not have.
            if (expected is not null && !expected.Contains(key))
                component.Properties.Add(day.ToProperty("RDATE"));

            // A plain occurrence only needed its key checked; it gets no override of its own.
            if (item.Type == ExItemType.Occurrence)
                continue; // the rule produces this one unchanged

            var exception = ToVEvent(item);
            exception.Uid = master.Uid;
            // RECURRENCE-ID goes in right after the first property, keeping the override's
            // identifying fields near the top.
            exception.Component.Properties.Insert(1, day.ToProperty("RECURRENCE-ID"));
            exception.Component.Set(ItemIdProperty, item.Id); // stable across edits: how items stay addressable
            calendar.Children.Add(exception.Component);
        }
        // Called a second time because the overrides may bring in zones the master did not use.
        result.EnsureTimeZones();
        return result;
    }

    /// <summary>The key that matches a stored item to its occurrence: the date for an all-day series, the UTC minute otherwise.</summary>
    private static string KeyOf(DateTime utcOrDate, ExEvent series, bool alreadyFrame = false) =>
        series.IsAllDay
            ? (alreadyFrame ? utcOrDate.Date : DayOf(utcOrDate, series.Zone)).ToString("yyyyMMdd", CultureInfo.InvariantCulture)
            : utcOrDate.ToString("yyyyMMdd'T'HHmm", CultureInfo.InvariantCulture);

    /// <summary>The local day an instant falls on, for days that end at midnight.</summary>
    public static DateTime DayOf(DateTime utc, TimeZoneInfo zone)
    {
        // A date is a span, not an instant: the middle of a span belongs to one day in
        // every zone.
        var day = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone).AddHours(12);
        return day.Date; // Date carries kind Unspecified: the naive day the property says
    }

    /// <summary>An original/changed instant as a value in the series' frame.</summary>
    private static CalDateTime FrameValue(DateTime utc, ExEvent series) =>
        series.IsAllDay
            ? CalDateTime.FromDate(DateOnly.FromDateTime(DayOf(utc, series.Zone)))
            : series.Zone == TimeZoneInfo.Utc
                ? CalDateTime.FromUtc(utc)
                : CalDateTime.InZone(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), series.Zone), series.Zone);

    private static CalDateTime Time(DateTime wall, ExEvent e)
    {
        if (e.IsAllDay)
            return CalDateTime.FromDate(DateOnly.FromDateTime(wall.Date));
        return e.Zone == TimeZoneInfo.Utc ? CalDateTime.FromUtc(wall) : CalDateTime.InZone(wall, e.Zone);
    }

    /// <summary>The event itself, without any recurrence: for a series it's the rule's frame.</summary>
    public static CalendarEvent ToVEvent(ExEvent e)
    {
        var evt = new CalendarEvent(new CalComponent("VEVENT"));
        evt.Uid = string.IsNullOrEmpty(e.Uid) ? e.Id : e.Uid;

        // An end at or before the start gets a length of one day for all-day events and zero
        // otherwise, so DTEND never comes before DTSTART.
        var end = e.End > e.Start ? e.End : (e.IsAllDay ? e.Start.AddDays(1) : e.Start);
        evt.SetTimes(Time(e.Start, e), Time(end, e));

        evt.Summary = e.Subject;
        evt.Location = e.Location;
        evt.Description = e.Body.Replace("\r\n", "\n").TrimEnd();

        if (e.IsFree)
            evt.Component.Set("TRANSP", "TRANSPARENT");
        // Busy is the default, and free is already written as TRANSP, so only the other statuses
        // need the Microsoft property.
        if (!e.ShowAs.Equals("busy", StringComparison.OrdinalIgnoreCase) && !e.IsFree)
            evt.Component.Set("X-MICROSOFT-CDO-BUSYSTATUS", e.ShowAs.ToUpperInvariant());
        if (e.IsCancelled)
            evt.Component.Set("STATUS", "CANCELLED");
        if (e.ReminderOn)
            evt.SetAlarms([TimeSpan.FromMinutes(-Math.Max(0, e.ReminderMinutes))]);

        if (e.Organizer is { Email.Length: > 0 } organizer)
            evt.Component.Properties.Add(Person("ORGANIZER", organizer));
        foreach (var attendee in e.Attendees.Where(static a => !string.IsNullOrEmpty(a.Email)))
            evt.Component.Properties.Add(Person("ATTENDEE", attendee));
        return evt;
    }

    private static CalProperty Person(string name, Attendee a)
    {
        var property = new CalProperty(name, "mailto:" + a.Email);
        if (!string.IsNullOrWhiteSpace(a.Name))
            property.Parameters["CN"] = a.Name.Replace("\"", "'");
        if (name == "ATTENDEE")
            property.Parameters["PARTSTAT"] = a.Status switch
            {
                AttendeeStatus.Accepted => "ACCEPTED",
                AttendeeStatus.Declined => "DECLINED",
                AttendeeStatus.Tentative => "TENTATIVE",
                AttendeeStatus.Delegated => "DELEGATED",
                _ => "NEEDS-ACTION",
            };
        return property;
    }

    /// <summary>Our rule, in the frame described by its series.</summary>
    public static RecurrenceRule ToRule(ExRecurrence r, ExEvent series)
    {
        // An interval of zero or less is read as one.
        var rule = new RecurrenceRule { Interval = Math.Max(1, r.Interval), WeekStart = r.FirstDayOfWeek };
        switch (r.Pattern)
        {
            case ExPattern.Daily:
                rule.Frequency = Frequency.Daily;
                break;
            case ExPattern.Weekly:
                rule.Frequency = Frequency.Weekly;
                rule.ByDay = (r.Days.Count > 0 ? r.Days : new[] { series.Start.DayOfWeek })
                    .Select(d => new WeekdayNum(d)).ToList();
                break;
            case ExPattern.AbsoluteMonthly:
                rule.Frequency = Frequency.Monthly;
                rule.ByMonthDay = [r.DayOfMonth > 0 ? r.DayOfMonth : series.Start.Day];
                break;
            case ExPattern.RelativeMonthly:
                rule.Frequency = Frequency.Monthly;
                Relative(rule, r, series);
                break;
            case ExPattern.AbsoluteYearly:
                rule.Frequency = Frequency.Yearly;
                rule.ByMonth = [r.Month > 0 ? r.Month : series.Start.Month];
                rule.ByMonthDay = [r.DayOfMonth > 0 ? r.DayOfMonth : series.Start.Day];
                break;
            case ExPattern.RelativeYearly:
                rule.Frequency = Frequency.Yearly;
                rule.ByMonth = [r.Month > 0 ? r.Month : series.Start.Month];
                Relative(rule, r, series);
                break;
        }
        if (r.Count is > 0)
            rule.Count = r.Count;
        else if (r.EndDate is { } day)
            rule.Until = series.IsAllDay ? CalDateTime.FromDate(day) : CalDateTime.FromUtc(TimeZones.ToUtc(day.ToDateTime(new TimeOnly(23, 59, 59)), series.Zone));
        return rule;
    }

    /// <summary>"Every first Monday": one day with its index, or several days with a set position.</summary>
    private static void Relative(RecurrenceRule rule, ExRecurrence r, ExEvent series)
    {
        var days = r.Days.Count > 0 ? r.Days : new[] { series.Start.DayOfWeek };
        if (days.Count == 1)
        {
            rule.ByDay = [new WeekdayNum(days[0], (int)r.Index)];
            return;
        }
        // Several days, counted together: Outlook's own "every first weekday".
        rule.ByDay = days.Select(d => new WeekdayNum(d)).ToList();
        // The index picks among the days counted together, so first weekday over Monday to Friday
        // gives BYSETPOS=1.
        rule.BySetPos = [(int)r.Index];
    }

    // --------------------------------------------------------------- iCal -> Exchange

    /// <summary>From an iCal event to the service's model: one full event, or one occurrence.</summary>
    public static ExEvent FromVEvent(CalendarEvent evt, TimeZoneResolver zones, string service, bool withRecurrence = true)
    {
        var start = evt.Start;
        var end = evt.End;
        var zone = start.Kind switch
        {
            CalTimeKind.Utc => TimeZoneInfo.Utc,
            CalTimeKind.Zoned => zones.Resolve(start.TzId) ?? TimeZoneInfo.Local,
            _ => TimeZoneInfo.Local // dates and floating times are read as local
        };
        var e = new ExEvent
        {
            Uid = evt.Uid,
            Subject = evt.Summary,
            Body = evt.Description,
            Location = evt.Location,
            IsAllDay = evt.IsAllDay,
            Zone = zone,
            Start = start.Value,
            End = WallIn(end, zone, zones),
            ShowAs = evt.IsFree ? "free" : evt.Component.Value("X-MICROSOFT-CDO-BUSYSTATUS")?.ToLowerInvariant() switch
            {
                "tentative" => "tentative",
                "oof" => "oof",
                "workingelsewhere" => "workingElsewhere",
                _ => "busy",
            },
        };
        // An end before the start, for example after zone conversion, is clamped so the length is
        // never negative.
        if (e.End < e.Start)
            e.End = e.Start;

        // The first alarm at or before the start is the classic reminder; anything else
        // is an alarm Exchange has no slot for and is left out.
        var before = evt.Alarms.FirstOrDefault(static a => a.Offset is { } o && o <= TimeSpan.Zero && !a.RelatedToEnd);
        if (before?.Offset is { } offset)
        {
            e.ReminderOn = true;
            // The offset is zero or negative, so turning it round gives whole minutes before the
            // start. For example, an offset of minus 15 minutes gives a reminder of 15.
            e.ReminderMinutes = (int)Math.Round(-offset.TotalMinutes);
        }

        if (withRecurrence && evt.Rule is { } rule)
            e.Recurrence = FromRule(rule, e, zones, service);
        return e;
    }

    /// <summary>A value's wall time in the given zone.</summary>
    private static DateTime WallIn(CalDateTime value, TimeZoneInfo zone, TimeZoneResolver zones) => value.Kind switch
    {
        CalTimeKind.Date or CalTimeKind.Floating => value.Value, // no zone to convert from
        _ => TimeZoneInfo.ConvertTimeFromUtc(value.ToUtc(zones, TimeZoneInfo.Local), zone),
    };


    /// <summary>The rule, in the frame of its series.</summary>
    public static ExRecurrence FromRule(RecurrenceRule rule, ExEvent series, TimeZoneResolver zones, string service)
    {
        // These are parts the service's patterns cannot express, so the whole rule is refused
        // before anything is mapped.
        if (rule.ByYearDay.Count > 0 || rule.ByWeekNo.Count > 0 || rule.ByMonth.Count > 1 || rule.BySetPos.Count > 1
            || rule.ByMonthDay.Count > 1 || rule.ByMonthDay.Any(static d => d < 1) || rule.Other.Count > 0)
        {
            throw Unsupported(rule, service);
        }

        var start = series.Start; // already frame-local: defaults stay coherent
        var r = new ExRecurrence { Interval = Math.Max(1, rule.Interval), FirstDayOfWeek = rule.WeekStart, StartDate = DateOnly.FromDateTime(start) };

        switch (rule.Frequency)
        {
            case Frequency.Daily:
                if (rule.ByDay.Count > 0)
                {
                    // "Every N days on given weekdays" has no Exchange pattern: only the
                    // plain form maps onto a weekly series
                    if (rule.Interval > 1 || rule.ByDay.Any(static d => d.Ordinal is not null))
                        throw Unsupported(rule, service);
                    r = r with { Pattern = ExPattern.Weekly, Days = rule.ByDay.Select(static d => d.Day).Distinct().ToList() };
                }
                else
                    r = r with { Pattern = ExPattern.Daily };
                break;
            case Frequency.Weekly:
                if (rule.ByDay.Any(static d => d.Ordinal is not null) || rule.ByMonthDay.Count > 0)
                    throw Unsupported(rule, service);
                r = r with { Pattern = ExPattern.Weekly, Days = rule.ByDay.Count > 0 ? rule.ByDay.Select(static d => d.Day).Distinct().ToList() : [start.DayOfWeek] };
                break;
            case Frequency.Monthly:
                if (rule.ByMonth.Count > 0)
                    throw Unsupported(rule, service);
                r = rule.ByDay.Count == 0
                    ? r with { Pattern = ExPattern.AbsoluteMonthly, DayOfMonth = rule.ByMonthDay.Count > 0 ? rule.ByMonthDay[0] : start.Day }
                    : RelativeFrom(rule, r, ExPattern.RelativeMonthly, () => Unsupported(rule, service));
                break;
            case Frequency.Yearly:
                int month = rule.ByMonth.Count > 0 ? rule.ByMonth[0] : start.Month;
                r = rule.ByDay.Count == 0
                    ? r with { Pattern = ExPattern.AbsoluteYearly, Month = month, DayOfMonth = rule.ByMonthDay.Count > 0 ? rule.ByMonthDay[0] : start.Day }
                    : (RelativeFrom(rule, r, ExPattern.RelativeYearly, () => Unsupported(rule, service)) with { Month = month });
                break;
            default:
                throw Unsupported(rule, service);
        }

        if (rule.Count is { } n)
            r = r with { Count = n };
        else if (rule.Until is { } until)
        {
            // A date UNTIL takes the series' start time so that the subtraction below gives back
            // the same date.
            DateTime day = until.IsDate ? until.Value.Date.Add(start.TimeOfDay) : WallIn(until, series.Zone, zones);
            // The start's time of day is taken away so that an UNTIL written as the last
            // occurrence's start time maps onto that occurrence's date.
            r = r with { EndDate = DateOnly.FromDateTime((day - start.TimeOfDay).Date) };
        }
        return r;
    }

    /// <summary>"Every second Tuesday" from ByDay/BySetPos; anything else is refused.</summary>
    private static ExRecurrence RelativeFrom(RecurrenceRule rule, ExRecurrence r, ExPattern pattern, Func<AppException> unsupported)
    {
        // First to fourth, or -1 for the last
        static bool Valid(int n) => n is >= 1 and <= 4 or -1;

        if (rule.ByDay.Count == 1 && rule.ByDay[0].Ordinal is { } n && rule.BySetPos.Count == 0 && Valid(n))
            return r with { Pattern = pattern, Days = [rule.ByDay[0].Day], Index = (ExWeekIndex)n };
        // Several days, counted together: Outlook's own "every first weekday"
        if (rule.ByDay.All(static d => d.Ordinal is null) && rule.BySetPos.Count == 1 && Valid(rule.BySetPos[0]))
            return r with { Pattern = pattern, Days = rule.ByDay.Select(static d => d.Day).Distinct().ToList(), Index = (ExWeekIndex)rule.BySetPos[0] };
        throw unsupported();
    }

    // --------------------------------------------------------------- diff and plan

    /// <summary>The fields that changed; all of them when there was nothing before.</summary>
    public static ExFields Diff(ExEvent? before, ExEvent after)
    {
        if (before is null)
            return ExFields.All;
        ExFields fields = ExFields.None;
        if (before.Subject != after.Subject) fields |= ExFields.Subject;
        if (Normalize(before.Body) != Normalize(after.Body)) fields |= ExFields.Body;
        if (before.Location != after.Location) fields |= ExFields.Location;
        // The same wall time in a different zone is a different time, so a zone change
        // rewrites the times together
        if (before.IsAllDay != after.IsAllDay || before.Start != after.Start || before.End != after.End || before.Zone.Id != after.Zone.Id)
            fields |= ExFields.Times;
        // The minutes are compared only while the reminder is on; a change while it is off is not
        // a change.
        if (before.ReminderOn != after.ReminderOn || (after.ReminderOn && before.ReminderMinutes != after.ReminderMinutes))
            fields |= ExFields.Reminder;
        if (!before.ShowAs.Equals(after.ShowAs, StringComparison.OrdinalIgnoreCase))
            fields |= ExFields.ShowAs;
        // Only the pattern's own fields mean anything, compared through its key.
        if (before.Recurrence?.Key != after.Recurrence?.Key) fields |= ExFields.Recurrence;
        return fields;
    }

    /// <summary>Line endings and trailing line ends are not a change.</summary>
    private static string Normalize(string text) => text.Replace("\r\n", "\n").TrimEnd();

    /// <summary>In the service's language, not raw iCal.</summary>
    private static AppException Unsupported(RecurrenceRule rule, string service) =>
        new($"{service} can't repeat an event this way ({rule}). Choose a simpler repeat.");

    /// <summary>What the service has to write to get from the old resource to the next one.</summary>
    public static ExWritePlan Plan(EventResource? old, EventResource next, string service)
    {
        var nextEvent = next.Primary ?? throw new AppException("There's no event to save.");
        var nextStored = FromVEvent(nextEvent, next.Zones, service);
        var oldEvent = old?.Primary;
        var fields = Diff(oldEvent is null ? null : FromVEvent(oldEvent, old!.Zones, service), nextStored);

        var changes = new List<ExInstanceChange>();
        var deletes = new List<ExInstanceDelete>();
        if (next.Master is not { IsRecurring: true })
            return new ExWritePlan(nextStored, fields, changes, deletes);

        // One override per original start, so duplicates don't break the lookup.
        var olds = (old?.Overrides ?? [])
            .Where(static o => o.RecurrenceId is not null)
            .GroupBy(o => o.RecurrenceId!.Value.ToUtc(old!.Zones, TimeZoneInfo.Local))
            .ToDictionary(static g => g.Key, static g => g.First());
        // The series each new override is compared against: the stored one when there is one
        var (master, masterZones) = oldEvent is { } previous ? (previous, old!.Zones) : (nextEvent, next.Zones);

        foreach (var evt in next.Overrides)
        {
            if (evt.RecurrenceId is not { } id)
                continue;
            var original = id.ToUtc(next.Zones, TimeZoneInfo.Local);
            olds.TryGetValue(original, out var before);
            // With no old resource nothing exists on the service yet, so no item id is sent;
            // otherwise the stored override's id comes first.
            string? itemId = old is null ? null : (before?.Component.Value(ItemIdProperty) ?? evt.Component.Value(ItemIdProperty));

            if (evt.IsCancelled)
            {
                // An occurrence that was already cancelled is not deleted a second time.
                if (before is not { IsCancelled: true })
                    deletes.Add(new ExInstanceDelete(original, itemId));
                continue;
            }

            var after = FromVEvent(evt, next.Zones, service, withRecurrence: false);
            var diff = Diff(before is { IsCancelled: false } ? FromVEvent(before, old!.Zones, service, withRecurrence: false) : InstanceOf(master, masterZones, id, service), after)
                & ~ExFields.Body; // the note belongs to the series
            if (diff != ExFields.None)
                changes.Add(new ExInstanceChange(original, itemId, after, diff));
        }

        // New exception dates on the series become deletes, on the service's own ids when it sent them.
        var deleted = new HashSet<DateTime>(old?.Master?.ExDates.Select(x => x.ToUtc(old.Zones, TimeZoneInfo.Local)) ?? []);
        foreach (var x in next.Master.ExDates)
        {
            var key = x.ToUtc(next.Zones, TimeZoneInfo.Local);
            // Dates that were already excluded, or already deleted through a cancelled override,
            // give no second delete.
            if (deleted.Contains(key) || deletes.Any(d => d.OriginalStartUtc == key)) continue;
            string? itemId = old is null ? null : olds.GetValueOrDefault(key)?.Component.Value(ItemIdProperty);
            deletes.Add(new ExInstanceDelete(key, itemId));
        }
        return new ExWritePlan(nextStored, fields, changes, deletes);
    }

    /// <summary>The occurrence as the service currently holds it: the series over its own slot.</summary>
    private static ExEvent InstanceOf(CalendarEvent master, TimeZoneResolver zones, CalDateTime originalStart, string service)
    {
        var instance = FromVEvent(master, zones, service, withRecurrence: false);
        var length = instance.End - instance.Start;
        // The slot, not the series' first day, with the series' length
        instance.Start = originalStart.IsDate || originalStart.Kind == CalTimeKind.Floating
            ? originalStart.Value // a floating original is the reader's own wall time: same convention as the instance's Kind
            : TimeZoneInfo.ConvertTimeFromUtc(originalStart.ToUtc(zones, TimeZoneInfo.Local), instance.Zone);
        instance.End = instance.Start + length;
        return instance;
    }

    // --------------------------------------------------------------- zones

    /// <summary>Whatever name an Exchange side puts on a zone: IANA, Windows, or one of their variants.</summary>
    public static TimeZoneInfo? FindZone(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        if (name.Contains("Microsoft/Utc", StringComparison.OrdinalIgnoreCase)
            || name.Equals("UTC", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Coordinated Universal Time", StringComparison.OrdinalIgnoreCase))
        {
            return TimeZoneInfo.Utc;
        }
        // Custom zone definitions carry no identifier to look up.
        if (name.StartsWith("tzone://", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Customized", StringComparison.OrdinalIgnoreCase))
        {
            // A custom definition has no id to look up, so null is returned rather than a guess.
            return null; // declines to guess: callers resolve a null to their own default
        }
        return TimeZones.FindSystem(name);
    }

    /// <summary>A zone's identifier in the form the service writes.</summary>
    public static string WindowsId(TimeZoneInfo zone)
    {
        if (zone == TimeZoneInfo.Utc || zone.Id is "UTC" or "Etc/UTC")
            return "UTC";
        if (!zone.HasIanaId)
            return zone.Id;
        // If the IANA id has no Windows match, the IANA id is returned as it is.
        return TimeZoneInfo.TryConvertIanaIdToWindowsId(zone.Id, out var windows) ? windows : zone.Id;
    }
}
