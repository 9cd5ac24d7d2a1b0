/*
 * Formats and parses dates and times for the views with the current culture. The culture is read
 * on every call, so a culture change takes effect at once. The choice between 12-hour and 24-hour
 * output depends on whether the culture's short time pattern has a 't' designator. English gets
 * its own forms such as "Noon", a comma before the year and "ddd, MMM d". TryParseTime accepts
 * loose typed input and returns false when the result is outside the day.
 */
using System.Globalization;
using Calendar.Core;

namespace Calendar.ViewModels;

public static class Fmt
{
    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    /// <summary>
    /// The 't' designator marks a 12-hour pattern: en-US "h:mm tt" gives true; a pattern like
    /// "HH:mm" gives false.
    /// </summary>
    public static bool Uses12Hour => Culture.DateTimeFormat.ShortTimePattern.Contains('t');

    public static string Time(DateTime t)
        => t.ToString(Culture.DateTimeFormat.ShortTimePattern, Culture);

    /// <summary>
    /// Hour labels for the day grid: 0 gives "12 AM", 13 gives "1 PM" and 12 gives "Noon" in
    /// English; 24-hour cultures get "13:00".
    /// </summary>
    public static string Hour(int hour)
    {
        var time = DateTime.Today.AddHours(hour);
        if (!Uses12Hour)
            return time.ToString("HH:mm", Culture);
        var meridiem = hour < 12 ? Culture.DateTimeFormat.AMDesignator : Culture.DateTimeFormat.PMDesignator;
        if (hour == 12)
            return Culture.TwoLetterISOLanguageName == "en" ? "Noon" : "12 " + meridiem;
        // hour % 12 == 0 maps midnight to 12, so 0 prints as "12 AM".
        return $"{(hour % 12 == 0 ? 12 : hour % 12)} {meridiem}";
    }

    /// <summary>
    /// Leaves out ":00" on whole hours, so 9:00 gives "9 AM" and 9:30 gives "9:30 AM"; 24-hour
    /// cultures get "9:30" with no leading zero.
    /// </summary>
    public static string ShortTime(DateTime t)
    {
        if (!Uses12Hour)
            return t.ToString("H:mm", Culture);
        var hour = t.Hour % 12 == 0 ? 12 : t.Hour % 12;
        return t.Minute == 0
            ? $"{hour} {(t.Hour < 12 ? Culture.DateTimeFormat.AMDesignator : Culture.DateTimeFormat.PMDesignator)}"
            : $"{hour}:{t.Minute:00} {(t.Hour < 12 ? Culture.DateTimeFormat.AMDesignator : Culture.DateTimeFormat.PMDesignator)}";
    }

    public static string MonthYear(DateTime d)
        => d.ToString(Culture.DateTimeFormat.YearMonthPattern, Culture);

    public static string MonthName(this DateTime d) => Culture.DateTimeFormat.GetMonthName(d.Month);

    public static string DayTitle(DateTime d)
    {
        var date = d.ToString(Culture.DateTimeFormat.MonthDayPattern, Culture);
        return Culture.TwoLetterISOLanguageName == "en" ? $"{date}, {d.Year}" : $"{date} {d.Year}";
    }

    public static string DayName(DateTime d) => Culture.DateTimeFormat.GetDayName(d.DayOfWeek);

    public static string LongDate(DateTime d)
        => d.ToString(Culture.DateTimeFormat.LongDatePattern, Culture);

    public static string DayHeader(DateTime d)
        => $"{Culture.DateTimeFormat.GetAbbreviatedDayName(d.DayOfWeek)} {d.Day}";

    public static string ShortDay(DayOfWeek d) => Culture.DateTimeFormat.GetAbbreviatedDayName(d);

    public static string InitialDay(this DayOfWeek d) => Culture.DateTimeFormat.GetShortestDayName(d);

    public static string ShortDate(DateTime d)
        => d.ToString(Culture.TwoLetterISOLanguageName == "en" ? "ddd, MMM d" : "ddd d MMM", Culture);

    public static string Span(DateTime start, DateTime end, bool allDay)
    {
        // The all-day end is exclusive, so the last day shown is end minus one: day 3 to day 6
        // shows day 3 – day 5, and day 3 to day 4 collapses to a single LongDate.
        if (allDay)
        {
            var last = end.Date.AddDays(-1);
            return last <= start.Date
                ? LongDate(start) + " · All day"
                : ShortDate(start) + " – " + ShortDate(last) + " · All day";
        }
        // A timed event that ends exactly at the next midnight still counts as one day: 22:00 to
        // 00:00 gives the single LongDate form.
        return start.Date == end.Date || (end == end.Date && end.Date == start.Date.AddDays(1))
            ? $"{LongDate(start)} · {Time(start)} – {Time(end)}"
            : $"{ShortDate(start)}, {Time(start)} – {ShortDate(end)}, {Time(end)}";
    }

    /// <summary>
    /// Uses ISO 8601 weeks, whatever the culture's first day of the week.
    /// </summary>
    public static string WeekNumber(DateTime d)
        => $"Week {ISOWeek.GetWeekOfYear(d)}";

    public static DayOfWeek FirstDayOfWeek(WeekStartSetting setting) => setting switch
    {
        WeekStartSetting.Sunday => DayOfWeek.Sunday,
        WeekStartSetting.Monday => DayOfWeek.Monday,
        WeekStartSetting.Saturday => DayOfWeek.Saturday,
        _ => Culture.DateTimeFormat.FirstDayOfWeek,
    };

    public static DateTime StartOfWeek(this DateTime d, DayOfWeek first)
        => d.Date.AddDays(-(((int)d.DayOfWeek - (int)first + 7) % 7));

    /// <summary>
    /// Accepts "noon", "midnight", "3pm", "3 p", "15:30", "1530", "7.45" and "7h45"; when it
    /// returns false, time is zero.
    /// </summary>
    public static bool TryParseTime(string text, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var trimmed = text.Trim().ToLower(Culture);
        if (trimmed == "noon")
        {
            time = TimeSpan.FromHours(12);
            return true;
        }

        if (trimmed == "midnight")
        {
            time = TimeSpan.Zero;
            return true;
        }

        var am = Culture.DateTimeFormat.AMDesignator.ToLower(Culture);
        var pm = Culture.DateTimeFormat.PMDesignator.ToLower(Culture);
        bool? pmSuffix = null;
        // The first matching suffix wins, and the culture's designators come first; empty
        // designators are skipped by the length check.
        foreach (var (suffix, value) in new[] { (pm, true), (am, false), ("pm", true), ("am", false), ("p", true), ("a", false) })
        {
            if (suffix.Length > 0 && trimmed.EndsWith(suffix, StringComparison.Ordinal))
            {
                pmSuffix = value;
                trimmed = trimmed[..^suffix.Length].Trim();
                break;
            }
        }
        // Treats '.' and 'h' as hour-minute separators, so "7h45" reads as "7:45".
        trimmed = trimmed.Replace('.', ':').Replace('h', ':');
        int hour, minute = 0;
        if (trimmed.Contains(':'))
        {
            var parts = trimmed.Split(':');
            // An empty minute part means minute 0, so "7:" reads as 7:00.
            if (!int.TryParse(parts[0], out hour) || (parts[1].Length > 0 && !int.TryParse(parts[1], out minute)))
                return false;
        }
        else
        {
            if (!int.TryParse(trimmed, out int value))
                return false;
            // One or two digits are an hour; longer input is read as HHMM, so "930" gives 9:30 and
            // "1530" gives 15:30.
            if (trimmed.Length <= 2)
            {
                hour = value;
            }
            else
            {
                hour = value / 100;
                minute = value % 100;
            }
        }
        // "12pm" stays 12, "12am" becomes 0, and "13pm" stays 13 because only hours below 12 are
        // shifted.
        if (pmSuffix == true && hour < 12)
            hour += 12;
        if (pmSuffix == false && hour == 12)
            hour = 0;
        // Rejects out-of-range values, such as "2561", which would be hour 25 and minute 61.
        if (hour < 0 || hour > 23 || minute < 0 || minute > 59)
            return false;
        time = new TimeSpan(hour, minute, 0);
        return true;
    }
}
