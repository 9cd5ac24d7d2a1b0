using System.Net;
using Calendar.Core.ICal;
using RedCedar;

namespace Calendar.Core.Accounts;

/// <summary>
/// A published .ics feed: one file, fetched whole, read-only.
/// Sports schedules, a conference, a school, a shift rota, the holidays of another country:
/// they all get published as a URL because the author has no intention of accepting writes.
/// </summary>
public sealed class SubscriptionAccount : ICalendarAccount
{
    readonly HttpClient _http;

    public SubscriptionAccount(AccountSettings settings, HttpClient http)
    {
        Settings = settings;
        _http = http;
    }

    public AccountSettings Settings { get; }
    public bool CanCreateCalendars => false;

    /// <summary>
    /// Accepts the spellings people find on the web, which are webcal:// or no scheme at all,
    /// and turns them into something the client will actually request.
    /// </summary>
    public static Uri NormalizeUrl(string text)
    {
        var value = text.Trim();
        if (value.StartsWith("webcals://", StringComparison.OrdinalIgnoreCase)) value = "https://" + value[10..];
        else if (value.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase)) value = "https://" + value[9..];
        else if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
            return uri;

        throw new AppException("Enter the calendar's address, such as webcal://example.com/calendar.ics.");
    }

    public async Task SyncAsync(AccountData data, CancellationToken ct)
    {
        var url = NormalizeUrl(Settings.SubscriptionUrl);
        // Reuses the stored calendar so its Id, local appearance and cached resources carry over;
        // only the first calendar counts, since a feed holds one.
        var calendar = data.Calendars.FirstOrDefault() ?? new CalendarInfo
        {
            Id = "subscription", Name = Settings.DisplayName,
            Color = CalendarColors.Palette[7].Hex
        };
        // A feed is never writable.
        calendar.ReadOnly = true;

        var current = url;
        for (var hop = 0; ; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            // Feeds are large and rarely change; the conditional requests keep refreshing cheap.
            if (data.ETag is not null && calendar.Resources.Count > 0)
                request.Headers.TryAddWithoutValidation("If-None-Match", data.ETag);
            // Both validators are sent only when events are already cached: a 304 with nothing
            // stored would leave the calendar empty.
            if (data.LastModified is not null && calendar.Resources.Count > 0)
                request.Headers.TryAddWithoutValidation("If-Modified-Since", data.LastModified);

            HttpResponseMessage response;
            // Cancellation requested by the caller propagates unchanged; any other failure,
            // including a timeout reported as cancellation, becomes a readable message.
            try { response = await _http.SendAsync(request, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                throw FriendlyErrors.From(ex, current.Host);
            }

            using (response)
            {
                var status = (int)response.StatusCode;
                // Follows redirects by hand, up to five hops; a sixth redirect reaches the status
                // check below. Relative Location values resolve against the current address.
                if (status is 301 or 302 or 303 or 307 or 308 && response.Headers.Location is { } next && hop < 5)
                {
                    current = next.IsAbsoluteUri ? next : new Uri(current, next);
                    continue;
                }

                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    // Unchanged feed: the cached resources stay and only the sync time moves
                    // forward.
                    data.Calendars = [calendar];
                    data.LastSyncUtc = DateTime.UtcNow;
                    return;
                }
                if (!response.IsSuccessStatusCode)
                    throw FriendlyErrors.ForStatus(response.StatusCode, current.Host, "send the calendar");

                var body = await response.Content.ReadAsStringAsync(ct);
                // Validators are saved before parsing; a body that turns out not to be a calendar
                // clears them again, so the next sync fetches the feed whole instead of being told
                // that nothing changed.
                data.ETag = response.Headers.ETag?.ToString();
                data.LastModified = response.Content.Headers.LastModified?.ToString("R");

                CalComponent whole;
                try { whole = CalParser.ParseCalendar(body); }
                catch (CalendarFormatException)
                {
                    data.ETag = data.LastModified = null;
                    // Web servers answer a dead feed with an HTML page rather than an error,
                    // so a 200 proves nothing and the reader would otherwise see "unreadable".
                    throw new AppException($"{url.Host} didn't send a calendar. Check the address.");
                }

                // The feed's own name is used only while the account has none of its own.
                if (!calendar.LocalAppearance)
                {
                    var title = whole.Text("X-WR-CALNAME");
                    // An empty user-chosen name lets the feed's title win; otherwise the display
                    // name is applied.
                    calendar.Name = title is { Length: > 0 } && string.IsNullOrWhiteSpace(Settings.Name)
                        ? title : Settings.DisplayName;
                    if (CalendarColors.Normalize(whole.Value("X-APPLE-CALENDAR-COLOR")) is { } color)
                        calendar.Color = color;
                }
                // The whole resource list is replaced, so events removed from the feed disappear
                // locally.
                calendar.Resources = Split(whole)
                    .Select(r => new StoredResource { Href = r.Href, Ics = r.Serialize() }).ToList();
                data.Calendars = [calendar];
                data.LastSyncUtc = DateTime.UtcNow;
                return;
            }
        }
    }

    /// <summary>
    /// Splits a feed into one resource per event. A feed has no hrefs of its own, so the UID
    /// stands in for the address, which is what makes recurrence exceptions find their master.
    /// </summary>
    public static IEnumerable<EventResource> Split(CalComponent vcal)
    {
        var zones = vcal.Components("VTIMEZONE").ToList();
        var index = 0;
        // Events without a UID each get their own group through an increasing counter, so they are
        // never merged with one another.
        foreach (var group in vcal.Components("VEVENT").GroupBy(e => e.Value("UID") ?? $"no-uid-{index++}"))
        {
            var cal = EventResource.NewCalendar();
            // Every resource gets copies of all the feed's time zones so its TZID references
            // resolve on their own.
            cal.Children.AddRange(zones.Select(z => z.Clone()));
            cal.Children.AddRange(group.Select(e => e.Clone()));
            yield return EventResource.FromCalendar(group.Key, cal);
        }
    }

    /// <summary>
    /// Every write path throws this instead of failing silently, so the reader learns why nothing
    /// was saved.
    /// </summary>
    static AppException ReadOnly() => new("Subscribed calendars can't be changed.");

    public string NewHref(CalendarInfo calendar, string uid) => throw ReadOnly();
    public Task<SavedResource> PutAsync(CalendarInfo calendar, string href, string ics, string? etag,
        bool isNew, CancellationToken ct) => throw ReadOnly();
    public Task DeleteAsync(CalendarInfo calendar, string href, string? etag, CancellationToken ct)
        => throw ReadOnly();
    public Task<CalendarInfo> CreateCalendarAsync(string name, string color, CancellationToken ct)
        => throw ReadOnly();
    // The appearance is ours to change, the content isn't.
    public Task UpdateCalendarAsync(CalendarInfo calendar, string name, string color, CancellationToken ct)
        => Task.CompletedTask;
    /// <summary>
    /// Nothing is stored on a server, so removing the calendar only needs local bookkeeping.
    /// </summary>
    public Task DeleteCalendarAsync(CalendarInfo calendar, CancellationToken ct) => Task.CompletedTask;
}
