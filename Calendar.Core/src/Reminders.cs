namespace Calendar.Core;

/// <summary>An occurrence whose alarm has come due, identified for once-only delivery.</summary>
public sealed record DueReminder(Occurrence Occurrence, DateTime FireUtc)
{
    /// <summary>Stable per occurrence and alarm time.</summary>
    public string Key => Occurrence.Key + "@" + FireUtc.Ticks;
}

/// <summary>
/// Computes when alarms fall due. Alarm times are compared in UTC.
/// </summary>
public static class Reminders
{
    /// <summary>How far ahead alarms are evaluated.</summary>
    public static readonly TimeSpan Lookahead = TimeSpan.FromDays(8);

    public static IEnumerable<DueReminder> Due(IEnumerable<Occurrence> occurrences, DateTime afterUtc, DateTime untilUtc, TimeZoneInfo local)
    {
        foreach (var occ in occurrences)
        {
            // Occurrence times are local wall-clock values, so both ends are converted before
            // alarm offsets are applied.
            var startUtc = ICal.TimeZones.ToUtc(occ.Start, local);
            var endUtc = ICal.TimeZones.ToUtc(occ.End, local);

            foreach (var alarm in occ.Event.Alarms)
            {
                var fire = alarm.AbsoluteUtc
                    ?? ((alarm.RelatedToEnd ? endUtc : startUtc) + (alarm.Offset ?? TimeSpan.Zero));
                // The window excludes afterUtc and includes untilUtc, so consecutive windows never
                // deliver the same alarm twice.
                if (fire > afterUtc && fire <= untilUtc)
                {
                    yield return new DueReminder(occ, fire);
                }
            }
        }
    }
}
