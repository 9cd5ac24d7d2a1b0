// Stands in for the mailbox behind Microsoft Graph and an Exchange server, for trying and testing:
// the calendars and items both stand-ins (Graph.cs, Ews.cs) keep in memory, and the expansion of a
// series into its occurrences. A replacement, not the services' own store.
using System.Globalization;

namespace Servers;

/// <summary>A calendar (Graph) or a folder (EWS).</summary>
sealed class Folder
{
    public string Id = "", Name = "", Parent = "", Class = "IPF.Appointment", Color = "auto", Distinguished = "";
}

/// <summary>A single event, a series master, or one instance of a series. Times are UTC instants;
/// an all-day event runs from midnight to midnight in its zone, as Exchange keeps it.</summary>
sealed class Item
{
    public string Id = "", Folder = "", ChangeKey = "", Uid = "", Subject = "", Body = "", Location = "", ShowAs = "busy";
    public DateTime Start, End;
    public TimeZoneInfo Zone = TimeZoneInfo.Utc;
    public bool IsAllDay, ReminderOn;
    public int ReminderMinutes = 15;
    public Pattern? Recurrence;
    /// <summary>On a master: the instances changed (an exception) or deleted (null), by their
    /// original start.</summary>
    public Dictionary<DateTime, Item?> Overrides = [];
    /// <summary>On an instance: its series, "Occurrence" or "Exception", and its original start.</summary>
    public string? MasterId, Instance;
    public DateTime? OriginalStart;
    /// <summary>The change counter when the item was made and last changed, for EWS sync.</summary>
    public long Created, Seq;

    /// <summary>In EWS's words; Graph renames them.</summary>
    public string Type => Instance ?? (Recurrence is null ? "Single" : "RecurringMaster");
    public Item Copy() => (Item)MemberwiseClone();
}

/// <summary>A recurrence in the terms both services share (Graph's spelling of names):
/// daily, weekly, absolute/relative monthly and yearly, ended by a date, a count, or not at all.
/// Index is 1 to 4, or -1 for the last.</summary>
sealed record Pattern(string Type, int Interval, DayOfWeek[] Days, int DayOfMonth, int Month, int Index,
    DayOfWeek FirstDay, DateOnly Start, DateOnly? End, int? Count)
{
    static readonly string[] Ordinals = ["first", "second", "third", "fourth"];

    public static int IndexOf(string? name) => name?.ToLowerInvariant() == "last" ? -1 : Math.Max(1, Array.IndexOf(Ordinals, name?.ToLowerInvariant()) + 1);
    public string IndexName => Index < 0 ? "last" : Ordinals[Math.Clamp(Index, 1, 4) - 1];

    /// <summary>Every date the series falls on, in order, from its start date; endless for a
    /// series with no end, so callers stop at the date they need.</summary>
    public IEnumerable<DateOnly> Dates()
    {
        var days = Days.Length > 0 ? Days : [Start.DayOfWeek];
        int step = Math.Max(1, Interval), n = 0;
        // One period (a day, a week, a month or a year) at a time. Every period past the first
        // has a date, so a caller waiting for a later date is never left waiting.
        for (int k = 0; ; k++)
        {
            IEnumerable<DateOnly> period;
            if (Type == "daily") period = [Start.AddDays(k * step)];
            else if (Type == "weekly")
            {
                var week = Start.AddDays(7 * step * k - (7 + Start.DayOfWeek - FirstDay) % 7);
                period = Enumerable.Range(0, 7).Select(week.AddDays).Where(d => days.Contains(d.DayOfWeek));
            }
            else
            {
                bool yearly = Type.EndsWith("Yearly", StringComparison.Ordinal);
                var month = new DateOnly(Start.Year, yearly ? Math.Clamp(Month, 1, 12) : Start.Month, 1).AddMonths(k * step * (yearly ? 12 : 1));
                int length = DateTime.DaysInMonth(month.Year, month.Month);
                // Exchange puts a 31st on the last day of a shorter month.
                if (Type.StartsWith("absolute", StringComparison.Ordinal)) period = [month.AddDays(Math.Clamp(DayOfMonth, 1, length) - 1)];
                else
                {
                    var matching = Enumerable.Range(0, length).Select(month.AddDays).Where(d => days.Contains(d.DayOfWeek)).ToList();
                    period = [Index < 0 ? matching[^1] : matching[Math.Clamp(Index, 1, 4) - 1]];
                }
            }
            foreach (var day in period.Where(d => d >= Start))
            {
                if (day > End || n++ == Count) yield break;
                yield return day;
            }
        }
    }
}

/// <summary>One mailbox. Callers hold its lock while they read or change it.</summary>
sealed class Store
{
    public readonly Dictionary<string, Folder> Folders = [];
    /// <summary>Singles and masters; instances live on their master.</summary>
    public readonly Dictionary<string, Item> Items = [];
    /// <summary>Items removed, so an EWS sync can report them.</summary>
    public readonly List<(string Id, string Folder, long Created, long Seq)> Removed = [];
    /// <summary>Sync states of an earlier run of the server are refused, as Exchange refuses
    /// those it cannot read.</summary>
    public readonly string Run = Guid.NewGuid().ToString("N")[..8];
    public long Seq;
    int ids;

    public string NewId(string prefix) => prefix + ++ids;

    public Folder AddFolder(string name, string parent, string cls = "IPF.Appointment", string distinguished = "")
    {
        var folder = new Folder { Id = NewId("f"), Name = name, Parent = parent, Class = cls, Distinguished = distinguished };
        return Folders[folder.Id] = folder;
    }

    public Item Add(Item item, string folder)
    {
        item.Id = NewId("i"); item.Uid = Guid.NewGuid().ToString("N"); item.Folder = folder;
        Items[item.Id] = item;
        Touch(item);
        item.Created = item.Seq;
        return item;
    }

    /// <summary>Records a change: a new change key, and the series of an instance changes too.</summary>
    public void Touch(Item item)
    {
        item.Seq = ++Seq; item.ChangeKey = "CK" + Seq;
        if (item.MasterId is not null) Touch(Items[item.MasterId]);
        // Like Exchange, a series whose pattern or times changed drops the changes and deletions
        // of occurrences it no longer has.
        foreach (var original in item.Overrides.Keys.Where(o => !Produces(item, o)).ToList()) item.Overrides.Remove(original);
    }

    /// <summary>A stored item, or an instance by the id an expansion gave it.</summary>
    public Item? Find(string id)
    {
        if (Items.TryGetValue(id, out var item)) return item;
        int cut = id.LastIndexOf('_');
        if (cut < 0 || !Items.TryGetValue(id[..cut], out var master) || !DateTime.TryParseExact(id[(cut + 1)..], "yyyyMMdd'T'HHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var original)) return null;
        if (master.Overrides.TryGetValue(original, out var changed)) return changed;
        return Produces(master, original) ? Occurrence(master, original) : null;
    }

    /// <summary>The item to write to: an occurrence becomes an exception of its series.</summary>
    public Item Edit(Item item)
    {
        if (item.Instance == "Occurrence") { item.Instance = "Exception"; Items[item.MasterId!].Overrides[item.OriginalStart!.Value] = item; }
        return item;
    }

    /// <summary>Removes an item; an instance is left out of its series from then on.</summary>
    public bool Delete(string id)
    {
        if (Find(id) is not { } item) return false;
        if (item.MasterId is { } master) { Items[master].Overrides[item.OriginalStart!.Value] = null; Touch(Items[master]); }
        else { Items.Remove(id); Removed.Add((id, item.Folder, item.Created, ++Seq)); }
        return true;
    }

    /// <summary>What the items show between two instants, a series as its instances, by start.</summary>
    public IEnumerable<Item> View(IEnumerable<Item> items, DateTime from, DateTime to) => items
        // Originals up to a day past the end, so an instance moved a little earlier still shows.
        .SelectMany(i => i.Recurrence is null ? [i] : Originals(i).TakeWhile(o => o < to.AddDays(1))
            .Select(o => i.Overrides.TryGetValue(o, out var changed) ? changed : Occurrence(i, o)).OfType<Item>())
        .Where(i => i.Start < to && i.End > from).OrderBy(i => i.Start).ToList();

    /// <summary>The original starts of a series: its dates at the master's time of day in its zone.</summary>
    static IEnumerable<DateTime> Originals(Item master)
    {
        var time = TimeOnly.FromTimeSpan(Wall(master.Start, master.Zone).TimeOfDay);
        return master.Recurrence?.Dates().Select(d => ToUtc(d.ToDateTime(time), master.Zone)) ?? [];
    }

    static bool Produces(Item master, DateTime original) => Originals(master).TakeWhile(o => o <= original).Contains(original);

    /// <summary>An unchanged instance: the master moved to its original start, keeping its length
    /// on the wall clock across a change of daylight saving time.</summary>
    static Item Occurrence(Item master, DateTime original)
    {
        var o = master.Copy();
        o.Id = $"{master.Id}_{Text(original, "yyyyMMdd'T'HHmmss")}";
        o.MasterId = master.Id; o.Instance = "Occurrence"; o.OriginalStart = o.Start = original;
        o.Recurrence = null; o.Overrides = [];
        o.End = ToUtc(Wall(original, master.Zone) + (Wall(master.End, master.Zone) - Wall(master.Start, master.Zone)), master.Zone);
        return o;
    }

    /// <summary>A Windows or IANA zone id; UTC when unknown.</summary>
    public static TimeZoneInfo Zone(string? id) => id is not null && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone) ? zone : TimeZoneInfo.Utc;

    public static DateTime Wall(DateTime utc, TimeZoneInfo zone) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);

    /// <summary>A wall-clock time in a zone as UTC; a time skipped when clocks go forward is read
    /// an hour later.</summary>
    public static DateTime ToUtc(DateTime wall, TimeZoneInfo zone)
    {
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        return TimeZoneInfo.ConvertTimeToUtc(zone.IsInvalidTime(wall) ? wall.AddHours(1) : wall, zone);
    }

    /// <summary>An instant as both services write one.</summary>
    public static string Iso(DateTime utc) => Text(utc, "yyyy-MM-dd'T'HH:mm:ss'Z'");

    public static DateTime Utc(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    public static string Text(DateTime value, string format) => value.ToString(format, CultureInfo.InvariantCulture);
    public static string Text(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static DateOnly Date(string text) => DateOnly.ParseExact(text[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture);
}
