using System.Globalization;
using System.Net;
using System.Xml.Linq;
using RedCedar;

namespace Calendar.Core.Accounts;

// CalDAV speaks WebDAV over HTTPS, so this is HTTP plus XML. PROPFIND discovers calendars,
// REPORT fetches every event in one round trip, and PUT/DELETE move an event with If-Match so a
// change made on the server in the meantime is never silently overwritten.
//
// FriendlyErrors turns failures and status codes into something a person can act on.
public sealed class CalDavClient
{
    internal static readonly XNamespace Dav = "DAV:";
    internal static readonly XNamespace CalDav = "urn:ietf:params:xml:ns:caldav";
    internal static readonly XNamespace CalServer = "http://calendarserver.org/ns/";
    internal static readonly XNamespace Apple = "http://apple.com/ns/ical/";

    private static readonly HttpMethod Propfind = new("PROPFIND");
    private static readonly HttpMethod Proppatch = new("PROPPATCH");
    private static readonly HttpMethod Report = new("REPORT");
    private static readonly HttpMethod MkCalendar = new("MKCALENDAR");

    private readonly HttpClient _http;
    private readonly IHttpAuthorization _authorization;

    public CalDavClient(HttpClient http, string userName, string password) : this(http, new BasicAuthorization(userName, password)) { }
    public CalDavClient(HttpClient http, IHttpAuthorization authorization)
    {
        _http = http;
        _authorization = authorization;
    }

    // Never let HttpClient follow a redirect or keep a cookie. Discovery depends on seeing every
    // hop: a rewritten proxy answers a DAV address with an HTML page, and we must report where it
    // sent us rather than whatever it eventually served.
    public static HttpClient CreateHttpClient(string userAgent)
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,

            // Servers drop idle connections; cycle them rather than hit a dead one mid-sync
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
        {
            Timeout = TimeSpan.FromSeconds(60),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return http;
    }

    /// <summary>
    /// Walks from the server root (or a user-supplied URL) to the place that holds the calendars.
    /// Two PROPFINDs in the common case; the extra hops only happen when a server doesn't answer
    /// the well-known endpoint the way it's meant to.
    /// </summary>
    public async Task<Uri> DiscoverHomeAsync(Uri start, CancellationToken ct)
    {
        var candidates = new List<Uri> { start };

        var wellKnown = start.AbsolutePath;
        // With a bare server address, the well-known endpoint is tried first. With a path, the
        // user's URL is tried first and the well-known endpoint is kept as a fallback.
        if (wellKnown == "/" || wellKnown == "")
            candidates.Insert(0, new Uri(start, "/.well-known/caldav"));
        else
            candidates.Add(new Uri(start, "/.well-known/caldav"));

        AppException? last = null;
        foreach (var candidate in candidates)
        {
            try
            {
                var (doc, at) = await PropfindAsync(candidate, 0, Props(Dav + "current-user-principal", CalDav + "calendar-home-set", Dav + "resourcetype"), ct);

                foreach (var response in Responses(doc))
                {
                    var props = OkProps(response);

                    // The direct answer
                    var home = Href(props.Element(CalDav + "calendar-home-set"));
                    if (home != null)
                        return Resolve(at, home);

                    if (IsCalendar(props))
                        return new Uri(Resolve(at, HrefOf(response) ?? at.AbsolutePath), "..");

                    // Follow the principal and ask there
                    var principal = Href(props.Element(Dav + "current-user-principal"));
                    if (principal != null)
                    {
                        var principalUri = Resolve(at, principal);
                        var (principalDoc, principalAt) = await PropfindAsync(principalUri, 0, Props(CalDav + "calendar-home-set"), ct);

                        var principalHome = Responses(principalDoc)
                            .Select(r => Href(OkProps(r).Element(CalDav + "calendar-home-set")))
                            .FirstOrDefault(h => h != null);

                        if (principalHome != null)
                            return Resolve(principalAt, principalHome);
                    }
                }
            }
            catch (AppException e) when (!e.IsAuthentication)
            {
                last = e;
            }
        }

        // The last error is rethrown; the generic message is for when no candidate failed yet none
        // yielded a home.
        throw last ?? new AppException($"Calendar couldn't find any calendars at {start.Host}. Check the server address.");
    }

    public async Task<List<RemoteCalendar>> ListCalendarsAsync(Uri home, CancellationToken ct)
    {
        var (doc, at) = await PropfindAsync(home, 1,
            Props(Dav + "resourcetype", Dav + "displayname", Apple + "calendar-color", Apple + "calendar-order",
                  CalServer + "getctag", Dav + "sync-token", CalDav + "supported-calendar-component-set", Dav + "current-user-privilege-set"), ct);

        var result = new List<RemoteCalendar>();

        foreach (var response in Responses(doc))
        {
            var props = OkProps(response);

            if (!IsCalendar(props))
                continue;

            var href = HrefOf(response);
            if (href is null)
                continue;

            // A collection that declares components and doesn't include VEVENT holds tasks or
            // notes, and this app doesn't deal in those. An empty declaration means it takes any.
            var supported = props.Element(CalDav + "supported-calendar-component-set")
                ?.Elements(CalDav + "comp").Select(c => (string?)c.Attribute("name")).ToList();

            if (supported is { Count: > 0 } && !supported.Any(c => string.Equals(c, "VEVENT", StringComparison.OrdinalIgnoreCase)))
                continue;

            var privileges = props.Element(Dav + "current-user-privilege-set");
            // A server that omits the privilege set is assumed to allow writing.
            var canWrite = privileges is null
                || privileges.Descendants().Any(e => e.Name == Dav + "write" || e.Name == Dav + "write-content" || e.Name == Dav + "all");

            var name = ((string?)props.Element(Dav + "displayname"))?.Trim();
            if (string.IsNullOrEmpty(name))
                name = Uri.UnescapeDataString(href.TrimEnd('/').Split('/').Last());

            // Change detection uses CTag where the server offers it, with sync-token as the
            // fallback for everything else.
            var version = (string?)props.Element(CalServer + "getctag") ?? (string?)props.Element(Dav + "sync-token");

            result.Add(new RemoteCalendar(
                Href: Resolve(at, href).AbsoluteUri,
                Name: name,
                Color: CalendarColors.Normalize((string?)props.Element(Apple + "calendar-color")),
                CTag: version,
                ReadOnly: !canWrite,
                Order: int.TryParse((string?)props.Element(Apple + "calendar-order"), out var order) ? order : null));
        }

        return result;
    }

    /// <summary>
    /// href → etag for every event, with bodies deliberately left out. Comparing these two tables
    /// is what decides what needs downloading on the next sync.
    /// </summary>
    public async Task<Dictionary<string, string?>> ListEventETagsAsync(Uri calendar, CancellationToken ct)
    {
        var query = new XDocument(
            new XElement(CalDav + "calendar-query",
                new XAttribute(XNamespace.Xmlns + "D", Dav),
                new XAttribute(XNamespace.Xmlns + "C", CalDav),
                new XElement(Dav + "prop", new XElement(Dav + "getetag")),
                new XElement(CalDav + "filter",
                    new XElement(CalDav + "comp-filter", new XAttribute("name", "VCALENDAR"),
                        new XElement(CalDav + "comp-filter", new XAttribute("name", "VEVENT"))))));

        var (doc, at) = await XmlRequestAsync(Report, calendar, 1, query, "list events", ct);

        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var response in Responses(doc))
        {
            var href = HrefOf(response);
            // Hrefs ending in '/' are collections, such as the calendar itself, not events.
            if (href is null || href.EndsWith('/'))
                continue;

            // Results are keyed by the absolute URL, so they can be matched against the hrefs
            // passed to GetEventsAsync and against the results it returns.
            result[Resolve(at, href).AbsoluteUri] = (string?)OkProps(response).Element(Dav + "getetag");
        }
        return result;
    }

    /// <summary>
    /// One round trip fetches any number of events. Batches stay small enough that a server's
    /// REPORT size limits don't bite.
    /// </summary>
    public async Task<List<(string Href, string? ETag, string ICalendar)>> GetEventsAsync(Uri calendar, IReadOnlyList<string> hrefs, CancellationToken ct)
    {
        var result = new List<(string, string?, string)>();

        // Each batch holds at most 100 hrefs. An empty list sends no request and returns an empty
        // list.
        foreach (var batch in hrefs.Chunk(100))
        {
            var multiget = new XDocument(
                new XElement(CalDav + "calendar-multiget",
                    new XAttribute(XNamespace.Xmlns + "D", Dav),
                    new XAttribute(XNamespace.Xmlns + "C", CalDav),
                    new XElement(Dav + "prop",
                        new XElement(Dav + "getetag"),
                        new XElement(CalDav + "calendar-data")),
                    batch.Select(h => new XElement(Dav + "href", new Uri(h).AbsolutePath))));

            var (doc, at) = await XmlRequestAsync(Report, calendar, 1, multiget, "download events", ct);

            foreach (var response in Responses(doc))
            {
                var props = OkProps(response);
                var href = HrefOf(response);
                if (href is null)
                    continue;

                var data = (string?)props.Element(CalDav + "calendar-data");
                // Responses without calendar data, such as missing resources, are skipped, so the
                // result can be shorter than hrefs.
                if (data == null || data.Length == 0)
                    continue;

                result.Add((Resolve(at, href).AbsoluteUri, (string?)props.Element(Dav + "getetag"), data));
            }
        }

        return result;
    }

    /// <summary>Returns the new ETag, if the server reported one.</summary>
    public async Task<string?> PutAsync(Uri resource, string ics, string? etag, bool isNew, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Put, resource, null, () => new StringContent(ics, new System.Text.UTF8Encoding(false), "text/calendar"),
            req =>
            {
                // A new event uses If-None-Match: * so it never replaces an existing resource. An
                // update without a known etag is sent unconditionally.
                if (isNew) req.Headers.TryAddWithoutValidation("If-None-Match", "*");
                else if (etag != null) req.Headers.TryAddWithoutValidation("If-Match", etag);
            }, ct);

        if (!response.IsSuccessStatusCode)
            throw FriendlyErrors.ForStatus(response.StatusCode, resource.Host, "save the event");

        // A weak ETag is ignored and the strong one is fetched with a PROPFIND instead.
        if (response.Headers.ETag is { IsWeak: false } fresh)
            return fresh.ToString();

        // Some servers store the change and answer without saying what the new ETag is
        return await GetETagAsync(resource, ct);
    }

    public async Task DeleteAsync(Uri resource, string? etag, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Delete, resource, null, null,
            req => { if (etag != null) req.Headers.TryAddWithoutValidation("If-Match", etag); }, ct);

        // Already gone is what we wanted anyway
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;

        if (!response.IsSuccessStatusCode)
            throw FriendlyErrors.ForStatus(response.StatusCode, resource.Host, "delete it");
    }

    public async Task<string?> GetETagAsync(Uri resource, CancellationToken ct)
    {
        var (doc, _) = await PropfindAsync(resource, 0, Props(Dav + "getetag"), ct);
        return Responses(doc).Select(r => (string?)OkProps(r).Element(Dav + "getetag")).FirstOrDefault(e => e != null);
    }

    public async Task MakeCalendarAsync(Uri collection, string name, string color, CancellationToken ct)
    {
        var body = new XDocument(new XElement(CalDav + "mkcalendar",
            new XAttribute(XNamespace.Xmlns + "D", Dav), new XAttribute(XNamespace.Xmlns + "C", CalDav), new XAttribute(XNamespace.Xmlns + "A", Apple),
            new XElement(Dav + "set", new XElement(Dav + "prop",
                new XElement(Dav + "displayname", name),
                new XElement(Apple + "calendar-color", color + "FF"),
                new XElement(CalDav + "supported-calendar-component-set", new XElement(CalDav + "comp", new XAttribute("name", "VEVENT")))))));

        using var response = await SendAsync(MkCalendar, collection, null, () => XmlContent(body), null, ct);
        if (!response.IsSuccessStatusCode)
            throw FriendlyErrors.ForStatus(response.StatusCode, collection.Host, "make the calendar");
    }

    public async Task UpdateCalendarAsync(Uri collection, string name, string color, CancellationToken ct)
    {
        var body = new XDocument(new XElement(Dav + "propertyupdate",
            new XAttribute(XNamespace.Xmlns + "D", Dav), new XAttribute(XNamespace.Xmlns + "A", Apple),
            new XElement(Dav + "set", new XElement(Dav + "prop",
                new XElement(Dav + "displayname", name),
                new XElement(Apple + "calendar-color", color + "FF")))));

        using var response = await SendAsync(Proppatch, collection, null, () => XmlContent(body), null, ct);
        if (!response.IsSuccessStatusCode)
            throw FriendlyErrors.ForStatus(response.StatusCode, collection.Host, "change the calendar");
    }

    public async Task DeleteCollectionAsync(Uri collection, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Delete, collection, null, null, null, ct);
        // A collection that is already gone counts as deleted.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            throw FriendlyErrors.ForStatus(response.StatusCode, collection.Host, "delete the calendar");
    }

    // -- Requests ------------------------------------------------------------

    private async Task<(XDocument Document, Uri ResponseUri)> PropfindAsync(Uri uri, int depth, XDocument body, CancellationToken ct)
        => await XmlRequestAsync(Propfind, uri, depth, body, "list calendars", ct);

    // REPORT and PROPFIND both answer with a multistatus document, and both need the address to
    // resolve relative hrefs against. Read the body, then dispose the response.
    private async Task<(XDocument Document, Uri ResponseUri)> XmlRequestAsync(HttpMethod method, Uri uri, int depth, XDocument body, string what, CancellationToken ct)
    {
        using var response = await SendAsync(method, uri, depth, () => XmlContent(body), null, ct);

        // 207 Multi-Status is already a 2xx code, so the explicit check is only belt and braces.
        if (response.StatusCode != HttpStatusCode.MultiStatus && !response.IsSuccessStatusCode)
            throw FriendlyErrors.ForStatus(response.StatusCode, uri.Host, what);

        var text = await response.Content.ReadAsStringAsync(ct);
        // Relative hrefs resolve against the last hop's address, not the address first asked for.
        // A web page instead of a multistatus document (a 200 HTML page at the well-known address)
        // is an AppException, so discovery goes on to the next candidate.
        try { return (XDocument.Parse(text), response.RequestMessage?.RequestUri ?? uri); }
        catch (System.Xml.XmlException e) { throw new AppException($"{uri.Host} didn't answer as a CalDAV server. Check the server address.", e); }
    }

    private static StringContent XmlContent(XDocument body)
        => new(body.Declaration + body.ToString(SaveOptions.DisableFormatting), new System.Text.UTF8Encoding(false), "application/xml");

    // A fresh request per hop rather than HttpClient following redirects — a redirect silently
    // drops Authorization, and a server rewriting discovery requests is worth seeing directly.
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, int? depth, Func<HttpContent>? content, Action<HttpRequestMessage>? configure, CancellationToken ct)
    {
        var current = uri;
        var retried = false;

        for (var hop = 0; ; hop++)
        {
            using var request = new HttpRequestMessage(method, current);
            // The header is fetched again on every hop and retry, so a credential refreshed by
            // Reject is picked up.
            request.Headers.TryAddWithoutValidation("Authorization", await _authorization.HeaderAsync(ct));

            if (depth is { } d)
                request.Headers.TryAddWithoutValidation("Depth", d.ToString(CultureInfo.InvariantCulture));

            // Content is rebuilt from the factory on every hop, because HttpClient disposes
            // request content once it is sent. Passing a single instance would fail on the second
            // hop.
            request.Content = content?.Invoke();
            configure?.Invoke(request);

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                throw FriendlyErrors.From(e, current.Host);
            }

            var status = (int)response.StatusCode;

            // A rejected credential may be refreshable; a single retry protects against a stuck
            // transient rejection.
            if (response.StatusCode == HttpStatusCode.Unauthorized && _authorization.RejectedMessage is { } rejected)
            {
                response.Dispose();
                if (!retried && _authorization.Reject())
                {
                    retried = true;
                    // Undoing the increment means a credential retry doesn't count against the
                    // five-hop redirect allowance. The retried flag still allows only one retry
                    // per call.
                    hop--;
                    continue;
                }
                throw new AppException(rejected) { IsAuthentication = true };
            }

            // Only the first five hops follow a Location header; after that the 3xx response
            // itself is returned, and callers then fail on its non-success status. A 3xx without a
            // Location header is returned the same way.
            if (status is 301 or 302 or 303 or 307 or 308 && response.Headers.Location is { } location && hop < 5)
            {
                var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                response.Dispose();

                // Anything that redirects *off* the server the user named, or below it, is refused:
                // the credentials we presented go to the address the user entered, and nothing else.
                // A sibling host is refused too, since it may belong to another tenant of a shared
                // domain (one.example.co.uk → other.example.co.uk).
                if (!(next.Host.Equals(uri.Host, StringComparison.OrdinalIgnoreCase) || next.Host.EndsWith("." + uri.Host, StringComparison.OrdinalIgnoreCase))
                    || (uri.Scheme == "https" && next.Scheme != "https"))
                    throw new AppException($"{uri.Host} sent Calendar to another server ({next.Host}). Enter that address instead.");

                current = next;
                continue;
            }

            return response;
        }
    }

    // Compares the last two labels of each host, so that an href on another host of the same
    // domain (calendar.google.com → www.google.com) is kept as given rather than re-based on this
    // server.
    private static bool SameSite(Uri a, Uri b)
    {
        // For example, "calendar.example.com" becomes "example.com". A host with two labels or
        // fewer is compared whole.
        static string Site(string host)
        {
            var parts = host.Split('.');
            return parts.Length > 2 ? string.Join('.', parts[^2..]) : host;
        }
        return string.Equals(Site(a.Host), Site(b.Host), StringComparison.OrdinalIgnoreCase);
    }

    // -- Documents -----------------------------------------------------------

    internal static IEnumerable<XElement> Responses(XDocument doc) => doc.Root?.Elements(Dav + "response") ?? [];

    internal static string? HrefOf(XElement response) => ((string?)response.Element(Dav + "href"))?.Trim();

    // Only the 2xx propstat blocks count; 404s would otherwise shadow the real answer
    internal static XElement OkProps(XElement response)
    {
        var result = new XElement(Dav + "prop");
        foreach (var propstat in response.Elements(Dav + "propstat"))
        {
            var status = (string?)propstat.Element(Dav + "status") ?? "HTTP/1.1 200 OK";
            // A propstat without a status element is taken as a success. Any status text
            // containing " 2", such as "HTTP/1.1 207", also counts as success.
            if (!status.Contains(" 2", StringComparison.Ordinal))
                continue;
            var prop = propstat.Element(Dav + "prop");
            if (prop != null)
                result.Add(prop.Elements());
        }
        return result;
    }

    private static string? Href(XElement? container) => ((string?)container?.Element(Dav + "href"))?.Trim();

    private static bool IsCalendar(XElement props) => props.Element(Dav + "resourcetype")?.Element(CalDav + "calendar") != null;

    // Hrefs may come back absolute, as a path, or (behind some proxies) as an absolute URL on an
    // entirely different host — keep an absolute URL on this server as given, and for one on
    // another server (or one that drops HTTPS) keep only its path and resolve that against where we are.
    internal static Uri Resolve(Uri at, string href)
    {
        // Only http and https URLs count as absolute. Anything else, including a bare path, is
        // resolved relative to at.
        if (Uri.TryCreate(href, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http"))
        {
            if (SameSite(at, absolute) && (at.Scheme != "https" || absolute.Scheme == "https"))
                return absolute;
            return new Uri(at, absolute.PathAndQuery);
        }
        return new Uri(at, href);
    }

    private static XDocument Props(params XName[] names)
        => new(new XElement(Dav + "propfind",
            new XAttribute(XNamespace.Xmlns + "D", Dav), new XAttribute(XNamespace.Xmlns + "C", CalDav),
            new XAttribute(XNamespace.Xmlns + "CS", CalServer), new XAttribute(XNamespace.Xmlns + "A", Apple),
            new XElement(Dav + "prop", names.Select(n => new XElement(n)))));
}
