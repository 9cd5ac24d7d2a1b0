/*
 * Parses, writes back, copies and expands iCalendar RRULE values. TryParse splits the text on
 * semicolons into a RecurrenceRule and keeps unrecognised parts in Other, and ToString writes the
 * parts back in a fixed order. Expand lazily yields DTSTART first. For sub-day frequencies it then
 * steps by a fixed TimeSpan. Otherwise it asks Candidates for the dates of each k-th period, which
 * uses MonthDays, YearDays, WeekdaysIn and the Matches* filters, then applies BYSETPOS.
 */
using System.Globalization;
using System.Text;

namespace Calendar.Core.ICal;

/// <summary>
/// An RRULE value: frequency, interval and BY* filter parts.
/// </summary>
public sealed class RecurrenceRule
{
  /// <summary>
  /// Expand treats every value ordered below Daily as a sub-day frequency, so the enum order
  /// matters.
  /// </summary>
  public Frequency Frequency { get; set; } = Frequency.Weekly;
  /// <summary>
  /// Always at least 1, because TryParse replaces unreadable or non-positive values with 1.
  /// </summary>
  public int Interval { get; set; } = 1;
  /// <summary>
  /// Null means unbounded; in Expand the DTSTART occurrence counts toward it.
  /// </summary>
  public int? Count { get; set; }
  public CalDateTime? Until { get; set; }
  /// <summary>
  /// WEEKLY uses only each entry's Day, while MONTHLY and YEARLY also honour an entry's Ordinal.
  /// </summary>
  public List<WeekdayNum> ByDay { get; set; } = [];
  public List<int> ByMonthDay { get; set; } = [];
  public List<int> ByMonth { get; set; } = [];
  public List<int> BySetPos { get; set; } = [];
  public List<int> ByYearDay { get; set; } = [];
  public List<int> ByWeekNo { get; set; } = [];
  /// <summary>
  /// Only WEEKLY uses this, to align its periods; ToString omits it when it is Monday.
  /// </summary>
  public DayOfWeek WeekStart { get; set; } = DayOfWeek.Monday;

  /// <summary>Unknown parts (x-prefixed properties and anything unsupported), preserved in order on output.</summary>
  public List<KeyValuePair<string, string>> Other { get; set; } = [];

  /// <summary>A deep copy.</summary>
  public RecurrenceRule Clone ()
  {
    // MemberwiseClone copies the scalar properties and Until as they are; each list is then
    // replaced by a new list so edits to the copy's lists leave this rule's lists unchanged.
    var c = (RecurrenceRule)MemberwiseClone ();
    c.ByDay = [.. ByDay];
    c.ByMonthDay = [.. ByMonthDay];
    c.ByMonth = [.. ByMonth];
    c.BySetPos = [.. BySetPos];
    c.ByYearDay = [.. ByYearDay];
    c.ByWeekNo = [.. ByWeekNo];
    c.Other = [.. Other];
    return c;
  }

  /// <summary>Parse the value of an RRULE property. Returns false when FREQ is missing or unreadable.</summary>
  public static bool TryParse (string text, out RecurrenceRule rule)
  {
    // Assigned before any parsing, so a false result still hands back a partly filled rule.
    rule = new RecurrenceRule ();
    var haveFreq = false;
    foreach (var part in text.Split (';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      var eq = part.IndexOf ('=');
      // Skips parts with no '=' or an empty name, such as "=3".
      if (eq <= 0)
      {
        continue;
      }
      // Names are upper-cased and values kept verbatim, so unknown parts land in Other with
      // upper-case names.
      var name = part[..eq].ToUpperInvariant ();
      var value = part[(eq + 1)..];
      switch (name)
      {
        case "FREQ":
          // Matching ignores case, so "daily" gives Daily; an unreadable FREQ abandons the whole
          // parse.
          if (!Enum.TryParse (value, true, out Frequency freq))
          {
            return false;
          }
          rule.Frequency = freq;
          haveFreq = true;
          break;
        case "INTERVAL":
          // For example, INTERVAL=0 or INTERVAL=x gives 1; a later INTERVAL part overrides an
          // earlier one.
          rule.Interval = int.TryParse (value, CultureInfo.InvariantCulture, out var interval) && interval > 0 ? interval : 1;
          break;
        case "COUNT":
          if (int.TryParse (value, CultureInfo.InvariantCulture, out var count) && count > 0)
          {
            rule.Count = count;
          }
          break;
        case "UNTIL":
          if (CalDateTime.TryParse (value, null, null, out var until))
          {
            rule.Until = until;
          }
          break;
        case "BYDAY":
          // Unreadable tokens are dropped. Repeated BYDAY parts accumulate, whereas repeated
          // numeric BY* parts replace each other.
          foreach (var token in value.Split (','))
          {
            if (WeekdayNum.TryParse (token, out var wd))
            {
              rule.ByDay.Add (wd);
            }
          }
          break;
        case "BYMONTHDAY":
          rule.ByMonthDay = Ints (value, 31);
          break;
        case "BYMONTH":
          // Ints keeps -3 because |-3| <= 12, so negative months are removed here.
          rule.ByMonth = Ints (value, 12).Where (m => m > 0).ToList ();
          break;
        case "BYSETPOS":
          rule.BySetPos = Ints (value, 366);
          break;
        case "BYYEARDAY":
          rule.ByYearDay = Ints (value, 366);
          break;
        case "BYWEEKNO":
          rule.ByWeekNo = Ints (value, 53);
          break;
        case "WKST":
          if (WeekdayNum.TryParse (value, out var wks))
          {
            rule.WeekStart = wks.Day;
          }
          break;
        default:
          rule.Other.Add (new KeyValuePair<string, string> (name, value));
          break;
      }
    }
    // A rule without FREQ reports false even when every other part parsed.
    return haveFreq;

    // Unparsable tokens become 0 and are then dropped together with out-of-range values;
    // duplicates stay. For example, "2,x,-400" with max 366 gives [2].
    static List<int> Ints (string value, int max) => [.. value.Split (',').Select (t => int.TryParse (t.Trim (), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? v : 0).Where (x => x != 0 && Math.Abs (x) <= max)];
  }

  /// <summary>The RRULE without the leading "RRULE:" marker.</summary>
  public override string ToString ()
  {
    // Parts are written in a fixed order (FREQ, UNTIL, COUNT, INTERVAL, the BY* parts, Other,
    // WKST); only Other keeps its input order.
    var sb = new StringBuilder ("FREQ=").Append (Frequency.ToString ().ToUpperInvariant ());
    if (Until is { } until)
    {
      sb.Append (";UNTIL=").Append (until.Format ());
    }
    if (Count is { } count)
    {
      sb.Append (";COUNT=").Append (count);
    }
    // An interval of 1 is omitted because TryParse restores it as the default.
    if (Interval > 1)
    {
      sb.Append (";INTERVAL=").Append (Interval);
    }
    if (ByMonth.Count > 0)
    {
      sb.Append (";BYMONTH=").Append (string.Join (',', ByMonth));
    }
    if (ByWeekNo.Count > 0)
    {
      sb.Append (";BYWEEKNO=").Append (string.Join (',', ByWeekNo));
    }
    if (ByYearDay.Count > 0)
    {
      sb.Append (";BYYEARDAY=").Append (string.Join (',', ByYearDay));
    }
    if (ByMonthDay.Count > 0)
    {
      sb.Append (";BYMONTHDAY=").Append (string.Join (',', ByMonthDay));
    }
    if (ByDay.Count > 0)
    {
      sb.Append (";BYDAY=").Append (string.Join (',', ByDay));
    }
    if (BySetPos.Count > 0)
    {
      sb.Append (";BYSETPOS=").Append (string.Join (',', BySetPos));
    }
    foreach (var (k, v) in Other)
    {
      sb.Append (';').Append (k).Append ('=').Append (v);
    }
    if (WeekStart != DayOfWeek.Monday)
    {
      sb.Append (";WKST=").Append (WeekdayNum.Code (WeekStart));
    }
    return sb.ToString ();
  }

  /// <summary>
  /// Expand a recurrence series to its occurrence start dates, beginning with <paramref name="start"/> itself.
  /// COUNT counts occurrences from the start of the series.
  /// </summary>
  public IEnumerable<DateTime> Expand (DateTime start, DateTime? until)
  {
    var produced = 0;
    // An end before DTSTART yields nothing at all, not even DTSTART.
    if (until is { } end && start > end)
    {
      yield break;
    }
    // DTSTART is yielded even when it does not satisfy the BY* filters.
    yield return start;
    produced++;
    if (Count is { } count && produced >= count)
    {
      yield break;
    }

    if (Frequency < Frequency.Daily)
    {
      // Sub-day frequencies: step forward from the start in fixed increments.
      var step = Frequency switch { Frequency.Hourly => TimeSpan.FromHours (Interval), Frequency.Minutely => TimeSpan.FromMinutes (Interval), _ => TimeSpan.FromSeconds (Interval) };
      // HOURLY always passes this check, while MINUTELY needs INTERVAL >= 15. For example,
      // MINUTELY;INTERVAL=10 yields only DTSTART.
      if (step < TimeSpan.FromMinutes (15))
      {
        yield break; // refuse to expand a rule that would generate millions of instances
      }
      var t = start + step;
      // BY* filters are not applied to sub-day steps; only the end, COUNT and the cap stop the
      // loop.
      while (until is not { } e || t <= e)
      {
        yield return t;
        produced++;
        if (Count is { } limit && produced >= limit)
        {
          yield break;
        }
        // produced includes DTSTART, so at most 100001 occurrences come out.
        if (produced > 100000)
        {
          yield break;
        }
        t += step;
      }
      yield break;
    }

    // Every candidate date gets DTSTART's time of day.
    var time = start.TimeOfDay;
    var emptyPeriods = 0;
    // Period 0 is the one containing DTSTART, so its earlier candidates are skipped below.
    for (var k = 0L; ; k++)
    {
      var candidates = Candidates (start, k);
      if (candidates is null)
      {
        yield break; // the series ran past the representable date range
      }
      var any = false;
      foreach (var candidate in candidates)
      {
        var when = candidate + time;
        if (when <= start)
        {
          continue; // DTSTART itself was already returned
        }
        // Candidates are sorted within a period and periods ascend, so the first candidate past
        // the end finishes the series.
        if (until is { } e && when > e)
        {
          yield break;
        }
        any = true;
        yield return when;
        if (Count is { } limit && ++produced >= limit)
        {
          yield break;
        }
      }
      // Counts consecutive periods that yielded nothing, for example a start on the 31st in months
      // that are too short; a period whose candidates all fall on or before DTSTART also counts.
      emptyPeriods = any ? 0 : emptyPeriods + 1;
      if (emptyPeriods > 2000)
      {
        yield break; // an impossible filter (e.g. BYDAY=MO on the 31st) — stop rather than loop forever
      }
    }
  }

  /// <summary>The candidate dates (without time) contained in the <paramref name="k"/>-th interval after <paramref name="start"/>.</summary>
  private List<DateTime>? Candidates (DateTime start, long k)
  {
    var d0 = start.Date;
    List<DateTime> days;
    try
    {
      switch (Frequency)
      {
        case Frequency.Daily:
          // DAILY gives one date per period, and the BY* parts only filter it.
          var d = d0.AddDays (k * Interval);
          days = [d];
          days = [.. days.Where (d => MatchesMonth (d) && MatchesMonthDay (d) && MatchesWeekday (d) && MatchesYearDay (d))];
          break;

        case Frequency.Weekly:
          // Backs up to the week's first day. For example, a Wednesday start with WeekStart Monday
          // gives (3-1+7)%7 = 2 days back, and then 7*k*Interval days are added.
          var weekStart = d0.AddDays (-((d0.DayOfWeek - WeekStart + 7) % 7)).AddDays (7 * k * Interval);
          var daysOfWeek = ByDay.Count > 0 ? ByDay.Select (b => b.Day).Distinct () : new[] { d0.DayOfWeek };
          // Offset within the week: with WeekStart Monday, Sunday gives (0-1+7)%7 = 6, the last
          // day. Only BYMONTH filters weekly dates.
          days = [.. daysOfWeek.Select (d => weekStart.AddDays ((d - WeekStart + 7) % 7)).Where (MatchesMonth)];
          break;

        case Frequency.Monthly:
          // Starting from the first of the month avoids day overflow, such as Jan 31 plus one
          // month.
          var month = new DateTime (d0.Year, d0.Month, 1).AddMonths ((int)(k * Interval));
          days = MatchesMonth (month) ? MonthDays (month, d0.Day) : [];
          break;

        default: // yearly
          // Capping the year keeps the DateTime arithmetic inside its range.
          var year = d0.Year + (int)(k * Interval);
          if (year > 9998)
          {
            return null;
          }
          days = YearDays (year, d0);
          break;
      }
    }
    catch (ArgumentOutOfRangeException)
    {
      // Date arithmetic past DateTime's range throws, and null makes Expand stop.
      return null;
    }

    // Sorting and dedupe come before BYSETPOS indexing, and Expand's end check also relies on the
    // order.
    days = [.. days.Distinct ().OrderBy (d => d)];

    if (BySetPos.Count > 0 && days.Count > 0)
    {
      var picked = new List<DateTime> ();
      foreach (var pos in BySetPos)
      {
        // 1 maps to index 0 and -1 to the last date. For example, with 5 days BYSETPOS=-2 picks
        // index 3; positions out of range are skipped.
        var i = pos > 0 ? pos - 1 : days.Count + pos;
        if (i >= 0 && i < days.Count)
        {
          picked.Add (days[i]);
        }
      }
      days = [.. picked.Distinct ().OrderBy (d => d)];
    }

    return days;
  }

  /// <summary>MONTHLY: BYMONTHDAY and BYDAY intersect when both are given; BYDAY with an ordinal picks the Nth weekday of the month.</summary>
  private List<DateTime> MonthDays (DateTime month, int defaultDay)
  {
    var dim = DateTime.DaysInMonth (month.Year, month.Month);
    List<DateTime>? byDay = null, byMonthDay = null;
    if (ByMonthDay.Count > 0)
    {
      // Negative days count from the month's end: with dim=30, -1 gives 30, and -31 gives 0, which
      // is dropped.
      byMonthDay = [.. ByMonthDay.Select (n => n > 0 ? n : dim + n + 1).Where (n => n >= 1 && n <= dim).Select (n => month.AddDays (n - 1))];
    }
    if (ByDay.Count > 0)
    {
      byDay = WeekdaysIn (month, dim);
    }
    if (byMonthDay is not null && byDay is not null)
    {
      return [.. byMonthDay.Intersect (byDay)];
    }
    // Without BYMONTHDAY or BYDAY the start's day is used, so a start on the 31st gives an empty
    // list for 30-day months.
    return byMonthDay ?? byDay ?? (defaultDay <= dim ? [month.AddDays (defaultDay - 1)] : []);
  }

  /// <summary>YEARLY: BYYEARDAY/BYWEEKNO take precedence, then BYMONTH/BYMONTHDAY/BYDAY, default is the DTSTART day.</summary>
  private List<DateTime> YearDays (int year, DateTime d0)
  {
    var jan1 = new DateTime (year, 1, 1);
    var diy = DateTime.IsLeapYear (year) ? 366 : 365;
    if (ByYearDay.Count > 0)
    {
      // For example, -1 in a leap year resolves to 366, which is Dec 31. BYDAY filters here by
      // weekday only, ignoring ordinals.
      return [.. ByYearDay.Select (n => n > 0 ? n : diy + n + 1).Where (n => n >= 1 && n <= diy).Select (n => jan1.AddDays (n - 1)).Where (d => MatchesMonth (d) && MatchesWeekday (d))];
    }
    if (ByWeekNo.Count > 0)
    {
      // ISO weeks are Monday-based whatever WeekStart is, and a year has 52 or 53 of them.
      var weeks = ISOWeek.GetWeeksInYear (year);
      var result = new List<DateTime> ();
      foreach (var raw in ByWeekNo)
      {
        var wk = raw > 0 ? raw : weeks + raw + 1;
        if (wk < 1 || wk > weeks)
        {
          continue;
        }
        // Week 1's Monday can fall in the previous year; for example, 2020-W01 starts on 30 Dec
        // 2019.
        var monday = ISOWeek.ToDateTime (year, wk, DayOfWeek.Monday);
        var daysOfWeek = ByDay.Count > 0 ? ByDay.Select (b => b.Day).Distinct () : new[] { d0.DayOfWeek };
        // The offset from Monday maps Sunday (0) to (0-1+7)%7 = 6.
        result.AddRange (daysOfWeek.Select (d => monday.AddDays (((int)d - 1 + 7) % 7)).Where (MatchesMonth));
      }
      return result;
    }
    if (ByMonth.Count > 0 || ByMonthDay.Count > 0)
    {
      // BYMONTH alone expands each listed month with MonthDays, so BYDAY ordinals count within
      // each month, not the year.
      return [.. (ByMonth.Count > 0 ? ByMonth : Enumerable.Range (1, 12)).SelectMany (m => MonthDays (new DateTime (year, m, 1), d0.Day))];
    }
    if (ByDay.Count > 0)
    {
      // BYDAY alone in YEARLY expands across the whole year, restricted by an ordinal when it has one.
      var all = Enumerable.Range (0, diy).Select (i => jan1.AddDays (i)).ToList ();
      var result = new List<DateTime> ();
      foreach (var b in ByDay)
      {
        // Ordinals here count across the whole year; for example, -1FR is the year's last Friday.
        var matching = all.Where (d => d.DayOfWeek == b.Day).ToList ();
        if (b.Ordinal is { } ord)
        {
          var i = ord > 0 ? ord - 1 : matching.Count + ord;
          if (i >= 0 && i < matching.Count)
          {
            result.Add (matching[i]);
          }
        }
        else
        {
          result.AddRange (matching);
        }
      }
      return result;
    }
    // A Feb 29 start gives an empty list in non-leap years.
    return d0.Day <= DateTime.DaysInMonth (year, d0.Month) ? [new DateTime (year, d0.Month, d0.Day)] : [];
  }

  /// <summary>All dates of the month matching the BYDAY parts (ordinal-filtered when a part has one).</summary>
  private List<DateTime> WeekdaysIn (DateTime month, int dim)
  {
    var result = new List<DateTime> ();
    foreach (var b in ByDay)
    {
      var matching = new List<DateTime> ();
      for (var day = 0; day < dim; day++)
      {
        var d = month.AddDays (day);
        if (d.DayOfWeek == b.Day)
        {
          matching.Add (d);
        }
      }
      if (b.Ordinal is { } ord)
      {
        // For example, 2TU gives index 1, the second Tuesday, and -1 gives the last one; an
        // ordinal with no such weekday adds nothing.
        var i = ord > 0 ? ord - 1 : matching.Count + ord;
        if (i >= 0 && i < matching.Count)
        {
          result.Add (matching[i]);
        }
      }
      else
      {
        result.AddRange (matching);
      }
    }
    return result;
  }

  private bool MatchesMonth (DateTime d) => ByMonth.Count == 0 || ByMonth.Contains (d.Month);
  /// <summary>
  /// Ordinals are ignored; only the weekday is compared.
  /// </summary>
  private bool MatchesWeekday (DateTime d) => ByDay.Count == 0 || ByDay.Any (b => b.Day == d.DayOfWeek);
  private bool MatchesMonthDay (DateTime d)
  {
    if (ByMonthDay.Count == 0)
    {
      return true;
    }
    var dim = DateTime.DaysInMonth (d.Year, d.Month);
    // Resolves negative days against this month's length, as MonthDays does.
    return ByMonthDay.Any (n => (n > 0 ? n : dim + n + 1) == d.Day);
  }
  private bool MatchesYearDay (DateTime d)
  {
    if (ByYearDay.Count == 0)
    {
      return true;
    }
    var diy = DateTime.IsLeapYear (d.Year) ? 366 : 365;
    // Resolves negative values against this year's length; for example, -1 matches day 365 in a
    // common year.
    return ByYearDay.Any (n => (n > 0 ? n : diy + n + 1) == d.DayOfYear);
  }
}
