using Calendar.Core.ICal;

namespace Calendar.Core;

/// <summary>
/// What the editor says an event should be. Times are local wall clock; an all-day event's End is
/// the day after its last day.
/// </summary>
public sealed record EventDraft
{
    public string Title { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public bool IsAllDay { get; init; }
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public RecurrenceRule? Rule { get; init; }

    /// <summary>Offsets from the start; negative is before it.</summary>
    public IReadOnlyList<TimeSpan> Alarms { get; init; } = [];

    /// <summary>The draft an occurrence opens with.</summary>
    public static EventDraft From(Occurrence occurrence)
    {
        var evt = occurrence.Event;
        return new EventDraft
        {
            Title = evt.Summary,
            Location = evt.Location,
            Notes = evt.Description,
            Url = evt.Url,
            IsAllDay = evt.IsAllDay,
            Start = occurrence.Start,
            End = occurrence.End,
            // A changed instance has no rule of its own; the one it belongs to is the series'.
            Rule = occurrence.IsRecurring ? occurrence.Resource.Master?.Rule : evt.Rule,
            // The same alarms EventEditing compares against, so an unchanged draft leaves the
            // others (absolute, or from the end) in place.
            Alarms = evt.Alarms.Where(a => a.Offset is not null && !a.RelatedToEnd).Select(a => a.Offset!.Value).ToList(),
        };
    }
}
