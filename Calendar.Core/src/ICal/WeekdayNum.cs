using System.Globalization;

namespace Calendar.Core.ICal;

/// <summary>
/// One BYDAY entry: a weekday, optionally with its ordinal within the month or year ("2TU" is the
/// second Tuesday, "-1FR" the last Friday).
/// </summary>
public readonly record struct WeekdayNum(DayOfWeek Day, int? Ordinal = null)
{
    // Indexed by DayOfWeek, which counts from Sunday.
    private static readonly string[] Codes = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];

    /// <summary>The two-letter RRULE code of a weekday.</summary>
    public static string Code(DayOfWeek day) => Codes[(int)day];

    /// <summary>Reads "MO", "2TU", "+3WE" or "-1FR", in any case and with spaces around it.</summary>
    public static bool TryParse(string text, out WeekdayNum result)
    {
        result = default;
        var s = text.Trim();
        if (s.Length < 2)
        {
            return false;
        }
        var day = Array.FindIndex(Codes, c => c.Equals(s[^2..], StringComparison.OrdinalIgnoreCase));
        if (day < 0)
        {
            return false;
        }
        if (s.Length == 2)
        {
            result = new WeekdayNum((DayOfWeek)day);
            return true;
        }
        // RFC 5545 allows ordinals of 1 to 53 either way; zero would mean nothing.
        if (!int.TryParse(s[..^2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var ordinal)
            || ordinal == 0 || Math.Abs(ordinal) > 53)
        {
            return false;
        }
        result = new WeekdayNum((DayOfWeek)day, ordinal);
        return true;
    }

    /// <summary>The RRULE form, since the entries are joined straight into BYDAY.</summary>
    public override string ToString()
        => Ordinal is { } n ? n.ToString(CultureInfo.InvariantCulture) + Code(Day) : Code(Day);
}
