/*
 * Keeps a local copy of a mailbox's calendars in step with Microsoft Graph and writes local edits
 * back to it. SyncAsync lists the calendars, then reads each one's expanded calendar view over a
 * window from a year back to two years ahead. It reuses stored iCalendar text when a change key or
 * series tag is unchanged, and fetches changed series masters in batches. PutAsync turns an
 * iCalendar edit into a plan of master and per-instance changes, sends the master first, then
 * re-reads the event so its stored text and tag match what the next sync computes. ParseEvent and
 * EventJson translate between Graph's JSON and the shared event model. Every request passes
 * through SendJsonAsync, which adds a fresh bearer token, retries throttling and maps failures to
 * AppException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RedCedar;
using Calendar.Core.ICal;
using System.Diagnostics;

namespace Calendar.Core.Accounts;

/// <summary>An account spoken through Microsoft Graph; the user's mailbox holds the calendars.
/// Resource handles are event ids.</summary>
public sealed class GraphCalendarAccount : ICalendarAccount
{
    /// <summary>
    /// The token delegate is awaited before every request attempt, including retries, so a token
    /// refreshed meanwhile is picked up. A null utcNow falls back to the system clock, and it is
    /// read only to place the sync window.
    /// </summary>
    public GraphCalendarAccount(AccountSettings settings, Func<CancellationToken, Task<string>> token, HttpClient http, Func<DateTime> utcNow = null)
    { Settings = settings; getToken = token; client = http; clock = utcNow; }

    public AccountSettings Settings { get; }
    public bool CanCreateCalendars => true;

    readonly Func<CancellationToken, Task<string>> getToken;
    readonly HttpClient client;
    readonly Func<DateTime> clock;

    /// <summary>
    /// Takes midnight of the clock's day, then goes 365 days back and 730 days forward. Any hour of
    /// the same day gives the same window, so a sync and a later save read series instances over
    /// the same span and compute the same series tag.
    /// </summary>
    private (DateTime From, DateTime To) Window()
    {
        var today = (clock?.Invoke() ?? DateTime.UtcNow).Date;
        return (today.AddDays(-365), today.AddDays(730));
    }

    /// <summary>
    /// The order matches DayOfWeek's numbering, with Sunday as 0, so Day and RecurrenceJson can
    /// convert by index in both directions.
    /// </summary>
    static readonly string[] DayNames = ["sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday"];

    public const string Service = "Microsoft 365";
    /// <summary>
    /// Relative paths are appended directly to this root, so an override set through the
    /// environment variable needs its trailing slash.
    /// </summary>
    static readonly string Root = Environment.GetEnvironmentVariable("CALENDAR_GRAPH_ROOT") ?? "https://graph.microsoft.com/v1.0/";
    /// <summary>
    /// The same selection is used for calendar views, single reads, instance reads and batch reads,
    /// so every node given to ParseEvent carries the same properties.
    /// </summary>
    const string Fields = "id,changeKey,iCalUId,type,seriesMasterId,subject,body,location,start,end,isAllDay,isReminderOn,reminderMinutesBeforeStart,showAs,recurrence,originalStart,originalStartTimeZone,isCancelled,organizer,attendees";
    /// <summary>
    /// Sent on every request and inside every batch item, so start and end come back as UTC
    /// readings and bodies come back as plain text rather than HTML.
    /// </summary>
    const string Prefer = "outlook.timezone=\"UTC\", outlook.body-content-type=\"text\"";

    /// <summary>Graph's named colours, and the colour each is drawn in, so a calendar round
    /// trips as what the user chose rather than whichever named colour is nearest.</summary>
    static readonly (string Name, string Hex)[] OutlookColors =
    [
        ("lightBlue", "#0F6CBD"), ("lightTeal", "#038387"), ("lightGreen", "#107C10"),
        ("lightYellow", "#C19C00"), ("lightOrange", "#CA5010"), ("lightRed", "#D13438"),
        ("lightPink", "#C239B3"), ("lightBrown", "#8E562E"), ("lightGray", "#69797E"),
    ];

    /// <summary>
    /// Pages through the calendars 100 at a time by following nextLink until a page has none. An
    /// empty or missing value array adds nothing.
    /// </summary>
    private async Task<List<GraphCalendar>> ListCalendarsAsync(CancellationToken ct)
    {
        var result = new List<GraphCalendar>();
        string path = "me/calendars?$top=100&$select=id,name,color,hexColor,canEdit,isDefaultCalendar";
        while (path is not null)
        {
            var node = await SendJsonAsync(HttpMethod.Get, path, null, ct);
            foreach (var c in node?["value"]?.AsArray().OfType<JsonNode>() ?? [])
            {
                // An explicit hexColor wins over the named colour. If neither resolves, the colour
                // is null and SyncAsync decides what to use.
                string color = CalendarColors.Normalize(Str(c, "hexColor")) ?? ColorOf(Str(c, "color"));
                // Missing fields get defaults: the name becomes "Calendar", canEdit counts as true
                // and isDefaultCalendar counts as false.
                result.Add(new GraphCalendar(Str(c, "id") ?? "", Str(c, "name") ?? "Calendar", color, Bool(c, "canEdit") ?? true, Bool(c, "isDefaultCalendar") ?? false));
            }
            // Graph gives the next page as an absolute URL.
            path = Str(node, "@odata.nextLink");
        }
        // Entries without an id were kept as empty strings above and are dropped here, so callers
        // never see a calendar they can't address.
        return result.Where(c => c.Id.Length > 0).ToList();
    }

    private sealed record GraphCalendar(string Id, string Name, string Color, bool CanEdit, bool IsDefault);

    public async Task<int> VerifyAsync(CancellationToken ct) => (await ListCalendarsAsync(ct)).Count;

    public async Task SyncAsync(AccountData data, CancellationToken ct)
    {
        // Calendars absent from this listing drop out of data.Calendars, because only the listed
        // ones are added to the new list.
        var remote = await ListCalendarsAsync(ct);
        // ToDictionary throws if two stored calendars share an id, so stored ids must be unique.
        var byId = data.Calendars.ToDictionary(c => c.Id, StringComparer.Ordinal);
        var next = new List<CalendarInfo>();
        int index = 0;
        // OrderByDescending on a bool puts the default calendar first and keeps the server's order
        // for the rest, and Order is numbered in that sequence.
        foreach (var r in remote.OrderByDescending(r => r.IsDefault))
        {
            // An existing CalendarInfo is reused, which keeps its resources and local flags. A new
            // one takes the server colour, or the palette colour for its position when the server
            // gave none.
            if (!byId.TryGetValue(r.Id, out var cal)) cal = new CalendarInfo { Id = r.Id, Color = r.Color ?? CalendarColors.ForIndex(index) };
            // LocalAppearance keeps both the local name and colour. LocalColor keeps only the
            // colour, so the server name still flows in.
            if (!cal.LocalAppearance) { cal.Name = r.Name; if (r.Color is not null && !cal.LocalColor) cal.Color = r.Color; }
            cal.ReadOnly = !r.CanEdit; cal.IsDefault = r.IsDefault; cal.Order = index++;
            await SyncEventsAsync(cal, ct);
            next.Add(cal);
        }
        // The list is swapped in only after every calendar synced. If one throws, the old list
        // stays, although calendars visited earlier were already updated in place.
        data.Calendars = next;
        data.LastSyncUtc = DateTime.UtcNow;
    }

    private async Task SyncEventsAsync(CalendarInfo calendar, CancellationToken ct)
    {
        var (from, to) = Window();
        var events = new List<Exchange.ExEvent>();
        // calendarView expands series into individual occurrences and exceptions within the
        // window, paged 250 at a time.
        string path = $"me/calendars/{Esc(calendar.Id)}/calendarView?startDateTime={Iso(from)}&endDateTime={Iso(to)}&$top=250&$select={Fields}";
        while (path is not null)
        {
            var page = await SendJsonAsync(HttpMethod.Get, path, null, ct);
            events.AddRange(page?["value"]?.AsArray().OfType<JsonNode>().Select(ParseEvent) ?? []);
            path = Str(page, "@odata.nextLink");
        }
        var existing = calendar.Resources.ToDictionary(r => r.Href, StringComparer.Ordinal);
        var resources = new List<StoredResource>();
        // Only Single items are stored under their own id. Occurrences and exceptions are folded
        // into their master below, and master items returned here are skipped.
        foreach (var e in events.Where(i => i.Type == Exchange.ExItemType.Single))
        {
            // A stored copy is reused only when the change key matches and is present. A null key
            // always forces a fresh conversion.
            if (existing.TryGetValue(e.Id, out var current) && current.ETag == e.ChangeKey && e.ChangeKey is not null) resources.Add(current);
            else resources.Add(Store(e.Id, e.ChangeKey, Exchange.ExConvert.ToResource(e.Id, e, [], from, to)));
        }
        // Groups the instances of each series seen in the window under its master id. A series
        // with no instance in the window is not kept.
        var masters = events.Where(i => i.MasterId is not null && i.Type is Exchange.ExItemType.Occurrence or Exchange.ExItemType.Exception)
            .GroupBy(i => i.MasterId).ToDictionary(g => g.Key, g => g.ToList());
        var need = new List<string>();
        foreach (var (id, instances) in masters)
        {
            // A series is left alone when the tag over its instances is unchanged. Any added,
            // moved or edited instance changes the tag and queues its master for fetching.
            if (existing.TryGetValue(id, out var current) && current.ETag == SeriesTag(instances)) resources.Add(current);
            else need.Add(id);
        }
        // Masters that fail to load in the batch are missing from the result, so that series is
        // left out of this sync's resources.
        foreach (var master in await GetEventsAsync(need, ct))
        {
            resources.Add(Store(master.Id, SeriesTag(masters[master.Id]), Exchange.ExConvert.ToResource(master.Id, master, masters[master.Id], from, to)));
        }
        // Resources not rebuilt or reused here are dropped, which is how deletions on the server
        // reach the local copy.
        calendar.Resources = resources;
    }

    /// <summary>A tag which changes whenever anything about a series does. Instances can be
    /// added, moved or removed through Outlook with the master's own tag untouched, so the tag
    /// has to be read per instance.</summary>
    static string SeriesTag(IEnumerable<Exchange.ExEvent> instances) => "s:" + Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(string.Join('\n', instances.Select(i => $"{i.Id}:{i.ChangeKey}:{i.OriginalStartUtc:O}").Order(StringComparer.Ordinal))))).Substring(0, 32);

    /// <summary>
    /// Stores the event id as the href and the change key or series tag as the ETag, next to the
    /// serialized iCalendar text.
    /// </summary>
    private static StoredResource Store(string href, string etag, EventResource resource) => new()
    {
        Href = href, ETag = etag, Ics = resource.Serialize(),
    };

    /// <summary>Several events in a handful of round trips rather than one each.</summary>
    private async Task<List<Exchange.ExEvent>> GetEventsAsync(IReadOnlyList<string> ids, CancellationToken ct)
    {
        var result = new List<Exchange.ExEvent>();
        // Splits the ids into groups of 20, sending one POST to $batch for each group. An empty
        // list sends no request.
        foreach (var part in ids.Chunk(20))
        {
            var batch = new JsonArray();
            for (int i = 0; i < part.Length; i++)
            {
                // Each request's id is its index within the chunk, so a failed response can be
                // traced back to the event it asked for.
                batch.Add(new JsonObject
                {
                    ["id"] = i.ToString(System.Globalization.CultureInfo.InvariantCulture), ["method"] = "GET",
                    ["url"] = $"/me/events/{Esc(part[i])}?$select={Fields}",
                    ["headers"] = new JsonObject { ["Prefer"] = Prefer },
                });
            }
            var answer = await SendJsonAsync(HttpMethod.Post, "$batch",
                new JsonObject { ["requests"] = batch }, ct);
            foreach (var response in answer?["responses"]?.AsArray().OfType<JsonNode>() ?? [])
            {
                int status = response["status"]?.GetValue<int>() ?? 0;
                // Only 2xx responses with a body are parsed. Others are written to the trace and
                // skipped, and the position of the response in the list doesn't matter.
                if (status is >= 200 and < 300 && response["body"] is { } body) result.Add(ParseEvent(body));
                else Trace.WriteLine($"Graph: event {part.ElementAtOrDefault(int.TryParse(Str(response, "id"), out int i) ? i : -1)} returned {status}");
            }
        }
        return result;
    }

    private async Task<SavedResource> ReadResourceAsync(string id, CancellationToken ct)
    {
        var (from, to) = Window();
        // The same id is used for both single events and series masters. The type read back
        // decides how the resource is built.
        var evt = ParseEvent(await SendJsonAsync(HttpMethod.Get, $"me/events/{Esc(id)}?$select={Fields}", null, ct));

        // A saved recurring event comes back as its master; its instances are read alongside.
        if (evt.Type != Exchange.ExItemType.Master)
            return new SavedResource(evt.Id, evt.ChangeKey, Exchange.ExConvert.ToResource(evt.Id, evt, [], from, to).Serialize());
        var instances = await InstancesAsync(id, from, to, ct);
        // For a master, the ETag is the tag over the window's instances, the same value
        // SyncEventsAsync computes, so the next sync reuses this copy instead of fetching it
        // again.
        return new SavedResource(evt.Id, SeriesTag(instances), Exchange.ExConvert.ToResource(evt.Id, evt, instances, from, to).Serialize());
    }

    /// <summary>The instances of a series in a window, with their own ids and states.</summary>
    private async Task<List<Exchange.ExEvent>> InstancesAsync(string masterId, DateTime from, DateTime to, CancellationToken ct)
    {
        var result = new List<Exchange.ExEvent>();
        // Pages through one series' instances between the given times, 250 at a time, following
        // nextLink until it is absent.
        string path = $"me/events/{Esc(masterId)}/instances?startDateTime={Iso(from)}&endDateTime={Iso(to)}&$top=250&$select={Fields}";
        while (path is not null)
        {
            var page = await SendJsonAsync(HttpMethod.Get, path, null, ct);
            result.AddRange(page?["value"]?.AsArray().OfType<JsonNode>().Select(ParseEvent) ?? []);
            path = Str(page, "@odata.nextLink");
        }
        return result;
    }

    /// <summary>
    /// A placeholder href for a new event. PutAsync is called with isNew, posts the event, and
    /// returns the server's id in place of this value.
    /// </summary>
    public string NewHref(CalendarInfo calendar, string uid) => "new:" + uid;

    public async Task<SavedResource> PutAsync(CalendarInfo calendar, string href, string ics, string etag, bool isNew, CancellationToken ct)
    {
        var resource = EventResource.Parse(href, null, ics);
        // The earlier version comes from the stored copy under the same href. If nothing is
        // stored, old is null and the event is created as new.
        var old = isNew ? null : calendar.Resources.FirstOrDefault(r => r.Href == href) is { } stored ? EventResource.Parse(href, stored.ETag, stored.Ics) : null;
        // The plan lists master field changes, per-instance changes and per-instance deletions
        // between the old and new versions.
        var plan = Exchange.ExConvert.Plan(old, resource, Service);
        var masterChanges = plan.MasterChanges;
        // A series whose times change sends its recurrence rule along with them.
        if (plan.Master.Recurrence is not null && masterChanges.HasFlag(Exchange.ExFields.Times))
            masterChanges |= Exchange.ExFields.Recurrence;

        string id;
        // A create sends every field. An update sends only the changed fields, and sends nothing
        // for the master when none changed.
        if (isNew || old is null)
        {
            // The new id comes from the POST reply. Without one, nothing can be patched or
            // re-read, so the save fails.
            id = Str(await SendJsonAsync(HttpMethod.Post, $"me/calendars/{Esc(calendar.Id)}/events", EventJson(plan.Master, Exchange.ExFields.All), ct), "id")
                ?? throw new AppException("Microsoft 365 didn't say where it saved the event.");
        }
        else
        {
            id = href;
            if (masterChanges != 0) await SendJsonAsync(HttpMethod.Patch, $"me/events/{Esc(id)}", EventJson(plan.Master, masterChanges), ct);
        }
        // Instances follow the master, since saving the master is what creates them.
        foreach (var change in plan.Changes)
        {
            // An instance with no known id is found by its original start. When no instance
            // matches, the change is skipped.
            string instance = change.KnownId ?? await FindInstanceAsync(id, change.OriginalStartUtc, plan.Master.IsAllDay, ct);
            if (instance is not null) await SendJsonAsync(HttpMethod.Patch, $"me/events/{Esc(instance)}", EventJson(change.Event, change.Changes), ct);
        }
        foreach (var delete in plan.Deletes)
        {
            string instance = delete.KnownId ?? await FindInstanceAsync(id, delete.OriginalStartUtc, plan.Master.IsAllDay, ct);
            if (instance is not null) await DeleteEventAsync(instance, ct);
        }
        // Re-reading gives the caller the saved text and ETag as the server now holds them,
        // including instances created or altered above.
        return await ReadResourceAsync(id, ct);
    }

    /// <summary>The instance which originally fell at this moment. The window overlaps the
    /// day by a margin either side, so edits of instances already moved still find them.</summary>
    private async Task<string> FindInstanceAsync(string masterId, DateTime originalStartUtc, bool allDay, CancellationToken ct)
    {
        // Reads from a day before to two days after the original start, so an instance moved
        // within that span is still returned.
        var instances = await InstancesAsync(masterId, originalStartUtc.AddDays(-1), originalStartUtc.AddDays(2), ct);
        // All-day instances get 14 hours of slack, because a date converted through a zone can
        // land hours from the UTC moment asked for. Timed instances must match to within a minute.
        var tolerance = allDay ? TimeSpan.FromHours(14) : TimeSpan.FromMinutes(1);
        // Each instance is measured by its original start, or by its current start when it has
        // none. The closest one within tolerance wins.
        var found = instances.Select(i => (i, Near: ((i.OriginalStartUtc ?? i.StartUtc) - originalStartUtc).Duration()))
            .Where(x => x.Near <= tolerance).OrderBy(x => x.Near).Select(x => x.i.Id).FirstOrDefault();
        if (found is null) Trace.WriteLine($"Graph: no instance of {masterId} at {originalStartUtc:O}");
        return found;
    }

    public Task DeleteAsync(CalendarInfo calendar, string href, string etag, CancellationToken ct)
        => DeleteEventAsync(href, ct);

    private async Task DeleteEventAsync(string id, CancellationToken ct)
    {
        // A 404 is swallowed, so deleting an event that is already gone still succeeds.
        try { await SendJsonAsync(HttpMethod.Delete, $"me/events/{Esc(id)}", null, ct); }
        catch (AppException e) when (e.IsNotFound) { } // Already gone.
    }

    public async Task<CalendarInfo> CreateCalendarAsync(string name, string color, CancellationToken ct)
    {
        // Graph is sent the nearest named colour, while the returned calendar keeps the exact hex
        // the user chose.
        var node = await SendJsonAsync(HttpMethod.Post, "me/calendars",
            new JsonObject { ["name"] = name, ["color"] = NearestColor(color) }, ct);
        // LocalColor makes SyncAsync keep this hex instead of replacing it with the server's
        // colour.
        return new CalendarInfo { Id = Str(node, "id") ?? throw new AppException("Microsoft 365 didn't make the calendar."), Name = name, Color = color, LocalColor = true };
    }

    public async Task UpdateCalendarAsync(CalendarInfo calendar, string name, string color, CancellationToken ct)
    {
        var body = new JsonObject { ["name"] = name, ["color"] = NearestColor(color) };
        await SendJsonAsync(HttpMethod.Patch, $"me/calendars/{Esc(calendar.Id)}", body, ct);
        // Only the flag is set here. The name and colour on the CalendarInfo are left as they
        // were.
        calendar.LocalColor = true;
    }

    public async Task DeleteCalendarAsync(CalendarInfo calendar, CancellationToken ct)
    {
        // The default calendar is refused before any request is sent. A 404 on the delete is then
        // treated as already done.
        if (calendar.IsDefault) throw new AppException("This is the account's main calendar, which Microsoft 365 doesn't let you delete.");
        try { await SendJsonAsync(HttpMethod.Delete, $"me/calendars/{Esc(calendar.Id)}", null, ct); }
        catch (AppException e) when (e.IsNotFound) { }
    }

    // ---------- events ----------

    internal static Exchange.ExEvent ParseEvent(JsonNode n)
    {
        // A recurrence without a pattern, without a range, or with an unknown type becomes null,
        // so the event is treated as non-recurring.
        var recurrence = n["recurrence"] is JsonObject rec ? ParseRecurrence(rec) : null;
        // An instance says which zone its dates were given in; otherwise the series' own.
        var zone = Exchange.ExConvert.FindZone(Str(n, "originalStartTimeZone"))
            ?? Exchange.ExConvert.FindZone(Str(n["recurrence"]?["range"], "recurrenceTimeZone")) ?? TimeZoneInfo.Local;
        // Unresolvable zone names fall through to the next candidate, and in the end to the
        // machine's local zone.
        bool allDay = Bool(n, "isAllDay") ?? false;
        // The request asks for UTC; a reading in another named zone is converted all the same.
        var start = Utc(n["start"]) ?? DateTime.UtcNow;
        // A missing end collapses to the start, and a missing start becomes the current time, so
        // Start and End are always set.
        var end = Utc(n["end"]) ?? start;
        var evt = new Exchange.ExEvent
        {
            Id = Str(n, "id") ?? "", ChangeKey = Str(n, "changeKey"), Uid = Str(n, "iCalUId"),
            Type = Str(n, "type") switch
            {
                "seriesMaster" => Exchange.ExItemType.Master,
                "occurrence" => Exchange.ExItemType.Occurrence,
                "exception" => Exchange.ExItemType.Exception,
                _ => Exchange.ExItemType.Single,
            },
            MasterId = Str(n, "seriesMasterId"),
            Subject = Str(n, "subject") ?? "", Body = Str(n["body"], "content") ?? "", Location = Str(n["location"], "displayName") ?? "",
            IsAllDay = allDay, Zone = zone,
            // A date belongs to no hour and none moves in a change of zone.
            Start = allDay ? Exchange.ExConvert.DayOf(start, zone) : TimeZoneInfo.ConvertTimeFromUtc(start, zone),
            End = allDay ? Exchange.ExConvert.DayOf(end, zone) : TimeZoneInfo.ConvertTimeFromUtc(end, zone),
            ReminderOn = Bool(n, "isReminderOn") ?? false,
            ReminderMinutes = n["reminderMinutesBeforeStart"]?.GetValue<int>() ?? 15,
            ShowAs = Str(n, "showAs") ?? "busy",
            OriginalStartUtc = DateTimeOffset.TryParse(Str(n, "originalStart"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var original) ? original.UtcDateTime : null,
            Recurrence = recurrence,
            IsCancelled = Bool(n, "isCancelled") ?? false,
            Organizer = n["organizer"]?["emailAddress"] is { } org ? Person(org, AttendeeStatus.Accepted, true) : null,
        };
        // Start and End are wall-clock readings in Zone, so their kind is cleared to keep later
        // code from converting them again as UTC or local time.
        evt.Start = DateTime.SpecifyKind(evt.Start, DateTimeKind.Unspecified);
        evt.End = DateTime.SpecifyKind(evt.End, DateTimeKind.Unspecified);
        // Attendees without an emailAddress are skipped. A response of organizer counts as
        // accepted, and any unknown or missing response counts as needing action.
        foreach (var person in n["attendees"]?.AsArray().OfType<JsonNode>() ?? [])
        {
            if (person["emailAddress"] is not { } address) continue;
            var response = Str(person["status"], "response") switch
            {
                "accepted" or "organizer" => AttendeeStatus.Accepted,
                "declined" => AttendeeStatus.Declined,
                "tentativelyAccepted" => AttendeeStatus.Tentative,
                _ => AttendeeStatus.NeedsAction,
            };
            evt.Attendees.Add(Person(address, response, false));
        }
        return evt;
    }

    /// <summary>
    /// Missing name or address fields become empty strings rather than nulls.
    /// </summary>
    private static Attendee Person(JsonNode address, AttendeeStatus status, bool organizer) =>
        new(Str(address, "name") ?? "", Str(address, "address") ?? "", status, organizer);

    /// <summary>A wall-clock reading with the name of its zone, converted to UTC.</summary>
    private static DateTime? Utc(JsonNode dateTimeZone)
    {
        // A missing or unparseable dateTime gives null, and ParseEvent then supplies its fallback.
        string text = Str(dateTimeZone, "dateTime");
        if (text is null) return null;
        // The reading is parsed as UTC first. It keeps that value when the zone is missing,
        // unknown or UTC itself.
        if (!DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var at))
            return null;
        string zone = Str(dateTimeZone, "timeZone");
        // For any other named zone, the same digits are reinterpreted as wall-clock time there and
        // converted to UTC.
        if (zone is not null && Exchange.ExConvert.FindZone(zone) is { } resolved && resolved != TimeZoneInfo.Utc)
            at = TimeZones.ToUtc(DateTime.SpecifyKind(at, DateTimeKind.Unspecified), resolved);
        return DateTime.SpecifyKind(at, DateTimeKind.Utc);
    }

    /// <summary>
    /// Matching ignores case. A null or unknown name gives index -1, which Math.Max turns into
    /// Sunday.
    /// </summary>
    private static DayOfWeek Day(string name) => (DayOfWeek)Math.Max(0, Array.IndexOf(DayNames, name?.ToLowerInvariant()));

    internal static Exchange.ExRecurrence ParseRecurrence(JsonObject rec)
    {
        var pattern = rec["pattern"];
        var range = rec["range"];
        if (pattern is null || range is null) return null;
        var kind = Str(pattern, "type") switch
        {
            "daily" => Exchange.ExPattern.Daily,
            "weekly" => Exchange.ExPattern.Weekly,
            "absoluteMonthly" => Exchange.ExPattern.AbsoluteMonthly,
            "relativeMonthly" => Exchange.ExPattern.RelativeMonthly,
            "absoluteYearly" => Exchange.ExPattern.AbsoluteYearly,
            "relativeYearly" => Exchange.ExPattern.RelativeYearly,
            _ => (Exchange.ExPattern?)null,
        };
        if (kind is null) return null;
        // A missing or unparseable start date falls back to today in local time.
        var startDate = DateOnly.TryParse(Str(range, "startDate"), System.Globalization.CultureInfo.InvariantCulture, out var start) ? start : DateOnly.FromDateTime(DateTime.Today);
        // An end date is kept only when the range type is endDate. A numbered range leaves it null
        // and sets Count instead.
        var end = Str(range, "type") == "endDate" && DateOnly.TryParse(Str(range, "endDate"), System.Globalization.CultureInfo.InvariantCulture, out var stop) ? stop : (DateOnly?)null;
        return new Exchange.ExRecurrence
        {
            Pattern = kind.Value, Interval = Math.Max(1, pattern["interval"]?.GetValue<int>() ?? 1),
            Days = (pattern["daysOfWeek"] as JsonArray)?.Select(d => Day(d?.GetValue<string>())).Distinct().ToList() ?? [],
            DayOfMonth = pattern["dayOfMonth"]?.GetValue<int>() ?? 0,
            Month = pattern["month"]?.GetValue<int>() ?? 0,
            Index = Str(pattern, "index") switch { "second" => Exchange.ExWeekIndex.Second, "third" => Exchange.ExWeekIndex.Third, "fourth" => Exchange.ExWeekIndex.Fourth, "last" => Exchange.ExWeekIndex.Last, _ => Exchange.ExWeekIndex.First },
            FirstDayOfWeek = Str(pattern, "firstDayOfWeek") is { } first ? Day(first) : DayOfWeek.Sunday,
            StartDate = startDate, EndDate = end,
            Count = Str(range, "type") == "numbered" ? range["numberOfOccurrences"]?.GetValue<int>() : null,
        };
    }

    /// <summary>Graph's vocabulary. An all-day event is a date and no time.</summary>
    internal static JsonObject EventJson(Exchange.ExEvent e, Exchange.ExFields fields)
    {
        // Only flagged fields are written, so a PATCH touches just what changed and leaves the
        // rest on the server as it was.
        var body = new JsonObject();
        if (fields.HasFlag(Exchange.ExFields.Subject)) body["subject"] = e.Subject;
        if (fields.HasFlag(Exchange.ExFields.Body)) body["body"] = new JsonObject { ["contentType"] = "text", ["content"] = e.Body };
        if (fields.HasFlag(Exchange.ExFields.Location)) body["location"] = new JsonObject { ["displayName"] = e.Location };
        if (fields.HasFlag(Exchange.ExFields.Times))
        {
            // Start and end are sent as wall-clock text with the zone's Windows id, not as UTC.
            string zone = Exchange.ExConvert.WindowsId(e.Zone);
            // For all-day events, .Date drops any time of day, leaving the midnight the
            // description above calls for.
            body["start"] = new JsonObject { ["dateTime"] = Wall(e.IsAllDay ? e.Start.Date : e.Start), ["timeZone"] = zone };
            body["end"] = new JsonObject { ["dateTime"] = Wall(e.IsAllDay ? e.End.Date : e.End), ["timeZone"] = zone };
            body["isAllDay"] = e.IsAllDay;
        }
        if (fields.HasFlag(Exchange.ExFields.Reminder))
        {
            body["isReminderOn"] = e.ReminderOn;
            // The minutes are sent only with the reminder on. Turning a reminder off sends the
            // flag alone.
            if (e.ReminderOn) body["reminderMinutesBeforeStart"] = e.ReminderMinutes;
        }
        if (fields.HasFlag(Exchange.ExFields.ShowAs)) body["showAs"] = e.ShowAs;
        // A flagged but absent recurrence is sent as an explicit JSON null, not left out.
        if (fields.HasFlag(Exchange.ExFields.Recurrence)) body["recurrence"] = e.Recurrence is { } r ? RecurrenceJson(r, e.Zone) : null;
        return body;
    }

    private static JsonObject RecurrenceJson(Exchange.ExRecurrence r, TimeZoneInfo zone)
    {
        // Any pattern not listed, in practice RelativeYearly, is written as relativeYearly.
        var pattern = new JsonObject { ["type"] = r.Pattern switch
        {
            Exchange.ExPattern.Daily => "daily", Exchange.ExPattern.Weekly => "weekly",
            Exchange.ExPattern.AbsoluteMonthly => "absoluteMonthly", Exchange.ExPattern.RelativeMonthly => "relativeMonthly",
            Exchange.ExPattern.AbsoluteYearly => "absoluteYearly", _ => "relativeYearly",
        }, ["interval"] = r.Interval };
        // Weekdays go with weekly and relative patterns, the day of the month with absolute ones,
        // and the month with yearly ones, so each pattern carries only its own properties.
        if (r.Pattern is Exchange.ExPattern.Weekly or Exchange.ExPattern.RelativeMonthly or Exchange.ExPattern.RelativeYearly)
            pattern["daysOfWeek"] = new JsonArray(r.Days.Select(d => (JsonNode)DayNames[(int)d]).ToArray());
        if (r.Pattern == Exchange.ExPattern.Weekly) pattern["firstDayOfWeek"] = DayNames[(int)r.FirstDayOfWeek];
        if (r.Pattern is Exchange.ExPattern.AbsoluteMonthly or Exchange.ExPattern.AbsoluteYearly) pattern["dayOfMonth"] = r.DayOfMonth;
        if (r.Pattern is Exchange.ExPattern.AbsoluteYearly or Exchange.ExPattern.RelativeYearly) pattern["month"] = r.Month;
        if (r.Pattern is Exchange.ExPattern.RelativeMonthly or Exchange.ExPattern.RelativeYearly)
            pattern["index"] = r.Index switch { Exchange.ExWeekIndex.Second => "second", Exchange.ExWeekIndex.Third => "third", Exchange.ExWeekIndex.Fourth => "fourth", Exchange.ExWeekIndex.Last => "last", _ => "first" };
        // A positive count wins over an end date. With neither, the series is written as having no
        // end.
        var range = new JsonObject { ["type"] = r.Count > 0 ? "numbered" : r.EndDate is not null ? "endDate" : "noEnd",
            ["startDate"] = r.StartDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["recurrenceTimeZone"] = Exchange.ExConvert.WindowsId(zone) };
        if (r.Count > 0) range["numberOfOccurrences"] = r.Count;
        else if (r.EndDate is { } d) range["endDate"] = d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        return new JsonObject { ["pattern"] = pattern, ["range"] = range };
    }

    /// <summary>
    /// An unknown or null name gives a null Hex, because the default tuple has null fields. The
    /// caller reads hexColor first and only falls back to this name.
    /// </summary>
    private static string ColorOf(string name) => OutlookColors.FirstOrDefault(c => c.Name == name).Hex;

    /// <summary>The named colour whose own colour is nearest to this one.</summary>
    internal static string NearestColor(string hex)
    {
        // An exact match keeps its name, so a calendar made here comes back in the colour it
        // was made in.
        if (OutlookColors.FirstOrDefault(c => c.Hex.Equals(hex, StringComparison.OrdinalIgnoreCase)).Name is { } exact) return exact;
        (int r, int g, int b) target = CalendarColors.Normalize(hex) is { } n ? Rgb(n) : (0, 0, 0);
        // MinBy returns the first colour with the smallest distance, so ties go to the earlier
        // entry in OutlookColors.
        return OutlookColors.MinBy(c =>
        {
            (int r, int g, int b) = Rgb(c.Hex);
            // This is squared RGB distance. For example, #0F6CBD against #038387 is 12²+23²+54²,
            // which comes to 3589.
            return Math.Pow(r - target.r, 2) + Math.Pow(g - target.g, 2) + Math.Pow(b - target.b, 2);
        }).Name;
    }

    /// <summary>
    /// Reads the two hex digits of each channel after the leading '#'. For example, "#C19C00" gives
    /// (193, 156, 0). The string must have at least seven characters.
    /// </summary>
    internal static (int r, int g, int b) Rgb(string h) => (Convert.ToInt32(h.Substring(1, 2), 16), Convert.ToInt32(h.Substring(3, 2), 16), Convert.ToInt32(h.Substring(5, 2), 16));

    /// <summary>
    /// No zone suffix, because EventJson sends the zone in a separate property.
    /// </summary>
    private static string Wall(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The Z suffix marks the value as UTC without converting it, so the caller must pass a UTC
    /// reading.
    /// </summary>
    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Escaping keeps characters such as '/', '+' or '=' in an id inside a single path segment.
    /// </summary>
    private static string Esc(string id) => Uri.EscapeDataString(id);

    /// <summary>
    /// Gives null when the node or property is missing or holds another JSON type, so a number
    /// never reads as a string and vice versa.
    /// </summary>
    private static string Str(JsonNode node, string name) => node?[name] is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;
    private static bool? Bool(JsonNode node, string name) => node?[name] is JsonValue value && value.TryGetValue<bool>(out var b) ? b : null;

    // ---------- HTTP ----------

    private async Task<JsonNode> SendJsonAsync(HttpMethod method, string path, JsonNode body, CancellationToken ct)
    {
        // The body is serialized once up front, so every retry sends the same bytes.
        byte[] bytes = body is null ? null : Encoding.UTF8.GetBytes(body.ToJsonString());
        for (int attempt = 0; ; attempt++)
        {
            string token = await getToken(ct);
            // Absolute URLs, such as nextLink values, are used as they stand, while relative paths
            // are joined to Root.
            using var request = new HttpRequestMessage(method, path.StartsWith("https://", StringComparison.Ordinal) ? path : Root + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.TryAddWithoutValidation("Prefer", Prefer);
            if (bytes is not null)
            {
                request.Content = new ByteArrayContent(bytes);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            }
            HttpResponseMessage response;
            try { response = await client.SendAsync(request, ct); }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { throw FriendlyErrors.From(e, Service); }
            using (response)
            {
                if (response.IsSuccessStatusCode)
                {
                    string text = await response.Content.ReadAsStringAsync(ct);
                    // A successful reply with an empty body, for example after a DELETE, gives
                    // null.
                    return text.Length == 0 ? null : JsonNode.Parse(text);
                }
                // Throttled or busy: wait as asked, at most half a minute, a few times over.
                if ((response.StatusCode == HttpStatusCode.TooManyRequests || response.StatusCode == HttpStatusCode.ServiceUnavailable) && attempt < 3)
                {
                    // Without a Retry-After delta, the waits are 2, 4 and 6 seconds for attempts
                    // 0, 1 and 2.
                    var wait = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 * (attempt + 1));
                    await Task.Delay(wait < TimeSpan.FromSeconds(30) ? wait : TimeSpan.FromSeconds(30), ct);
                    continue;
                }
                string errorText = await response.Content.ReadAsStringAsync(ct);
                string detail = null;
                // An error body that isn't JSON, or has no error message, leaves detail null, and
                // the status code and reason phrase are shown instead.
                try { detail = JsonNode.Parse(errorText)?["error"]?["message"]?.GetValue<string>(); }
                catch (JsonException) { }
                // The flags on AppException let callers react to a kind of failure: IsNotFound
                // lets deletes ignore items that are already gone, and IsAuthentication asks for a
                // new sign-in.
                throw response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => new AppException("Microsoft 365 didn't accept the sign-in. Choose Edit Account… and sign in again.") { IsAuthentication = true },
                    HttpStatusCode.Forbidden => new AppException("Microsoft 365 doesn't allow this: " + (detail ?? "access denied")),
                    HttpStatusCode.NotFound => new AppException("Microsoft 365 couldn't find this event or calendar. It may have been deleted on another device.") { IsNotFound = true },
                    HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed => new AppException("This event was changed on another device. Calendar has refreshed it; make your change again.") { IsConflict = true },
                    _ => new AppException("Microsoft 365 couldn't do that: " + (detail ?? $"{(int)response.StatusCode} {response.ReasonPhrase}")),
                };
            }
        }
    }
}
