using Calendar.Core.ICal;

namespace Calendar.Core;

/// <summary>One occurrence — a single event or one instance of a recurring series.</summary>
public sealed record Occurrence(
    EventResource Resource,
    CalendarEvent Event,
    DateTime Start,
    DateTime End,
    CalDateTime OriginalStart,
    bool IsRecurring)
{
    public bool IsAllDay => Event.IsAllDay;

    /// <summary>Stable identity for selection across re-expansions.</summary>
    public string Key => Resource.Href + "|" + OriginalStart.InstanceKey(Resource.Zones, TimeZoneInfo.Local);

    /// <summary>True when this occurrence is the one the series starts on — ending the series at it ends all of it.</summary>
    public bool IsFirstInstance
    {
        get
        {
            var master = Resource.Master;
            // The comparison goes through InstanceKey, so it does not depend on how the two values
            // are written.
            return master is not null
                && master.Start.InstanceKey(Resource.Zones, TimeZoneInfo.Local) == OriginalStart.InstanceKey(Resource.Zones, TimeZoneInfo.Local);
        }
    }
}
