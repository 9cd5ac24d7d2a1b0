namespace Calendar.Core;

/// <summary>A reminder for a calendar entry: either <see cref="Offset"/> relative to the entry start/end, or an absolute time.</summary>
/// <param name="Offset">Negative = before the anchor (e.g. -15 min); <c>null</c> when it uses <see cref="AbsoluteUtc"/>.</param>
/// <param name="AbsoluteUtc">Fixed instant for an absolute alarm; else <c>null</c>.</param>
/// <param name="RelatedToEnd">Anchor the offset on the entry end instead of its start.</param>
public sealed record EventAlarm(TimeSpan? Offset, DateTime? AbsoluteUtc = null, bool RelatedToEnd = false)
{
    /// <summary>Shorthand for an alarm that fires *before* the entry's start.</summary>
    public static EventAlarm Before(TimeSpan before) => new(-before);
}
