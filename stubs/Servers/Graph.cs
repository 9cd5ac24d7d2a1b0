// Stands in for the Microsoft Graph calendar API (https://graph.microsoft.com/v1.0/), for trying
// and testing the Microsoft 365 account: a replacement kept in memory that answers the requests
// GraphCalendarAccount sends, under /v1.0/ (CALENDAR_GRAPH_ROOT=http://127.0.0.1:PORT/v1.0/).
// Any bearer token is taken; a request without one is refused with 401.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace Servers;

sealed class Graph(Store store)
{
    /// <summary>Small pages, so the client's following of nextLink is really used.</summary>
    const int CalendarPage = 2, EventPage = 10;

    public static void Map(WebApplication app)
    {
        var store = new Store();
        store.AddFolder("Calendar", "", distinguished: "calendar");
        var graph = new Graph(store);
        // Query options other than $top, $skip and a view's startDateTime and endDateTime, such as
        // $select, $filter or $orderby, are read by nothing here, so every reply carries all
        // fields in store order, whereas Graph applies them.
        app.Map("/v1.0/{**path}", async (HttpContext http, string path) =>
        {
            var (status, reply) = (401, Error("InvalidAuthenticationToken", "Access token is empty."));
            if (http.Request.Headers.Authorization.Count > 0)
            {
                string text = await new StreamReader(http.Request.Body).ReadToEndAsync();
                // Anything the request did not say as Graph would is a bad request, not a crash.
                try { lock (store) (status, reply) = graph.Handle(http.Request.Method, path, QueryHelpers.ParseQuery(http.Request.QueryString.Value), text.Length > 0 ? JsonNode.Parse(text) : null); }
                catch (Exception e) { (status, reply) = (400, Error("ErrorInvalidRequest", e.Message)); }
            }
            http.Response.StatusCode = status;
            if (reply is not null) await http.Response.WriteAsJsonAsync(reply);
        });
    }

    /// <summary>One request, also one inside a $batch.</summary>
    (int, JsonNode?) Handle(string method, string path, Dictionary<string, StringValues> query, JsonNode? body) => (method, path.Split('/')) switch
    {
        ("GET", ["me", "calendars"]) => Page(store.Folders.Values.Select(Json), path, query, CalendarPage),
        ("POST", ["me", "calendars"]) => (201, Json(Rename(store.AddFolder("", ""), body!))),
        ("PATCH", ["me", "calendars", var id]) => store.Folders.TryGetValue(id, out var f) ? (200, Json(Rename(f, body!))) : NotFound,
        ("DELETE", ["me", "calendars", var id]) => DeleteCalendar(id),
        ("GET", ["me", "calendars", var id, "calendarView"]) => store.Folders.ContainsKey(id)
            ? Page(store.View(store.Items.Values.Where(i => i.Folder == id), Store.Utc(query["startDateTime"]!), Store.Utc(query["endDateTime"]!)).Select(Json), path, query, EventPage) : NotFound,
        ("POST", ["me", "calendars", var id, "events"]) => store.Folders.ContainsKey(id) ? (201, Json(store.Add(Apply(new Item(), body!), id))) : NotFound,
        ("GET", ["me", "events", var id]) => store.Find(id) is { } e ? (200, Json(e)) : NotFound,
        ("PATCH", ["me", "events", var id]) => store.Find(id) is { } e ? (200, Json(Change(store.Edit(e), body!))) : NotFound,
        ("DELETE", ["me", "events", var id]) => store.Delete(id) ? (204, null) : NotFound,
        ("GET", ["me", "events", var id, "instances"]) => store.Find(id) is { Recurrence: not null } e
            ? Page(store.View([e], Store.Utc(query["startDateTime"]!), Store.Utc(query["endDateTime"]!)).Select(Json), path, query, EventPage) : NotFound,
        ("POST", ["$batch"]) => (200, new JsonObject { ["responses"] = new JsonArray(body!["requests"]!.AsArray().Select(Batched).ToArray()) }),
        _ => (400, Error("BadRequest", $"Unsupported request: {method} {path}")),
    };

    /// <summary>Each request of a batch is answered as if sent alone; its url is relative to the root.</summary>
    JsonNode Batched(JsonNode? request)
    {
        var url = ((string)request!["url"]!).TrimStart('/').Split('?', 2);
        var (status, reply) = Handle((string)request["method"]!, url[0], QueryHelpers.ParseQuery(url.ElementAtOrDefault(1)), request["body"]?.DeepClone());
        return new JsonObject { ["id"] = (string?)request["id"], ["status"] = status, ["body"] = reply };
    }

    /// <summary>A page of a list. The next page's link is relative to the root: the client sends
    /// any link not starting with https:// to its root, and this server speaks plain http.</summary>
    static (int, JsonNode?) Page(IEnumerable<JsonNode> all, string path, Dictionary<string, StringValues> query, int size)
    {
        int skip = int.TryParse(query.GetValueOrDefault("$skip"), out var s) ? s : 0;
        // Here $top can only shrink the fixed page, whereas Graph also lets $top ask for a page
        // larger than its default.
        if (int.TryParse(query.GetValueOrDefault("$top"), out var top)) size = Math.Min(size, Math.Max(1, top));
        var items = all.Skip(skip).Take(size + 1).ToList();
        var page = new JsonObject { ["value"] = new JsonArray(items.Take(size).ToArray()) };
        if (items.Count > size) page["@odata.nextLink"] = QueryHelpers.AddQueryString(path, query.Where(p => p.Key != "$skip")
            .Select(p => KeyValuePair.Create(p.Key, (string?)p.Value.ToString())).Append(KeyValuePair.Create("$skip", (string?)(skip + size).ToString(CultureInfo.InvariantCulture))));
        return (200, page);
    }

    (int, JsonNode?) DeleteCalendar(string id)
    {
        if (!store.Folders.Remove(id)) return NotFound;
        foreach (var item in store.Items.Values.Where(i => i.Folder == id).ToList()) store.Items.Remove(item.Id);
        return (204, null);
    }

    static Folder Rename(Folder folder, JsonNode body)
    {
        folder.Name = (string?)body["name"] ?? folder.Name;
        folder.Color = (string?)body["color"] ?? folder.Color;
        return folder;
    }

    Item Change(Item item, JsonNode body)
    {
        Apply(item, body);
        store.Touch(item);
        return item;
    }

    /// <summary>The fields the client writes: times are a wall clock in a named zone.</summary>
    static Item Apply(Item item, JsonNode body)
    {
        foreach (var (name, value) in body.AsObject())
            switch (name)
            {
                case "subject": item.Subject = (string?)value ?? ""; break;
                case "body": item.Body = (string?)value?["content"] ?? ""; break;
                case "location": item.Location = (string?)value?["displayName"] ?? ""; break;
                case "start": item.Zone = Store.Zone((string?)value!["timeZone"]); item.Start = Time(value); break;
                case "end": item.End = Time(value!); break;
                case "isAllDay": item.IsAllDay = (bool?)value ?? false; break;
                case "isReminderOn": item.ReminderOn = (bool?)value ?? false; break;
                case "reminderMinutesBeforeStart": item.ReminderMinutes = (int?)value ?? 15; break;
                case "showAs": item.ShowAs = (string?)value ?? "busy"; break;
                case "recurrence": item.Recurrence = value is null ? null : Pattern(value); break;
            }
        return item;
    }

    static DateTime Time(JsonNode value) => Store.ToUtc(DateTime.Parse((string)value["dateTime"]!, CultureInfo.InvariantCulture), Store.Zone((string?)value["timeZone"]));

    static Pattern Pattern(JsonNode r)
    {
        JsonNode p = r["pattern"]!, range = r["range"]!;
        string type = (string)range["type"]!;
        return new((string)p["type"]!, (int?)p["interval"] ?? 1,
            p["daysOfWeek"]?.AsArray().Select(d => Enum.Parse<DayOfWeek>((string)d!, true)).ToArray() ?? [],
            (int?)p["dayOfMonth"] ?? 0, (int?)p["month"] ?? 0, Servers.Pattern.IndexOf((string?)p["index"]),
            Enum.Parse<DayOfWeek>((string?)p["firstDayOfWeek"] ?? "sunday", true), Store.Date((string)range["startDate"]!),
            type == "endDate" ? Store.Date((string)range["endDate"]!) : null, type == "numbered" ? (int?)range["numberOfOccurrences"] : null);
    }

    /// <summary>
    /// canEdit is always true here, whereas Graph reports false for a calendar the signed-in user
    /// may only read.
    /// </summary>
    static JsonNode Json(Folder f) => new JsonObject
    {
        ["id"] = f.Id, ["name"] = f.Name, ["color"] = f.Color, ["canEdit"] = true, ["isDefaultCalendar"] = f.Distinguished == "calendar",
    };

    /// <summary>An event as Graph gives it when asked for UTC, which the client always asks for;
    /// an all-day event's times are its dates, which no zone moves.</summary>
    static JsonNode Json(Item e) => new JsonObject
    {
        ["id"] = e.Id, ["changeKey"] = e.ChangeKey, ["iCalUId"] = e.Uid,
        ["type"] = e.Type switch { "Single" => "singleInstance", "RecurringMaster" => "seriesMaster", var t => t.ToLowerInvariant() },
        ["seriesMasterId"] = e.MasterId, ["originalStart"] = e.OriginalStart is { } o ? Store.Iso(o) : null,
        ["originalStartTimeZone"] = e.Zone.Id,
        ["subject"] = e.Subject, ["body"] = new JsonObject { ["contentType"] = "text", ["content"] = e.Body },
        ["location"] = new JsonObject { ["displayName"] = e.Location },
        ["start"] = Time(e, e.Start), ["end"] = Time(e, e.End), ["isAllDay"] = e.IsAllDay,
        ["isReminderOn"] = e.ReminderOn, ["reminderMinutesBeforeStart"] = e.ReminderMinutes, ["showAs"] = e.ShowAs, ["isCancelled"] = false,
        ["recurrence"] = e.Recurrence is { } p ? new JsonObject
        {
            ["pattern"] = new JsonObject
            {
                ["type"] = p.Type, ["interval"] = p.Interval, ["month"] = p.Month, ["dayOfMonth"] = p.DayOfMonth,
                ["daysOfWeek"] = new JsonArray(p.Days.Select(d => (JsonNode)d.ToString().ToLowerInvariant()).ToArray()),
                ["firstDayOfWeek"] = p.FirstDay.ToString().ToLowerInvariant(), ["index"] = p.IndexName,
            },
            ["range"] = new JsonObject
            {
                ["type"] = p.Count is not null ? "numbered" : p.End is not null ? "endDate" : "noEnd",
                ["startDate"] = Store.Text(p.Start), ["endDate"] = Store.Text(p.End ?? default), ["numberOfOccurrences"] = p.Count ?? 0,
                ["recurrenceTimeZone"] = e.Zone.Id,
            },
        } : null,
    };

    /// <summary>
    /// The Prefer: outlook.timezone header is never read, so every timed event comes back in UTC,
    /// whereas Graph writes times in the zone that header names.
    /// </summary>
    static JsonObject Time(Item e, DateTime utc) => new()
    {
        ["dateTime"] = Store.Text(e.IsAllDay ? Store.Wall(utc, e.Zone).Date : utc, "yyyy-MM-dd'T'HH:mm:ss.fffffff"), ["timeZone"] = "UTC",
    };

    static (int, JsonNode?) NotFound => (404, Error("ErrorItemNotFound", "The specified object was not found in the store."));

    /// <summary>
    /// Graph's error bodies also carry an innerError with request ids and a date; this stub gives
    /// only the code and the message.
    /// </summary>
    static JsonNode Error(string code, string message) => new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}
