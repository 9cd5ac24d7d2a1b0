namespace Calendar.Core;

/// <summary>
/// One iCalendar object resource. A recurring event and its exceptions live together in a single
/// resource: the exceptions are VEVENTs sharing the UID and are distinguished by RECURRENCE-ID.
/// </summary>
public sealed class EventResource
{
    private EventResource(string href, string? etag, ICal.CalComponent calendar)
    {
        Href = href;
        ETag = etag;
        Calendar = calendar;
        Zones = new ICal.TimeZoneResolver(calendar);
    }

    public string Href { get; set; }

    public string? ETag { get; set; }

    public ICal.CalComponent Calendar { get; private set; }

    public ICal.TimeZoneResolver Zones { get; private set; }

    /// <summary>PRODID identifying resources Calendar creates.</summary>
    public const string ProductId = "-//Sample Vendor//Calendar//EN";

    private IEnumerable<CalendarEvent> Events => Calendar.Components("VEVENT").Select(c => new CalendarEvent(c));

    /// <summary>The part of the recurring event held in the master, or null for a resource with only overrides.</summary>
    public CalendarEvent? Master => Events.FirstOrDefault(e => e.Component.Property("RECURRENCE-ID") == null);

    public IReadOnlyList<CalendarEvent> Overrides => Events.Where(e => e.Component.Property("RECURRENCE-ID") != null).ToList();

    public CalendarEvent? Primary => Master ?? Events.FirstOrDefault();

    public string Uid => Primary?.Uid ?? string.Empty;

    public bool HasEvents => Calendar.Components("VEVENT").Any();

    /// <summary>
    /// Expands this resource into its occurrences overlapping [from, to), local wall-clock semantics.
    /// Non-recurring events resolve to themselves.
    /// </summary>
    public IEnumerable<Occurrence> Occurrences(DateTime from, DateTime to, TimeZoneInfo local)
    {
        // Master and Overrides re-read the VEVENT children on every access, so each is taken once
        // here and the same objects are used for the whole expansion.
        var master = Master;
        var overrides = Overrides;

        // Instances a stored override replaces are emitted once, by the override.
        var overridden = overrides
            .Select(o => o.RecurrenceId is { } rid ? rid.InstanceKey(Zones, local) : null)
            .OfType<string>().ToHashSet();

        foreach (var ov in overrides)
        {
            // A cancelled override emits nothing, yet its key is still in overridden, so the
            // master instance it replaces stays hidden as well.
            if (ov.IsCancelled)
            {
                continue;
            }

            if (ov.RecurrenceId is not { } rid)
            {
                continue;
            }
            var (s, e) = LocalSpan(ov.Start, ov.End, local);
            if (Overlaps(s, e, from, to))
            {
                // With no master present the override is still reported as part of a recurring
                // series.
                yield return new Occurrence(this, ov, s, e, rid, master?.IsRecurring ?? true);
            }
        }

        // A cancelled master hides every generated instance, but overrides were already emitted
        // above and are unaffected.
        if (master is null || master.IsCancelled)
        {
            yield break;
        }

        if (!master.IsRecurring)
        {
            var (s, e) = LocalSpan(master.Start, master.End, local);
            if (Overlaps(s, e, from, to))
            {
                yield return new Occurrence(this, master, s, e, master.Start, false);
            }
            yield break;
        }

        var start = master.Start;
        var duration = master.Duration;

        // EXDATE/RDATE are matched by their instance key, never by what they read as in the
        // occurrence's current frame.
        var excluded = master.ExDates.Select(x => x.InstanceKey(Zones, local)).ToHashSet();

        // Expansion runs in the occurrence's own frame. Stepping a fixed UTC interval instead drifts
        // any weekly rule that spans a DST change by an hour each way.
        //
        // Candidates are gathered before emitting, in time order. RDATEs are added after the rule's
        // instances, so they would otherwise be emitted out of sequence.
        var limitFrame = FrameOf(to, start, local).AddDays(1); // must cover the day, not its clock time: RDATE may fall on any second
        // The window is widened by a day on each side and, at the start, by the duration, so an
        // instance that began earlier but is still running at from is kept. Overlaps trims the
        // extras afterwards.
        var firstFrame = FrameOf(from, start, local).AddDays(-1) - duration;
        var candidates = new List<DateTime>();

        var rule = master.Rule;
        if (rule is not null)
        {
            // UNTIL is expressed in the frame the instances are produced in, so the recurrence
            // ends at the same instant.
            foreach (var candidate in rule.Expand(start.Value, UntilInFrame(rule, start, local)))
            {
                // Expansion is assumed to come in ascending order; the first candidate past the
                // limit ends it, which also stops an unbounded rule.
                if (candidate > limitFrame)
                {
                    break;
                }
                if (candidate >= firstFrame)
                {
                    candidates.Add(candidate);
                }
            }
        }
        else
        {
            candidates.Add(start.Value);
        }

        foreach (var rdate in master.RDates)
        {
            var frame = FrameOf(rdate, start, local);
            if (frame < firstFrame || frame > limitFrame)
            {
                continue;
            }
            // An RDATE that coincides with a rule instance is added only once.
            if (!candidates.Contains(frame))
            {
                candidates.Add(frame);
            }
        }

        candidates.Sort();

        foreach (var candidate in candidates)
        {
            // Each candidate keeps the master start's kind and TZID, so its key matches EXDATE and
            // RECURRENCE-ID values written in other frames.
            var recurrenceId = start.WithValue(candidate);
            var key = recurrenceId.InstanceKey(Zones, local);
            if (excluded.Contains(key) || overridden.Contains(key))
            {
                continue;
            }
            var (s, e) = LocalSpan(recurrenceId, recurrenceId.WithValue(candidate + duration), local);
            if (Overlaps(s, e, from, to))
            {
                yield return new Occurrence(this, master, s, e, recurrenceId, true);
            }
        }
    }

    /// <summary>Instance starts from the master's start up to <paramref name="limitFrame"/>, master's frame.</summary>
    internal IEnumerable<ICal.CalDateTime> InstanceStarts(DateTime limitFrame, TimeZoneInfo local)
    {
        var master = Master;
        if (master is null)
        {
            yield break;
        }

        var rule = master.Rule;
        if (rule is null)
        {
            yield return master.Start;
            yield break;
        }

        // This expands against the caller's zone, as Occurrences does.
        foreach (var candidate in rule.Expand(master.Start.Value, UntilInFrame(rule, master.Start, local)))
        {
            if (candidate > limitFrame)
            {
                yield break;
            }
            yield return master.Start.WithValue(candidate);
        }
    }

    /// <summary>Half-open interval intersection; a zero-length occurrence counts at its instant.</summary>
    private static bool Overlaps(DateTime s, DateTime e, DateTime from, DateTime to)
        => s < to && (e > from || (e == s && s >= from));

    /// <summary>
    /// Local wall-clock span for display and reminders, resolved with <see cref="Zones"/>.
    /// </summary>
    private (DateTime Start, DateTime End) LocalSpan(ICal.CalDateTime start, ICal.CalDateTime end, TimeZoneInfo local)
        => (start.ToLocal(Zones, local), end.ToLocal(Zones, local));

    /// <summary>A local wall-clock time expressed in the template value's own frame.</summary>
    private DateTime FrameOf(DateTime localTime, ICal.CalDateTime template, TimeZoneInfo local) => template.Kind switch
    {
        ICal.CalTimeKind.Utc => ICal.TimeZones.ToUtc(localTime, local),
        ICal.CalTimeKind.Zoned when Zones.Resolve(template.TzId) is { } zone => TimeZoneInfo.ConvertTimeFromUtc(ICal.TimeZones.ToUtc(localTime, local), zone),
        _ => localTime,
    };

    /// <summary>A date or date-time expressed in the template value's own frame.</summary>
    private DateTime FrameOf(ICal.CalDateTime value, ICal.CalDateTime template, TimeZoneInfo local)
    {
        // Values already in the same frame are returned untouched, with no round trip through UTC.
        if (value.Kind == template.Kind && value.TzId == template.TzId)
        {
            return value.Value;
        }
        // A date-only template drops the time of day without any zone conversion.
        if (template.IsDate)
        {
            return value.Value.Date;
        }
        // Floating values and unresolved TZIDs fall back to the local zone.
        var utc = value.ToUtc(Zones, local);
        return template.Kind switch
        {
            ICal.CalTimeKind.Utc => utc,
            ICal.CalTimeKind.Zoned when Zones.Resolve(template.TzId) is { } zone => TimeZoneInfo.ConvertTimeFromUtc(utc, zone),
            _ => TimeZoneInfo.ConvertTimeFromUtc(utc, local),
        };
    }

    /// <summary>
    /// The rule's UNTIL expressed in the frame instances are produced in, or null when unbounded.
    /// </summary>
    internal DateTime? UntilInFrame(ICal.RecurrenceRule rule, ICal.CalDateTime start, TimeZoneInfo local)
    {
        if (rule.Until is not { } u)
        {
            return null;
        }
        if (u.IsDate || start.IsDate)
        {
            // A date-only bound includes the whole day: UNTIL 2024-03-10 becomes one tick before
            // midnight at the end of that day.
            return u.Value.Date.AddDays(1).AddTicks(-1);
        }
        return FrameOf(u, start, local);
    }

    /// <summary>A fresh resource holding the event, with definitions for the zones it refers to.</summary>
    public static EventResource Create(string href, CalendarEvent evt)
    {
        var calendar = NewCalendar();
        calendar.Children.Add(evt.Component);
        var resource = new EventResource(href, null, calendar);
        resource.EnsureTimeZones();
        return resource;
    }

    public static ICal.CalComponent NewCalendar()
    {
        var calendar = new ICal.CalComponent("VCALENDAR");
        calendar.Set("VERSION", "2.0");
        calendar.Set("PRODID", ProductId);
        calendar.Set("CALSCALE", "GREGORIAN");
        return calendar;
    }

    /// <summary>Parses a server resource, keeping it as-is so unrelated properties survive a round trip.</summary>
    public static EventResource Parse(string href, string? etag, string ics)
        => new(href, etag, ICal.CalParser.ParseCalendar(ics));

    /// <summary>Wraps a detached VCALENDAR, keeping it as-is.</summary>
    public static EventResource FromCalendar(string href, ICal.CalComponent calendar)
        => new(href, null, calendar);

    public string Serialize()
    {
        EnsureTimeZones();
        return ICal.CalWriter.Write(Calendar);
    }

    public EventResource Clone() => new(Href, ETag, Calendar.Clone());

    /// <summary>
    /// Adds a definition for every zone the events' properties refer to, so the resource stays
    /// self-describing.
    /// </summary>
    public void EnsureTimeZones()
    {
        var defined = Calendar.Components("VTIMEZONE")
            .Select(t => t.Value("TZID"))
            .OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);

        var referenced = Calendar.Components("VEVENT")
            .SelectMany(e => e.Properties)
            .Select(p => p.Param("TZID"))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(id => !defined.Contains(id))
            .ToList();

        // Definitions belong before the first event.
        var insertAt = Math.Max(0, Calendar.Children.FindIndex(c => c.Name == "VEVENT"));
        foreach (var tzid in referenced)
        {
            var zone = ICal.TimeZones.FindSystem(tzid);
            // No definition is added for UTC or for an id the system cannot resolve.
            if (zone is null || zone == TimeZoneInfo.Utc)
            {
                continue; // unknown ids and UTC get no definition
            }
            Calendar.Children.Insert(insertAt++, ICal.TimeZones.ToDefinition(zone));
        }

        // The resolver is rebuilt so that newly added definitions can be looked up.
        Zones = new ICal.TimeZoneResolver(Calendar);
    }

    /// <summary>Rebuilds the resolver after the calendar was edited in place.</summary>
    public void Refresh() => Zones = new ICal.TimeZoneResolver(Calendar);

    public void RemoveOverride(CalendarEvent evt) => Calendar.Children.Remove(evt.Component);

    public void AddOverride(CalendarEvent evt) => Calendar.Children.Add(evt.Component);
}
