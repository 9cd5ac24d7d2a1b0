/*
 * Connects one account's settings to a CalDAV client and implements the account interface on top
 * of it. The server address is normalized, and the discovered home collection is cached in
 * Settings.HomeUrl. Sync lists the remote calendars and merges them into AccountData in place,
 * keeping local appearance where it is flagged. A calendar's events are fetched again only when
 * its CTag differs. Event writes and calendar edits go to the client by href, except that Google
 * accounts keep appearance changes on this device and refuse deletion.
 */
namespace Calendar.Core.Accounts;

using RedCedar;

public sealed class CalDavAccount(AccountSettings settings, CalDavClient client) : ICalendarAccount
{
    public AccountSettings Settings { get; } = settings;

    // Google's server forbids creating calendars and deleting their own; there the appearance of a calendar is
    // local to this device.
    bool IsGoogle => Settings.Kind == AccountKind.Google;
    public bool CanCreateCalendars => !IsGoogle;

    /// <summary>
    /// The environment variable replaces only the base host, and the email is trimmed and escaped,
    /// so "@" becomes "%40".
    /// </summary>
    public static string GoogleServerUrl(string email) =>
        $"{Environment.GetEnvironmentVariable("CALENDAR_GOOGLE_CALDAV") ?? "https://apidata.googleusercontent.com"}/caldav/v2/{Uri.EscapeDataString(email.Trim())}/user";

    Uri ServerUri => NormalizeServer(Settings.ServerUrl);

    public static Uri NormalizeServer(string text)
    {
        var candidate = text.Trim();
        if (!candidate.Contains("://", StringComparison.Ordinal)) candidate = "https://" + candidate;
        if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http") return uri;
        throw new AppException("Enter the server's address, such as caldav.example.com.");
    }

    // Found once: discovery is several requests, and the collections beneath it do not move.
    public async Task<Uri> HomeAsync(CancellationToken ct)
    {
        // A cached value is used only if it parses as an absolute URI; otherwise the home is
        // discovered again and the cache overwritten.
        if (Settings.HomeUrl is { Length: > 0 } cached && Uri.TryCreate(cached, UriKind.Absolute, out var home)) return home;
        var discovered = await client.DiscoverHomeAsync(ServerUri, ct);
        Settings.HomeUrl = discovered.AbsoluteUri;
        return discovered;
    }

    public async Task<IReadOnlyList<RemoteCalendar>> VerifyAsync(CancellationToken ct)
    {
        Settings.HomeUrl = null; // reaching the server afresh also proves that the remembered address still is the server's
        return await client.ListCalendarsAsync(await HomeAsync(ct), ct);
    }

    public async Task SyncAsync(AccountData data, CancellationToken ct)
    {
        IReadOnlyList<RemoteCalendar> remote;
        try { remote = await client.ListCalendarsAsync(await HomeAsync(ct), ct); }
        // A moved home page is remembered rather than discovered at every launch; found again when the address fails.
        catch (AppException thrown) when (!thrown.IsAuthentication && Settings.HomeUrl != null)
        {
            // Clearing the cache makes HomeAsync discover again. There is one retry, and a second
            // failure propagates.
            Settings.HomeUrl = null;
            remote = await client.ListCalendarsAsync(await HomeAsync(ct), ct);
        }
        // Local Ids are remote hrefs. Calendars the server no longer lists are not copied into
        // next, so they disappear when data.Calendars is replaced.
        var byId = data.Calendars.ToDictionary(c => c.Id, StringComparer.Ordinal);
        var next = new List<CalendarInfo>();
        var index = 0;
        // Server order comes first and unordered calendars go last, sorted by name: orders 2, null
        // and 1 give 1, 2, null. The running index chooses a new calendar's default color and
        // becomes its local Order.
        foreach (var r in remote.OrderBy(r => r.Order ?? int.MaxValue).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            if (!byId.TryGetValue(r.Href, out var cal))
                cal = new CalendarInfo { Id = r.Href, Color = r.Color ?? CalendarColors.ForIndex(index) };
            // What this device showed is what it keeps; what the server offers always does.
            if (!cal.LocalAppearance)
            {
                cal.Name = r.Name;
                if (r.Color is not null && !cal.LocalColor) cal.Color = r.Color;
            }
            cal.ReadOnly = r.ReadOnly;
            cal.Order = index++;
            // A missing tag on either side forces a sync. The new CTag is stored only after
            // SyncEventsAsync returns, so a failed sync is retried next time.
            if (cal.CTag is null || r.CTag is null || cal.CTag != r.CTag)
            {
                await SyncEventsAsync(cal, ct);
                cal.CTag = r.CTag;
            }
            next.Add(cal);
        }
        data.Calendars = next;
        data.LastSyncUtc = DateTime.UtcNow;
    }

    // After the collection's CTag changes, compare resource ETags and fetch only changed events.
    async Task SyncEventsAsync(CalendarInfo calendar, CancellationToken ct)
    {
        var uri = new Uri(calendar.Id);
        var etags = await client.ListEventETagsAsync(uri, ct);
        var cached = calendar.Resources.ToDictionary(r => Key(r.Href), StringComparer.Ordinal);
        // A resource is fetched if it is new, its ETag differs, or the server gave no ETag.
        var changed = etags.Where(e => !cached.TryGetValue(Key(e.Key), out var c) || c.ETag != e.Value || e.Value is null)
            .Select(e => e.Key).ToList();
        var fetched = changed.Count == 0 ? [] : await client.GetEventsAsync(uri, changed, ct);
        var resources = new List<StoredResource>();
        var fetchedByKey = fetched.ToDictionary(f => Key(f.Href), StringComparer.Ordinal);
        // Resources the server no longer lists are dropped. Fetched ones prefer the ETag returned
        // with their data, and the rest keep their cached copy.
        foreach (var (href, etag) in etags)
        {
            var key = Key(href);
            if (fetchedByKey.TryGetValue(key, out var entry))
                resources.Add(new StoredResource { Href = href, ETag = entry.ETag ?? etag, Ics = entry.ICalendar });
            else if (cached.TryGetValue(key, out var existing))
                resources.Add(existing);
        }
        calendar.Resources = resources;
    }

    /// <summary>
    /// Key reduces absolute hrefs to their path and unescapes it, so relative and absolute forms of
    /// one resource get the same key.
    /// </summary>
    static string Key(string href)
        => Uri.UnescapeDataString(Uri.TryCreate(href, UriKind.Absolute, out var u) ? u.AbsolutePath : href);

    public string NewHref(CalendarInfo calendar, string uid)
    {
        // Only ASCII letters, digits, '-', '.' and '_' survive. A uid like "ab@c" filters to
        // "abc", which is shorter than 8 characters, so a 32-digit uppercase GUID is used instead.
        var name = new string(uid.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        if (name.Length < 8) name = Guid.NewGuid().ToString("N").ToUpperInvariant();
        // The trailing slash makes the name append to the collection path instead of replacing its
        // last segment.
        return new Uri(new Uri(calendar.Id.EndsWith('/') ? calendar.Id : calendar.Id + "/"), name + ".ics").AbsoluteUri;
    }

    public async Task<SavedResource> PutAsync(CalendarInfo calendar, string href, string ics, string? etag, bool isNew, CancellationToken ct)
        => new(href, await client.PutAsync(new Uri(href), ics, etag, isNew, ct), null);

    public Task DeleteAsync(CalendarInfo calendar, string href, string? etag, CancellationToken ct)
        => client.DeleteAsync(new Uri(href), etag, ct);

    // The address carries a fresh identifier.
    public async Task<CalendarInfo> CreateCalendarAsync(string name, string? color, CancellationToken ct)
    {
        var home = await HomeAsync(ct);
        // The trailing slash marks the new address as a collection.
        var uri = new Uri(home, Guid.NewGuid().ToString().ToUpperInvariant() + "/");
        await client.MakeCalendarAsync(uri, name, color, ct);
        return new CalendarInfo { Id = uri.AbsoluteUri, Name = name, Color = color };
    }

    public Task UpdateCalendarAsync(CalendarInfo calendar, string name, string? color, CancellationToken ct)
    {
        // Nothing is sent to the server. Setting LocalAppearance stops SyncAsync from overwriting
        // this calendar's name and color.
        if (IsGoogle) { calendar.LocalAppearance = true; return Task.CompletedTask; }
        return client.UpdateCalendarAsync(new Uri(calendar.Id), name, color, ct);
    }

    public Task DeleteCalendarAsync(CalendarInfo calendar, CancellationToken ct)
    {
        if (IsGoogle)
            throw new AppException("Google calendars are deleted at calendar.google.com. Calendar removes it here at the next refresh.");
        return client.DeleteCollectionAsync(new Uri(calendar.Id), ct);
    }
}

/// <summary>
/// Href becomes the local calendar Id, and a null Order sorts after every numbered calendar.
/// </summary>
public sealed record RemoteCalendar(string Href, string Name, string? Color, string? CTag, bool ReadOnly, int? Order);
