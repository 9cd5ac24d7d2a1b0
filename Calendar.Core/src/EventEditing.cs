using Calendar.Core.ICal;

namespace Calendar.Core;

/// <summary>
/// Edits events in place on a resource's calendar object. The component is
/// changed rather than rebuilt, so properties and components the editor does
/// not know about are kept.
/// </summary>
public static class EventEditing
{
    /// <summary>Builds an event from <paramref name="draft"/>.</summary>
    public static CalendarEvent NewEvent(EventDraft draft, TimeZoneInfo local)
    {
        var evt = new CalendarEvent(new CalComponent("VEVENT"))
        {
            Uid = Guid.NewGuid().ToString().ToUpperInvariant()
        };
        // There is no template for a new event, so the times are put in the local zone and the
        // empty resolver never needs to look anything up.
        Apply(evt, draft, TimeZoneResolver.Empty, local, null);
        evt.Rule = draft.Rule;
        evt.Component.Set("SEQUENCE", "0");
        return evt;
    }

    /// <summary>
    /// Edits one occurrence. The resource itself is changed and null is
    /// returned, except for <see cref="EditScope.FutureEvents"/>, which ends
    /// the series before the occurrence and returns a new resource holding
    /// the rest of it under a new identity.
    /// </summary>
    public static EventResource? Edit(EventResource resource, Occurrence occurrence, EventDraft draft,
        EditScope scope, TimeZoneInfo local, Func<string> newHref)
    {
        var master = resource.Master;
        if (!occurrence.IsRecurring || master is null)
        {
            // When nothing matches, the resource's primary event is edited instead.
            var self = FindSame(resource, occurrence.Event) ?? resource.Primary;
            Apply(self, draft, resource.Zones, local, self.Start);
            // A changed instance (it has a RECURRENCE-ID) keeps what it has
            // when the draft carries no rule.
            if (draft.Rule is not null || self.Component.Property("RECURRENCE-ID") is null)
            {
                self.Rule = draft.Rule;
            }
            resource.EnsureTimeZones();
            return null;
        }

        // The first occurrence says where the series starts, so cutting it off
        // is the same as changing the whole series.
        if (scope == EditScope.FutureEvents && occurrence.IsFirstInstance)
        {
            scope = EditScope.AllEvents;
        }
        switch (scope)
        {
            case EditScope.ThisEvent:
            {
                var exception = FindOverride(resource, occurrence);
                if (exception is null)
                {
                    // A changed occurrence is a separate event in the resource.
                    // It is a copy of the part of the series it changes, so it
                    // must not keep anything that describes another occurrence.
                    exception = master.Clone();
                    foreach (var name in new[] { "RRULE", "RDATE", "EXDATE", "RECURRENCE-ID" })
                    {
                        exception.Component.Remove(name);
                    }
                    exception.Component.Properties.Add(occurrence.OriginalStart.ToProperty("RECURRENCE-ID"));
                    resource.AddOverride(exception);
                }
                Apply(exception, draft, resource.Zones, local, exception.Start);
                resource.EnsureTimeZones();
                return null;
            }
            case EditScope.AllEvents:
            {
                // The old start is kept so the rule, excluded dates and changed instances can be
                // moved by the same amount once the master's times are rewritten.
                var oldStart = master.Start;
                var masterLocal = oldStart.ToLocal(resource.Zones, local);
                // The shift is measured on the occurrence that was edited, not on the series
                // start, so moving any instance by two hours moves the series start by two hours
                // too.
                var delta = draft.Start - occurrence.Start;
                // The series' own start moves by as much as the occurrence did.
                var shifted = draft with { Start = masterLocal + delta, End = masterLocal + delta + (draft.End - draft.Start) };
                Apply(master, shifted, resource.Zones, local, oldStart);

                var newStart = master.Start;
                // The draft's rule is cloned so adjusting BYDAY or BYMONTHDAY for the new start
                // does not change the draft.
                var rule = draft.Rule?.Clone();
                if (rule is not null)
                {
                    FollowStart(rule, oldStart.Value, newStart.Value);
                }
                master.Rule = rule;
                // Without a rule, extra dates would be all that remain of the series, so they are
                // removed along with it.
                if (rule is null) master.Component.Remove("RDATE");
                ShiftInstances(resource, master, oldStart, newStart);
                resource.EnsureTimeZones();
                return null;
            }
            default:
            {
                // This has to run before the master is cloned, because it caps the master's rule
                // and removes changed instances and extra dates from the split on.
                var remaining = EndSeriesBefore(resource, occurrence.OriginalStart, local);

                // Everything from here on is a new event, under a new identity —
                // the original is what says how it ends, so it keeps its own.
                var first = master.Clone();
                foreach (var name in new[] { "RECURRENCE-ID", "EXDATE", "RDATE" })
                {
                    first.Component.Remove(name);
                }
                first.Uid = Guid.NewGuid().ToString().ToUpperInvariant();
                first.Component.Set("SEQUENCE", "0");
                first.Component.Remove("CREATED");

                // The master's start is the template, so the new series keeps its zone or floating
                // or UTC form.
                Apply(first, draft, resource.Zones, local, master.Start);
                var rule = draft.Rule?.Clone();
                // A COUNT is carried forward only when frequency and interval still match the old
                // rule; otherwise the old count says nothing about the new series. For example,
                // COUNT=10 split after 4 instances leaves 6 for the new series.
                if (rule is not null && rule.Count is not null && remaining is int left && SameRule(rule, master.Rule))
                {
                    // Just the part still left of the copy
                    rule.Count = Math.Max(1, left);
                }
                first.Rule = rule;
                resource.EnsureTimeZones();

                var calendar = EventResource.NewCalendar();
                // The time zone definitions are copied so that zoned times in the new calendar
                // still resolve.
                calendar.Children.AddRange(resource.Calendar.Components("VTIMEZONE").Select(t => t.Clone()));
                calendar.Children.Add(first.Component);
                var cutoff = EventResource.FromCalendar(newHref(), calendar);
                cutoff.EnsureTimeZones();
                return cutoff;
            }
        }
    }

    /// <summary>What to do with the open resource once an occurrence is gone.</summary>
    public static DeleteOutcome Delete(EventResource resource, Occurrence occurrence, EditScope scope, TimeZoneInfo local)
    {
        var master = resource.Master;
        if (!occurrence.IsRecurring || scope == EditScope.AllEvents)
        {
            return DeleteOutcome.DeleteResource;
        }
        if (scope == EditScope.FutureEvents)
        {
            if (master is null || occurrence.IsFirstInstance)
            {
                return DeleteOutcome.DeleteResource;
            }
            EndSeriesBefore(resource, occurrence.OriginalStart, local);
            return DeleteOutcome.Changed;
        }
        var exception = FindOverride(resource, occurrence);
        if (exception is not null)
        {
            resource.RemoveOverride(exception);
        }
        if (master is null)
        {
            return resource.HasEvents ? DeleteOutcome.Changed : DeleteOutcome.DeleteResource;
        }
        master.AddExDate(occurrence.OriginalStart);
        master.Touch();
        return DeleteOutcome.Changed;
    }

    private static void Apply(CalendarEvent evt, EventDraft draft, TimeZoneResolver zones, TimeZoneInfo local, CalDateTime? template)
    {
        // A blank title becomes "New Event"; the location is trimmed but the notes are kept
        // exactly as typed.
        evt.Summary = string.IsNullOrWhiteSpace(draft.Title) ? "New Event" : draft.Title.Trim();
        evt.Location = draft.Location.Trim();
        evt.Description = draft.Notes;
        evt.Url = draft.Url;

        var start = ToFrame(draft.Start, template, draft.IsAllDay, zones, local);
        // An end before the start is taken as the start; an all-day event
        // lasts at least one day.
        var end = draft.End < draft.Start ? draft.Start : draft.End;
        if (draft.IsAllDay && end.Date <= draft.Start.Date)
        {
            end = draft.Start.Date.AddDays(1);
        }
        var endValue = ToFrame(end, template, draft.IsAllDay, zones, local);
        // Only a real change of time rewrites the times and bumps SEQUENCE; editing the title
        // alone leaves both as they are.
        if (evt.Component.Property("DTSTART") is null || evt.Start != start || evt.End != endValue)
        {
            evt.SetTimes(start, endValue);
            // Bumping SEQUENCE tells other copies of the event that its time
            // has changed.
            if (evt.Component.Property("DTSTAMP") is not null)
            {
                evt.Sequence++;
            }
        }
        static IEnumerable<TimeSpan> Offsets(CalendarEvent e)
        {
            return e.Alarms.Where(a => a.Offset is not null && !a.RelatedToEnd).Select(a => a.Offset!.Value).ToList();
        }
        // Only start-relative alarms with an offset are compared, so alarms of other kinds stay
        // unless the offsets differ.
        if (!Offsets(evt).SequenceEqual(draft.Alarms))
        {
            evt.SetAlarms(draft.Alarms);
        }
        evt.Touch();
    }

    /// <summary>Converts a local wall-clock time into the frame of an existing value.</summary>
    public static CalDateTime ToFrame(DateTime localTime, CalDateTime? template, bool allDay, TimeZoneResolver zones, TimeZoneInfo local)
    {
        if (allDay)
        {
            return CalDateTime.FromDate(DateOnly.FromDateTime(localTime));
        }
        // Without a template, or with an all-day template, there is no frame to keep, so the value
        // goes in the local zone.
        if (template is not { IsDate: false } existing)
        {
            return CalDateTime.InZone(localTime, local);
        }
        CalDateTime value;
        switch (existing.Kind)
        {
            case CalTimeKind.Floating:
                value = new CalDateTime(DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified), CalTimeKind.Floating);
                break;
            case CalTimeKind.Utc:
                value = CalDateTime.FromUtc(TimeZones.ToUtc(localTime, local));
                break;
            default:
            {
                // Keep the zone the event already had, converting the wall time
                // from the local zone into it — which is what "move this to
                // 9am" means when the event has a zone of its own.
                if (zones.Resolve(existing.TzId) is { } zone)
                {
                    var utc = TimeZones.ToUtc(localTime, local);
                    var inZone = TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
                    value = new CalDateTime(DateTime.SpecifyKind(inZone, DateTimeKind.Unspecified), CalTimeKind.Zoned, existing.TzId);
                }
                else
                {
                    value = CalDateTime.InZone(localTime, local);
                }
                break;
            }
        }
        return value;
    }

    /// <summary>
    /// Ends the series just before <paramref name="instance"/> by capping the
    /// rule, and drops any changed instance and extra date from the split on,
    /// since those no longer have anywhere to live. Returns the number of
    /// instances that remained, for carrying a COUNT=n rule forward to the
    /// new series.
    /// </summary>
    private static int? EndSeriesBefore(EventResource resource, CalDateTime instance, TimeZoneInfo local)
    {
        var master = resource.Master!;
        var rule = master.Rule;
        var instanceUtc = instance.ToUtc(resource.Zones, local);
        int? remaining = null;
        if (rule is not null)
        {
            if (rule.Count is int count)
            {
                // Instances are counted in UTC up to the split point; DateTime.MaxValue stands for
                // no upper limit on the expansion.
                var earlier = resource.InstanceStarts(DateTime.MaxValue, local).TakeWhile(s => s.ToUtc(resource.Zones, local) < instanceUtc).Count();
                // A rule with COUNT=0 would be empty, so at least one instance is kept even when
                // the split comes first.
                rule.Count = Math.Max(1, earlier);
                remaining = count - earlier;
            }
            else
            {
                // UNTIL must be in the same frame as DTSTART
                rule.Until = master.Start.Kind switch
                {
                    CalTimeKind.Date => CalDateTime.FromDate(DateOnly.FromDateTime(instance.Value).AddDays(-1)),
                    CalTimeKind.Floating => new CalDateTime(instance.Value.AddSeconds(-1), CalTimeKind.Floating),
                    _ => CalDateTime.FromUtc(instanceUtc.AddSeconds(-1))
                };
            }
            master.Rule = rule;
        }
        foreach (var exception in resource.Overrides)
        {
            if (exception.RecurrenceId is { } recurrenceId && recurrenceId.ToUtc(resource.Zones, local) >= instanceUtc)
            {
                resource.RemoveOverride(exception);
            }
        }
        // Dates on or after the split are dropped from each RDATE property, and a property left
        // with none is removed.
        foreach (var rdate in master.Component.All("RDATE"))
            rdate.Value = string.Join(',', rdate.Value.Split(',').Where(item => CalDateTime.ListFromProperty(new CalProperty("RDATE", item, rdate.Parameters))
                .All(d => d.ToUtc(resource.Zones, local) < instanceUtc)));
        master.Component.Properties.RemoveAll(p => p.Name == "RDATE"
            && CalDateTime.ListFromProperty(p).All(d => d.ToUtc(resource.Zones, local) >= instanceUtc));
        master.Touch();
        return remaining;
    }

    /// <summary>
    /// Moves the series' excluded dates and changed instances by as much as
    /// its start moved.
    /// </summary>
    private static void ShiftInstances(EventResource resource, CalendarEvent master, CalDateTime oldStart, CalDateTime newStart)
    {
        if (oldStart == newStart)
        {
            return;
        }
        // Only a move within the same frame (kind and zone) can be carried
        // over; otherwise the excluded dates and changed instances are dropped.
        var sameFrame = oldStart.Kind == newStart.Kind && oldStart.TzId == newStart.TzId;
        // The shift is a wall-clock difference within one frame, so it applies as it is to every
        // excluded date and changed instance.
        var delta = newStart.Value - oldStart.Value;
        var exdates = master.Component.All("EXDATE").ToList();
        master.Component.Remove("EXDATE");
        if (sameFrame)
        {
            foreach (var property in exdates)
            {
                foreach (var excluded in CalDateTime.ListFromProperty(property))
                {
                    master.AddExDate(excluded.WithValue(excluded.Value + delta));
                }
            }
        }
        foreach (var exception in resource.Overrides)
        {
            // Changed instances are dropped when the frame changes, the same as the excluded
            // dates.
            if (!sameFrame)
            {
                resource.RemoveOverride(exception);
                continue;
            }
            // Every override carries a RECURRENCE-ID, because that is how it is told apart from
            // the master.
            var recurrenceId = exception.RecurrenceId!.Value;
            exception.Component.Remove("RECURRENCE-ID");
            exception.Component.Properties.Add(recurrenceId.WithValue(recurrenceId.Value + delta).ToProperty("RECURRENCE-ID"));
        }
    }

    /// <summary>
    /// Moves a rule that counts on the weekday or day of month the series
    /// started on together with that instance — a weekly rule with a single
    /// day is "every week on X" only because the series happened to start on
    /// X, and pinning it there turns a weekly event into one that only ever
    /// appears on its old weekday. Rules saying something else are left as
    /// they are, which is what they asked for.
    /// </summary>
    private static void FollowStart(RecurrenceRule rule, DateTime oldStart, DateTime newStart)
    {
        // A change of time on the same day leaves the weekday and day of month as they were, so
        // the rule stays.
        if (oldStart.Date == newStart.Date)
        {
            return;
        }
        if (rule.Frequency == Frequency.Weekly && rule.ByDay is [var weekday] && weekday.Ordinal is null && weekday.Day == oldStart.DayOfWeek)
        {
            rule.ByDay = [new WeekdayNum(newStart.DayOfWeek)];
        }
        else if (rule.Frequency == Frequency.Monthly && rule.ByMonthDay is [var day] && day == oldStart.Day)
        {
            rule.ByMonthDay = [newStart.Day];
        }
    }

    private static bool SameRule(RecurrenceRule a, RecurrenceRule? b)
    {
        // Only frequency and interval are compared; other parts of the rule may differ.
        return b is not null && a.Frequency == b.Frequency && a.Interval == b.Interval;
    }

    private static CalendarEvent? FindOverride(EventResource resource, Occurrence occurrence)
    {
        // Keys go through InstanceKey, so the same instant in another zone or form still matches
        // its override.
        var key = occurrence.OriginalStart.InstanceKey(resource.Zones, TimeZoneInfo.Local);
        return resource.Overrides.FirstOrDefault(o => o.RecurrenceId?.InstanceKey(resource.Zones, TimeZoneInfo.Local) == key);
    }

    private static CalendarEvent? FindSame(EventResource resource, CalendarEvent evt)
    {
        // For the master the key is null, and it matches the first component that has no
        // RECURRENCE-ID.
        var rid = evt.RecurrenceId?.InstanceKey(resource.Zones, TimeZoneInfo.Local);
        return resource.Calendar.Components("VEVENT").Select(c => new CalendarEvent(c))
            .FirstOrDefault(e => e.RecurrenceId?.InstanceKey(resource.Zones, TimeZoneInfo.Local) == rid);
    }
}
