using System.Globalization;
using Calendar.Core.ICal;

namespace Calendar.Core;

/// <summary>
/// A view of one VEVENT. It keeps nothing but the component: every member reads or writes the
/// component itself, because <see cref="EventResource"/> hands out a new wrapper on every read and
/// an edit made through one wrapper has to be seen through all the others.
/// </summary>
public sealed class CalendarEvent(CalComponent component)
{
    public CalComponent Component { get; } = component;

    public string Uid
    {
        get => Component.Text("UID") ?? string.Empty;
        set => Component.SetText("UID", value);
    }

    public string Summary
    {
        get => Component.Text("SUMMARY") ?? string.Empty;
        set => Component.SetText("SUMMARY", value);
    }

    public string Location
    {
        get => Component.Text("LOCATION") ?? string.Empty;
        set => Component.SetText("LOCATION", value);
    }

    public string Description
    {
        get => Component.Text("DESCRIPTION") ?? string.Empty;
        set => Component.SetText("DESCRIPTION", value);
    }

    /// <summary>A URI value, which is not escaped as text is; an empty one removes the property.</summary>
    public string Url
    {
        get => Component.Value("URL") ?? string.Empty;
        set => Component.Set("URL", string.IsNullOrEmpty(value) ? null : value);
    }

    /// <summary>A new rule object on every read, so changing it changes nothing until it is set back.</summary>
    public RecurrenceRule? Rule
    {
        get => Component.Value("RRULE") is { } text && RecurrenceRule.TryParse(text, out var rule) ? rule : null;
        set => Component.Set("RRULE", value?.ToString());
    }

    public int Sequence
    {
        get => int.TryParse(Component.Value("SEQUENCE"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        set => Component.Set("SEQUENCE", value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// DTSTART. An event without a readable one can't be placed anywhere; the views skip it on
    /// InvalidOperationException.
    /// </summary>
    public CalDateTime Start => CalDateTime.FromProperty(Component.Property("DTSTART"))
        ?? throw new InvalidOperationException($"The event “{Summary}” has no start.");

    /// <summary>DTEND, else the start plus DURATION, else RFC 5545's default: one day for a date, no time for a date-time.</summary>
    public CalDateTime End
    {
        get
        {
            if (CalDateTime.FromProperty(Component.Property("DTEND")) is { } end)
            {
                return end;
            }
            var start = Start;
            if (CalDuration.TryParse(Component.Value("DURATION"), out var duration))
            {
                return start.WithValue(start.Value + duration);
            }
            return start.IsDate ? start.WithValue(start.Value.AddDays(1)) : start;
        }
    }

    /// <summary>The length in the start's own frame, which is how instances are laid out.</summary>
    public TimeSpan Duration => End.Value - Start.Value;

    public bool IsAllDay => Start.IsDate;

    public bool IsCancelled => Is("STATUS", "CANCELLED");

    /// <summary>Shown as free time (TRANSP:TRANSPARENT).</summary>
    public bool IsFree => Is("TRANSP", "TRANSPARENT");

    public bool IsRecurring => Component.Property("RRULE") is not null || Component.Property("RDATE") is not null;

    public CalDateTime? RecurrenceId => CalDateTime.FromProperty(Component.Property("RECURRENCE-ID"));

    public IReadOnlyList<CalDateTime> ExDates => Component.All("EXDATE").SelectMany(CalDateTime.ListFromProperty).ToList();

    public IReadOnlyList<CalDateTime> RDates => Component.All("RDATE").SelectMany(CalDateTime.ListFromProperty).ToList();

    /// <summary>The VALARMs' triggers: an offset from the start (or the end, RELATED=END), or a fixed UTC time.</summary>
    public IReadOnlyList<EventAlarm> Alarms
    {
        get
        {
            var alarms = new List<EventAlarm>();
            foreach (var trigger in Component.Components("VALARM").Select(a => a.Property("TRIGGER")).OfType<CalProperty>())
            {
                if (trigger.Param("VALUE")?.Equals("DATE-TIME", StringComparison.OrdinalIgnoreCase) == true)
                {
                    if (CalDateTime.TryParse(trigger.Value, null, null, out var at))
                    {
                        alarms.Add(new EventAlarm(null, DateTime.SpecifyKind(at.Value, DateTimeKind.Utc)));
                    }
                }
                else if (CalDuration.TryParse(trigger.Value, out var offset))
                {
                    var toEnd = trigger.Param("RELATED")?.Equals("END", StringComparison.OrdinalIgnoreCase) == true;
                    alarms.Add(new EventAlarm(offset, null, toEnd));
                }
            }
            return alarms;
        }
    }

    public Attendee? Organizer => Component.Property("ORGANIZER") is { } p ? Person(p, true) : null;

    public IReadOnlyList<Attendee> Attendees => Component.All("ATTENDEE").Select(p => Person(p, false)).ToList();

    /// <summary>Writes DTSTART and DTEND with their VALUE and TZID; a DURATION would contradict DTEND, so it goes.</summary>
    public void SetTimes(CalDateTime start, CalDateTime end)
    {
        Component.Set("DTSTART", start.Format(), start.FormatParameters());
        Component.Set("DTEND", end.Format(), end.FormatParameters());
        Component.Remove("DURATION");
    }

    /// <summary>Replaces every alarm with display alarms at these offsets from the start.</summary>
    public void SetAlarms(IEnumerable<TimeSpan> offsets)
    {
        Component.Children.RemoveAll(c => c.Name == "VALARM");
        foreach (var offset in offsets)
        {
            var alarm = new CalComponent("VALARM");
            alarm.Set("ACTION", "DISPLAY");
            // RFC 5545 requires a DESCRIPTION on a display alarm.
            alarm.Set("DESCRIPTION", "Reminder");
            alarm.Set("TRIGGER", CalDuration.Format(offset));
            Component.Children.Add(alarm);
        }
    }

    public void AddExDate(CalDateTime date) => Component.Properties.Add(date.ToProperty("EXDATE"));

    /// <summary>Stamps the change: DTSTAMP and LAST-MODIFIED now, CREATED the first time.</summary>
    public void Touch()
    {
        var now = CalDateTime.FromUtc(DateTime.UtcNow).Format();
        Component.Set("DTSTAMP", now);
        Component.Set("LAST-MODIFIED", now);
        if (Component.Property("CREATED") is null)
        {
            Component.Set("CREATED", now);
        }
    }

    public CalendarEvent Clone() => new(Component.Clone());

    private bool Is(string name, string value) => Component.Value(name)?.Trim().Equals(value, StringComparison.OrdinalIgnoreCase) == true;

    private static Attendee Person(CalProperty p, bool organizer)
    {
        var email = p.Value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? p.Value[7..] : p.Value;
        var status = p.Param("PARTSTAT")?.ToUpperInvariant() switch
        {
            "ACCEPTED" => AttendeeStatus.Accepted,
            "DECLINED" => AttendeeStatus.Declined,
            "TENTATIVE" => AttendeeStatus.Tentative,
            "DELEGATED" => AttendeeStatus.Delegated,
            _ => AttendeeStatus.NeedsAction,
        };
        return new Attendee(p.Param("CN"), email, status, organizer);
    }
}
