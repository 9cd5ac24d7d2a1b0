namespace Calendar.Core;

/// <summary>
///   One participant of an entry: who, and their RSVP state.
/// </summary>
public sealed record Attendee(string? Name, string? Email, AttendeeStatus Status, bool IsOrganizer = false)
{
    /// <summary>Best human label: the common name if present, else the e-mail address.</summary>
    public string? Display => string.IsNullOrWhiteSpace(Name) ? Email : Name;
}
