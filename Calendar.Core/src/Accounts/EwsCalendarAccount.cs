/*
 * Connects the calendar app to an Exchange mailbox through its SOAP web service. It finds the
 * calendar folders, pulls their items into stored iCalendar resources, and writes edits, deletions
 * and folder changes back. A sync lists the folders, pages through SyncFolderItems for the ids
 * that changed, then reads those ids with GetItem. Each master and its modified occurrences become
 * one resource keyed by the Exchange item id. Saving runs the other way: ExConvert plans what
 * differs from the stored copy, the master is created or updated, single occurrences are updated
 * or deleted, and the master is read back. Every request goes through one EwsClient held for the
 * account's life, and most go through CallAsync, which turns service error codes into messages for
 * the user.
 */
using System.Xml.Linq;
using Calendar.Core.Exchange;
using RedCedar;
using RedCedar.Exchange;

namespace Calendar.Core.Accounts;

/// <summary>An account that talks to Exchange or Office 365 through its mailbox web service.</summary>
public sealed class EwsCalendarAccount(AccountSettings settings, string password,
    HttpMessageHandler? handler = null) : ICalendarAccount
{
    /// <summary>
    /// Passed to ExConvert.Plan as the name of the service the event is being saved to.
    /// </summary>
    public const string Service = "Exchange";

    /// <summary>
    /// Short names for the types and messages XML namespaces, used to build every request and to
    /// read every reply.
    /// </summary>
    internal static readonly XNamespace T = EwsClient.Types;
    /// <summary>
    /// Message-level elements such as GetFolder, ResponseCode and SyncState live in this namespace.
    /// </summary>
    internal static readonly XNamespace M = EwsClient.Messages;
    /// <summary>
    /// Built once when the account object is created. NormalizeUrl throws an AppException for an
    /// empty or unusable address, so a bad ServerUrl fails the constructor.
    /// </summary>
    private readonly EwsClient _ews = new(NormalizeUrl(settings.ServerUrl), settings.UserName, password, CalendarApp.Identity, handler);
    /// <summary>
    /// Invariant English month names, used both to read and to write the Month element of yearly
    /// repeats. January sits at index 0, so ParseRecurrence adds one and RecurrenceXml subtracts
    /// one.
    /// </summary>
    private static readonly string[] Months = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;

    /// <summary>
    /// Holds the settings the account was built with, including ServerUrl and UserName.
    /// </summary>
    public AccountSettings Settings { get; } = settings;
    /// <summary>
    /// Exchange accounts always let the app make new calendars, through CreateCalendarAsync.
    /// </summary>
    public bool CanCreateCalendars => true;

    /// <summary>
    /// Kept on the account so the app can check an address typed by the user before building an
    /// account.
    /// </summary>
    public static Uri NormalizeUrl(string text) => EwsClient.NormalizeUrl(text);
    /// <summary>
    /// Proposes a service address from an e-mail address; an empty result means no domain could be
    /// taken from it.
    /// </summary>
    public static string GuessUrl(string address) => EwsClient.GuessUrl(address);

    /// <summary>Every folder that can hold an appointment, skipping the Deleted Items folder and
    /// everything filed under it.</summary>
    private async Task<List<EwsFolder>> ListCalendarsAsync(CancellationToken ct)
    {
        // Item errors don't throw here, so a mailbox without one of the two folders still lists
        // its calendars. The reply holds one response message per requested id, in request order.
        var reply = await CallAsync(new XElement(M + "GetFolder",
            new XElement(M + "FolderShape", new XElement(T + "BaseShape", "IdOnly")),
            new XElement(M + "FolderIds",
                new XElement(T + "DistinguishedFolderId", new XAttribute("Id", "calendar")),
                new XElement(T + "DistinguishedFolderId", new XAttribute("Id", "deleteditems")))), ct, throwOnItemError: false);
        // A failed response gives null instead of being dropped, so each id keeps its place in the
        // list.
        var folderIds = reply.Descendants(M + "GetFolderResponseMessage")
            .Select(r => r.Attribute("ResponseClass")?.Value == "Success"
                ? r.Descendants(T + "FolderId").FirstOrDefault()?.Attribute("Id")?.Value : null).ToList();
        // Index 0 is the default calendar and index 1 is Deleted Items, matching the order of the
        // request.
        string? defaultId = folderIds.ElementAtOrDefault(0), deletedId = folderIds.ElementAtOrDefault(1);

        // A deep FindFolder from the mailbox root reaches calendars nested under any folder. The
        // extra properties give each folder's parent for the Deleted Items walk, its class, and
        // whether the user may add items. A folder without a FolderClass still counts as a
        // calendar when its element is CalendarFolder. A folder counts as writable unless
        // CreateContents is exactly "false". Folders without an id are dropped.
        var all = (await CallAsync(new XElement(M + "FindFolder",
            new XAttribute("Traversal", "Deep"),
            new XElement(M + "FolderShape",
                new XElement(T + "BaseShape", "Default"),
                new XElement(T + "AdditionalProperties",
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "folder:ParentFolderId")),
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "folder:FolderClass")),
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "folder:EffectiveRights")))),
            new XElement(M + "ParentFolderIds",
                new XElement(T + "DistinguishedFolderId", new XAttribute("Id", "msgfolderroot")))), ct))
            .Descendants(T + "Folders").Elements().Select(f => new
            {
                Id = f.Element(T + "FolderId")?.Attribute("Id")?.Value ?? "",
                Parent = f.Element(T + "ParentFolderId")?.Attribute("Id")?.Value ?? "",
                Name = f.Element(T + "DisplayName")?.Value ?? "Calendar",
                Class = f.Element(T + "FolderClass")?.Value
                    ?? (f.Name.LocalName == "CalendarFolder" ? "IPF.Appointment" : ""),
                CanWrite = f.Element(T + "EffectiveRights")?.Element(T + "CreateContents")?.Value != "false",
            }).Where(f => f.Id.Length > 0).ToList();

        // A calendar's path is read from its parents: anything that runs through the Deleted
        // Items folder belongs there, and the walk stops after sixteen steps.
        var parents = all.ToDictionary(f => f.Id, f => f.Parent);
        // Walks up from a folder one parent at a time. For example, with folder A under B and B
        // under Deleted Items, the first step finds B and the second step finds Deleted Items, so
        // the result is true. The walk also ends when a parent is not in the list.
        bool IsDeleted(string id)
        {
            for (int i = 0; i < 16 && parents.TryGetValue(id, out var parent); i++)
            {
                if (parent == deletedId) return true;
                id = parent;
            }
            return false;
        }

        // Keeps folders of class IPF.Appointment and its subclasses, such as
        // "IPF.Appointment.Birthday". Deleted folders are filtered out only when the Deleted Items
        // id was found.
        return all
            .Where(f => f.Class == "IPF.Appointment" || f.Class.StartsWith("IPF.Appointment.", StringComparison.Ordinal))
            .Where(f => deletedId == null || (f.Id != deletedId && !IsDeleted(f.Id)))
            .Select(f => new EwsFolder(f.Id, f.Name, !f.CanWrite, f.Id == defaultId))
            .ToList();
    }

    /// <summary>
    /// Signing in is checked by listing the calendars. Any sign-in or network error propagates, and
    /// the count of calendars found is returned.
    /// </summary>
    public async Task<int> VerifyAsync(CancellationToken ct) => (await ListCalendarsAsync(ct)).Count;

    /// <summary>
    /// Rebuilds the account's calendar list from the server. It syncs each calendar's events one
    /// after another, then sets data.Calendars and LastSyncUtc only once every calendar has
    /// finished.
    /// </summary>
    public async Task SyncAsync(AccountData data, CancellationToken ct)
    {
        var folders = await ListCalendarsAsync(ct);
        // Existing entries are matched by folder id, so colour, local name and stored events carry
        // over between syncs.
        var byId = data.Calendars.ToDictionary(c => c.Id, StringComparer.Ordinal);
        var next = new List<CalendarInfo>();
        int index = 0;
        // Sorting on IsDefault in descending order puts the default calendar first, so it gets
        // Order 0 and, when new, the first colour.
        foreach (var folder in folders.OrderByDescending(r => r.IsDefault))
        {
            // A folder seen for the first time gets a colour picked by its position in this sync.
            if (!byId.TryGetValue(folder.Id, out var cal))
                cal = new CalendarInfo { Id = folder.Id, Color = CalendarColors.ForIndex(index) };
            // A name the user set locally, marked by LocalAppearance, is kept; otherwise the
            // server's folder name wins.
            if (!cal.LocalAppearance) cal.Name = folder.Name;
            cal.ReadOnly = folder.ReadOnly; cal.IsDefault = folder.IsDefault; cal.Order = index++;

            await SyncEventsAsync(cal, ct);
            next.Add(cal);
        }
        // Calendars whose folders no longer exist on the server are left out of the new list and
        // so disappear.
        data.Calendars = next;
        data.LastSyncUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Brings one calendar's stored resources up to date. CTag holds the Exchange sync state from
    /// the last run. Resources are keyed by Href, which for this account is the Exchange item id of
    /// a master or single item.
    /// </summary>
    private async Task SyncEventsAsync(CalendarInfo calendar, CancellationToken ct)
    {
        string? state = calendar.CTag;
        var resources = calendar.Resources.ToDictionary(r => r.Href, StringComparer.Ordinal);
        // Without a sync state the server sends every item again, so the old copies are cleared
        // and the result is rebuilt from scratch.
        if (state is null) resources.Clear();
        // Collects ids created or updated across all pages so each is read only once, after paging
        // ends.
        var changed = new HashSet<string>(StringComparer.Ordinal);

        // At most 200 pages of up to 512 changes are read in one run. The state saved after the
        // last page lets the next sync carry on.
        for (int page = 0; page < 200; page++)
        {
            // The SyncState element is left out when there is no state, which asks for a full
            // sync. XElement skips the null child.
            var body = new XElement(M + "SyncFolderItems",
                new XElement(M + "ItemShape", new XElement(T + "BaseShape", "IdOnly")),
                new XElement(M + "SyncFolderId", new XElement(T + "FolderId", new XAttribute("Id", calendar.Id))),
                state is null ? null : new XElement(M + "SyncState", state),
                new XElement(M + "MaxChangesReturned", 512));
            XElement reply;
            // Calls the client directly rather than CallAsync, so the raw Exchange code can be
            // checked before it is turned into a user message.
            try { reply = await _ews.CallAsync(body, ct, true); }
            catch (EwsException ex) when (ex.Code is ("ErrorInvalidSyncStateData" or "ErrorInvalidSyncStateDataValue") && state is not null)
            {
                // A rejected sync state restarts the whole sync without one, dropping everything
                // gathered so far. The state is then null, so this can happen at most once per
                // run.
                state = null; resources.Clear(); changed.Clear(); continue;
            }
            catch (EwsException ex) { throw Translate(ex); }

            // A change whose ItemId can't be found is skipped. A Delete removes the item from both
            // the stored copies and the ids still to be read.
            foreach (var change in reply.Descendants(M + "Changes").Elements())
            {
                var id = change.Descendants(T + "ItemId").FirstOrDefault()?.Attribute("Id")?.Value;
                if (id is null) continue;
                if (change.Name == T + "Delete") { resources.Remove(id); changed.Remove(id); }
                else if (change.Name == T + "Create" || change.Name == T + "Update") changed.Add(id);
            }
            // A reply without a SyncState keeps the previous one.
            state = reply.Descendants(M + "SyncState").FirstOrDefault()?.Value ?? state;
            // Paging stops unless the server says explicitly that more changes remain. A missing
            // flag also ends the loop.
            if (reply.Descendants(M + "IncludesLastItemInRange").FirstOrDefault()?.Value != "false") break;
        }

        if (changed.Count > 0)
        {
            // Items that ReadResourcesAsync couldn't read keep their old stored copy, since only
            // returned resources overwrite entries.
            foreach (var saved in await ReadResourcesAsync(changed.ToList(), ct))
                resources[saved.Href] = new StoredResource { Href = saved.Href, ETag = saved.ETag, Ics = saved.Ics };
            // Changed items whose content came back empty are dropped.
            foreach (var id in changed.Where(id => resources.TryGetValue(id, out var r) && r.Ics.Length == 0).ToList())
                resources.Remove(id);
        }
        // The new state is saved together with the resources it describes.
        calendar.Resources = [.. resources.Values];
        calendar.CTag = state;
    }

    /// <summary>
    /// Reads items by id and turns each master or single item into one stored resource, with its
    /// href, an etag and iCalendar text.
    /// </summary>
    private async Task<List<SavedResource>> ReadResourcesAsync(IReadOnlyList<string> ids, CancellationToken ct)
    {
        // Occurrences and exceptions among the ids are read here too, but skipped below.
        var items = await GetItemsAsync(ids.Select(id => new XElement(T + "ItemId", new XAttribute("Id", id))), ct);

        // Modified occurrences are listed on the master by id only, so they are read back as well.
        var needed = items.SelectMany(i => i.Modified).Select(m => m.Id).Distinct().ToList();
        // One more GetItem round, made only when some master lists modified occurrences. Its
        // results are keyed by item id for lookup below.
        var exceptions = needed.Count == 0
            ? new Dictionary<string, EwsItem>()
            : (await GetItemsAsync(needed.Select(id => new XElement(T + "ItemId", new XAttribute("Id", id))), ct))
                .ToDictionary(e => e.Event.Id, StringComparer.Ordinal);

        var results = new List<SavedResource>();
        foreach (var (evt, modified, deleted) in items)
        {
            // Occurrences and exceptions are carried inside their master's resource rather than
            // stored alone.
            if (evt.Type is ExItemType.Occurrence or ExItemType.Exception) continue;
            var expanded = modified.Select(m =>
            {
                // If an exception couldn't be read, a bare copy with the master's subject, zone
                // and all-day flag stands in for it.
                var known = exceptions.TryGetValue(m.Id, out var found) ? found.Event
                    : new ExEvent { Id = m.Id, Subject = evt.Subject, Zone = evt.Zone, IsAllDay = evt.IsAllDay };
                known.Type = ExItemType.Exception;
                // The original start from the master's listing fills in when the exception's own
                // reply lacked one.
                known.OriginalStartUtc ??= m.Start;
                return known;
            }).ToList();

            // Dates listed as deleted occurrences go into the resource alongside the master and
            // its exceptions.
            var resource = ExConvert.ToResource(evt.Id, evt, expanded, null, null, deleted);
            // The etag is the master's change key followed by each exception's, joined with
            // colons. For example, keys A, B and C give "A:B:C", so a change to any exception
            // changes the etag.
            var etag = string.Join(':', new[] { evt.ChangeKey }.Concat(expanded.Select(i => i.ChangeKey)));
            results.Add(new SavedResource(evt.Id, etag, resource.Serialize()));
        }
        return results;
    }

    /// <summary>GetItem over the wanted ids, fifty at a time, in the order parsed from each reply.</summary>
    private async Task<List<EwsItem>> GetItemsAsync(IEnumerable<XElement> itemIds, CancellationToken ct)
    {
        // Failed items are left out, so the result can hold fewer entries than there were ids.
        var result = new List<EwsItem>();
        // Ids are sent in batches of at most 50 per request.
        foreach (var chunk in itemIds.Chunk(50))
        {
            // AllProperties with a text body, plus the original start, which the base shape does
            // not include. Item errors are handled per message below rather than failing the whole
            // batch.
            var reply = await CallAsync(new XElement(M + "GetItem",
                new XElement(M + "ItemShape",
                    new XElement(T + "BaseShape", "AllProperties"),
                    new XElement(T + "BodyType", "Text"),
                    new XElement(T + "AdditionalProperties",
                        new XElement(T + "FieldURI", new XAttribute("FieldURI", "calendar:OriginalStart")))),
                new XElement(M + "ItemIds", chunk)), ct, throwOnItemError: false);
            foreach (var message in reply.Descendants(M + "GetItemResponseMessage"))
            {
                // A message that failed is logged with its ResponseCode and skipped.
                if (message.Attribute("ResponseClass")?.Value != "Success")
                {
                    System.Diagnostics.Trace.WriteLine($"EWS GetItem: {message.Element(M + "ResponseCode")?.Value}");
                    continue;
                }
                // Only calendar items that sit directly under a message's Items element are taken.
                foreach (var item in message.Descendants(T + "CalendarItem").Where(c => c.Parent?.Name == M + "Items"))
                    result.Add(ParseItem(item));
            }
        }
        return result;
    }

    /// <summary>
    /// A placeholder href until the first save. PutAsync then returns the Exchange item id as the
    /// real href.
    /// </summary>
    public string NewHref(CalendarInfo calendar, string uid) => "new:" + uid;

    /// <summary>
    /// Saves one event and returns its stored form as read back from the server.
    /// </summary>
    public async Task<SavedResource> PutAsync(CalendarInfo calendar, string href, string ics, string? etag, bool isNew, CancellationToken ct)
    {
        // Both the wanted text and the stored copy are parsed, so ExConvert.Plan can compare them
        // field by field and occurrence by occurrence.
        var desired = EventResource.Parse(href, null, ics);
        // With no stored copy for this href, saved stays null and the event is created as new
        // below.
        var saved = isNew ? null
            : calendar.Resources.FirstOrDefault(r => r.Href == href) is { } stored ? EventResource.Parse(href, stored.ETag, stored.Ics) : null;
        var plan = ExConvert.Plan(saved, desired, Service);
        // The yearly patterns written by RecurrenceXml carry no interval, so a repeat every few
        // years is refused before anything is sent.
        if (plan.Master.Recurrence is { Interval: > 1, Pattern: ExPattern.AbsoluteYearly or ExPattern.RelativeYearly })
            throw new AppException("Exchange can't repeat an event every few years. Choose a simpler repeat.");
        var masterChanges = plan.MasterChanges;
        // When a series' times change, its recurrence is sent again along with them.
        if (plan.Master.Recurrence is not null && masterChanges.HasFlag(ExFields.Times)) masterChanges |= ExFields.Recurrence;

        string? masterId;
        // Invitations are never sent when creating, and the new item goes into this calendar's
        // folder.
        if (isNew || saved is null)
        {
            var reply = await CallAsync(new XElement(M + "CreateItem",
                new XAttribute("SendMeetingInvitations", "SendToNone"),
                new XElement(M + "SavedItemFolderId", new XElement(T + "FolderId", new XAttribute("Id", calendar.Id))),
                new XElement(M + "Items", ItemXml(plan.Master))), ct);
            // The first ItemId in the reply becomes the master id and the href of the returned
            // resource.
            masterId = reply.Descendants(T + "ItemId").FirstOrDefault()?.Attribute("Id")?.Value
                ?? throw new AppException("Exchange didn't say where it saved the event.");
        }
        else
        {
            masterId = href;
            // A master with no changed fields is not touched; only its occurrences may change.
            if (masterChanges != 0)
                await UpdateAsync(new XElement(T + "ItemId", new XAttribute("Id", masterId)), plan.Master, masterChanges, ct);
        }

        // Changed occurrences come after the master, so the series they belong to already exists.
        foreach (var change in plan.Changes)
        {
            // An occurrence without a known id is looked up by its original start. If none is
            // found, the change is skipped.
            var itemId = change.KnownId ?? await FindInstanceAsync(calendar, plan.Master, change.OriginalStartUtc, ct);
            if (itemId is not null) await UpdateAsync(new XElement(T + "ItemId", new XAttribute("Id", itemId)), change.Event, change.Changes, ct);
        }
        // Occurrences removed from the series are deleted the same way, and only when an id is
        // known or found.
        foreach (var del in plan.Deletes)
        {
            var itemId = del.KnownId ?? await FindInstanceAsync(calendar, plan.Master, del.OriginalStartUtc, ct);
            if (itemId is not null) await DeleteItemAsync(itemId, ct);
        }

        // Reading the master back gives the server's change keys and exceptions, so the stored
        // copy and etag match the server.
        var after = await ReadResourcesAsync([masterId], ct);
        return after.FirstOrDefault() ?? throw new AppException("Exchange saved the event but couldn't read it back.");
    }

    /// <summary>Finds the instance of a series that starts at a given instant, looking it up in a
    /// calendar view around that time.</summary>
    private async Task<string?> FindInstanceAsync(CalendarInfo calendar, ExEvent series, DateTime originalStartUtc, CancellationToken ct)
    {
        // Looks in a calendar view from one day before to two days after the original start, which
        // covers zone shifts and all-day items. The view returns at most 200 entries.
        var reply = await CallAsync(new XElement(M + "FindItem",
            new XAttribute("Traversal", "Shallow"),
            new XElement(M + "ItemShape",
                new XElement(T + "BaseShape", "IdOnly"),
                new XElement(T + "AdditionalProperties",
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "calendar:Start")),
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "calendar:UID")),
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "calendar:CalendarItemType")))),
            new XElement(M + "CalendarView",
                new XAttribute("MaxEntriesReturned", 200),
                new XAttribute("StartDate", Iso(originalStartUtc.AddDays(-1))),
                new XAttribute("EndDate", Iso(originalStartUtc.AddDays(2)))),
            new XElement(M + "ParentFolderIds", new XElement(T + "FolderId", new XAttribute("Id", calendar.Id)))), ct);
        // All-day instances may be stored at the start of the day in another zone, so up to 14
        // hours of difference is allowed. Timed instances must be within one minute.
        var tolerance = series.IsAllDay ? TimeSpan.FromHours(14) : TimeSpan.FromMinutes(1);
        // Only occurrences and exceptions count. When the series has a UID, theirs must match. The
        // candidate nearest the original start wins: for a 09:00 start, an instance at 09:00 beats
        // one at 09:01.
        var match = reply.Descendants(T + "CalendarItem")
            .Where(c => c.Element(T + "CalendarItemType")?.Value is "Occurrence" or "Exception")
            .Where(c => string.IsNullOrEmpty(series.Uid) || c.Element(T + "UID")?.Value == series.Uid)
            .Select(c => (Id: c.Element(T + "ItemId")?.Attribute("Id")?.Value, Start: Utc(c.Element(T + "Start")?.Value)))
            .Where(x => x.Id is not null && x.Start is not null && (x.Start.Value - originalStartUtc).Duration() <= tolerance)
            .OrderBy(x => (x.Start!.Value - originalStartUtc).Duration()).Select(x => x.Id).FirstOrDefault();
        // A miss is logged and returns null, so callers skip that change.
        if (match is null) System.Diagnostics.Trace.WriteLine($"EWS: no instance of {series.Uid} at {originalStartUtc:O}");
        return match;
    }

    /// <summary>
    /// Sends only the fields flagged in fields, each as a SetItemField for the given item id.
    /// </summary>
    private async Task UpdateAsync(XElement itemId, ExEvent e, ExFields fields, CancellationToken ct)
    {
        var updates = new List<XElement>();
        // Each update names the field and carries a CalendarItem holding the new value.
        void Field(string field, params object?[] values) => updates.Add(new XElement(T + "SetItemField", new XElement(T + "FieldURI", new XAttribute("FieldURI", field)), new XElement(T + "CalendarItem", values)));

        if (fields.HasFlag(ExFields.Subject)) Field("item:Subject", new XElement(T + "Subject", e.Subject));
        if (fields.HasFlag(ExFields.Body)) Field("item:Body", new XElement(T + "Body", new XAttribute("BodyType", "Text"), e.Body));
        // Minutes are sent only when the reminder is on; otherwise only the flag is cleared.
        if (fields.HasFlag(ExFields.Reminder))
        {
            Field("item:ReminderIsSet", new XElement(T + "ReminderIsSet", e.ReminderOn ? "true" : "false"));
            if (e.ReminderOn) Field("item:ReminderMinutesBeforeStart", new XElement(T + "ReminderMinutesBeforeStart", e.ReminderMinutes));
        }
        // Both time zones go with the times, so Exchange reads Start and End in the event's zone.
        if (fields.HasFlag(ExFields.Times))
        {
            Field("calendar:StartTimeZone", new XElement(T + "StartTimeZone", new XAttribute("Id", ExConvert.WindowsId(e.Zone))));
            Field("calendar:EndTimeZone", new XElement(T + "EndTimeZone", new XAttribute("Id", ExConvert.WindowsId(e.Zone))));
            Field("calendar:Start", new XElement(T + "Start", Iso(e.StartUtc)));
            Field("calendar:End", new XElement(T + "End", Iso(e.EndUtc)));
            Field("calendar:IsAllDayEvent", new XElement(T + "IsAllDayEvent", e.IsAllDay ? "true" : "false"));
        }
        if (fields.HasFlag(ExFields.ShowAs)) Field("calendar:LegacyFreeBusyStatus", new XElement(T + "LegacyFreeBusyStatus", FreeBusy(e.ShowAs)));
        if (fields.HasFlag(ExFields.Location)) Field("calendar:Location", new XElement(T + "Location", e.Location));
        // A series turned into a single event has its recurrence removed with DeleteItemField.
        if (fields.HasFlag(ExFields.Recurrence))
        {
            if (e.Recurrence is { } rule) Field("calendar:Recurrence", RecurrenceXml(rule));
            else updates.Add(new XElement(T + "DeleteItemField", new XElement(T + "FieldURI", new XAttribute("FieldURI", "calendar:Recurrence"))));
        }
        // No flagged fields means no request at all.
        if (updates.Count == 0) return;

        // AlwaysOverwrite saves over whatever is on the server, and no invitations or
        // cancellations are sent.
        await CallAsync(new XElement(M + "UpdateItem",
            new XAttribute("ConflictResolution", "AlwaysOverwrite"),
            new XAttribute("SendMeetingInvitationsOrCancellations", "SendToNone"),
            new XElement(M + "ItemChanges", new XElement(T + "ItemChange", itemId, new XElement(T + "Updates", updates)))), ct);
    }

    /// <summary>
    /// The href is the Exchange item id.
    /// </summary>
    public Task DeleteAsync(CalendarInfo calendar, string href, string? etag, CancellationToken ct) => DeleteItemAsync(href, ct);

    /// <summary>
    /// Deletes by moving the item to Deleted Items without sending cancellations. For a master,
    /// every occurrence goes with it.
    /// </summary>
    private async Task DeleteItemAsync(string id, CancellationToken ct)
    {
        try
        {
            // A not-found error, which CallAsync has already turned into an AppException with
            // IsNotFound, is caught below.
            await CallAsync(new XElement(M + "DeleteItem",
                new XAttribute("DeleteType", "MoveToDeletedItems"),
                new XAttribute("SendMeetingCancellations", "SendToNone"),
                new XAttribute("AffectedTaskOccurrences", "AllOccurrences"),
                new XElement(M + "ItemIds", new XElement(T + "ItemId", new XAttribute("Id", id)))), ct);
        }
        catch (AppException ex) when (ex.IsNotFound) { } // already gone — that's what we asked for
    }

    /// <summary>
    /// New calendars are made as subfolders of the default calendar. The colour is kept only on the
    /// returned CalendarInfo.
    /// </summary>
    public async Task<CalendarInfo> CreateCalendarAsync(string name, string color, CancellationToken ct)
    {
        var reply = await CallAsync(new XElement(M + "CreateFolder",
            new XElement(M + "ParentFolderId", new XElement(T + "DistinguishedFolderId", new XAttribute("Id", "calendar"))),
            new XElement(M + "Folders", new XElement(T + "CalendarFolder", new XElement(T + "DisplayName", name)))), ct);
        // The id of the new folder comes from the first FolderId in the reply.
        var id = reply.Descendants(T + "FolderId").FirstOrDefault()?.Attribute("Id")?.Value
            ?? throw new AppException("Exchange didn't make the calendar.");
        return new CalendarInfo { Id = id, Name = name, Color = color };
    }

    /// <summary>
    /// Only the name is stored on the server; colour is a local setting.
    /// </summary>
    public async Task UpdateCalendarAsync(CalendarInfo calendar, string name, string color, CancellationToken ct)
    {
        // An unchanged name sends no request.
        if (name == calendar.Name) return;
        await CallAsync(new XElement(M + "UpdateFolder", new XElement(M + "FolderChanges",
            new XElement(T + "FolderChange", new XElement(T + "FolderId", new XAttribute("Id", calendar.Id)),
                new XElement(T + "Updates", new XElement(T + "SetFolderField",
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "folder:DisplayName")),
                    new XElement(T + "CalendarFolder", new XElement(T + "DisplayName", name))))))), ct);
    }

    /// <summary>
    /// Moves the folder to Deleted Items. ListCalendarsAsync hides folders there, so it drops out
    /// at the next sync.
    /// </summary>
    public async Task DeleteCalendarAsync(CalendarInfo calendar, CancellationToken ct)
    {
        // The default flag is set by SyncAsync from the GetFolder lookup.
        if (calendar.IsDefault) throw new AppException("This is the account's main calendar, which Exchange doesn't let you delete.");
        await CallAsync(new XElement(M + "DeleteFolder", new XAttribute("DeleteType", "MoveToDeletedItems"),
            new XElement(M + "FolderIds", new XElement(T + "FolderId", new XAttribute("Id", calendar.Id)))), ct);
    }

    /* ---------- parsing replies ---------- */

    private static EwsItem ParseItem(XElement c)
    {
        // The item's start time zone decides; the older time zone id and then the local zone
        // are the fallbacks.
        var zone = ExConvert.FindZone(c.Element(T + "StartTimeZone")?.Attribute("Id")?.Value)
            ?? ExConvert.FindZone(c.Element(T + "StartTimeZoneId")?.Value) ?? TimeZoneInfo.Local;
        // All-day is true only when the element says exactly "true".
        bool allDay = c.Element(T + "IsAllDayEvent")?.Value == "true";
        // A missing start falls back to the current time, and a missing end falls back to the
        // start.
        var startUtc = Utc(c.Element(T + "Start")?.Value) ?? DateTime.UtcNow;
        var endUtc = Utc(c.Element(T + "End")?.Value) ?? startUtc;
        // Start and End hold wall-clock time in the item's zone with kind Unspecified. For
        // example, 09:00 UTC in a zone at +02:00 becomes 11:00. All-day items use ExConvert.DayOf
        // instead. A reminder time that can't be parsed counts as 15 minutes, and an unknown
        // free/busy status counts as "busy".
        var evt = new ExEvent
        {
            Id = c.Element(T + "ItemId")?.Attribute("Id")?.Value ?? "",
            ChangeKey = c.Element(T + "ItemId")?.Attribute("ChangeKey")?.Value,
            Uid = c.Element(T + "UID")?.Value,
            Type = c.Element(T + "CalendarItemType")?.Value switch
            {
                "RecurringMaster" => ExItemType.Master,
                "Occurrence" => ExItemType.Occurrence,
                "Exception" => ExItemType.Exception,
                _ => ExItemType.Single,
            },
            Subject = c.Element(T + "Subject")?.Value ?? "",
            Body = c.Element(T + "Body")?.Value ?? "",
            Location = c.Element(T + "Location")?.Value ?? "",
            IsAllDay = allDay,
            Zone = zone,
            Start = DateTime.SpecifyKind(allDay ? ExConvert.DayOf(startUtc, zone) : TimeZoneInfo.ConvertTimeFromUtc(startUtc, zone), DateTimeKind.Unspecified),
            End = DateTime.SpecifyKind(allDay ? ExConvert.DayOf(endUtc, zone) : TimeZoneInfo.ConvertTimeFromUtc(endUtc, zone), DateTimeKind.Unspecified),
            ReminderOn = c.Element(T + "ReminderIsSet")?.Value == "true",
            ReminderMinutes = int.TryParse(c.Element(T + "ReminderMinutesBeforeStart")?.Value, System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : 15,
            ShowAs = c.Element(T + "LegacyFreeBusyStatus")?.Value switch
            {
                "Free" => "free", "Tentative" => "tentative", "OOF" => "oof", "WorkingElsewhere" => "workingElsewhere",
                _ => "busy",
            },
            OriginalStartUtc = Utc(c.Element(T + "OriginalStart")?.Value),
            IsCancelled = c.Element(T + "IsCancelled")?.Value == "true",
            Organizer = c.Element(T + "Organizer")?.Element(T + "Mailbox") is { } o ? Person(o, AttendeeStatus.Accepted, true) : null,
        };
        // A recurrence that ParseRecurrence can't read leaves the event without one.
        if (c.Element(T + "Recurrence") is { } recurrence) evt.Recurrence = ParseRecurrence(recurrence);
        // Required attendees come first, then optional ones. The response "Organizer" counts as
        // accepted, and unknown responses count as needing action.
        foreach (var group in new[] { "RequiredAttendees", "OptionalAttendees" })
            foreach (var a in c.Element(T + group)?.Elements(T + "Attendee") ?? [])
                if (a.Element(T + "Mailbox") is { } mailbox)
                    evt.Attendees.Add(Person(mailbox, a.Element(T + "ResponseType")?.Value switch
                    {
                        "Accept" or "Organizer" => AttendeeStatus.Accepted,
                        "Decline" => AttendeeStatus.Declined,
                        "Tentative" => AttendeeStatus.Tentative,
                        _ => AttendeeStatus.NeedsAction,
                    }, false));

        // Modified occurrences lacking an id or an original start are dropped.
        var modified = c.Element(T + "ModifiedOccurrences")?.Elements(T + "Occurrence")
            .Select(o => (Id: o.Element(T + "ItemId")?.Attribute("Id")?.Value, Start: Utc(o.Element(T + "OriginalStart")?.Value)))
            .Where(m => m.Id is not null && m.Start is not null).Select(m => (m.Id!, m.Start!.Value)).ToList() ?? [];
        // Deleted occurrences whose start can't be parsed are dropped by OfType.
        var deleted = c.Element(T + "DeletedOccurrences")?.Elements(T + "DeletedOccurrence")
            .Select(d => Utc(d.Element(T + "Start")?.Value)).OfType<DateTime>().ToList() ?? [];
        return new EwsItem(evt, modified, deleted);
    }

    /// <summary>
    /// A missing name or address becomes an empty string.
    /// </summary>
    private static Attendee Person(XElement mailbox, AttendeeStatus status, bool organizer) =>
        new(mailbox.Element(T + "Name")?.Value ?? "",
            mailbox.Element(T + "EmailAddress")?.Value ?? "", status, organizer);

    /// <summary>
    /// Reads an Exchange Recurrence element. It returns null when the pattern or range is missing
    /// or of an unknown kind.
    /// </summary>
    internal static ExRecurrence? ParseRecurrence(XElement rec)
    {
        // The pattern is the first child whose name ends in "Recurrence" and is not one of the
        // three range elements.
        var element = rec.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith("Recurrence", StringComparison.Ordinal)
            && e.Name.LocalName is not ("NoEndRecurrence" or "EndDateRecurrence" or "NumberedRecurrence"));
        var range = rec.Elements().FirstOrDefault(e => e.Name.LocalName is "NoEndRecurrence" or "EndDateRecurrence" or "NumberedRecurrence");
        if (element is null || range is null) return null;

        var pattern = element.Name.LocalName switch
        {
            "DailyRecurrence" => ExPattern.Daily,
            "WeeklyRecurrence" => ExPattern.Weekly,
            "AbsoluteMonthlyRecurrence" => ExPattern.AbsoluteMonthly,
            "RelativeMonthlyRecurrence" => ExPattern.RelativeMonthly,
            "AbsoluteYearlyRecurrence" => ExPattern.AbsoluteYearly,
            "RelativeYearlyRecurrence" => ExPattern.RelativeYearly,
            _ => (ExPattern?)null,
        };
        if (pattern is null) return null;

        // Day groups expand. "Weekday" gives Monday to Friday and "Day" gives all seven days.
        // Names that are not days are dropped, and Distinct removes repeats.
        var days = (element.Element(T + "DaysOfWeek")?.Value ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany<string, DayOfWeek>(d => d switch
            {
                "Day" => Enum.GetValues<DayOfWeek>(),
                "Weekday" => [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday],
                "WeekendDay" => [DayOfWeek.Saturday, DayOfWeek.Sunday],
                _ => Enum.TryParse<DayOfWeek>(d, out var day) ? [day] : [],
            }).Distinct().ToList();

        // Interval is at least 1. For example, "March" gives Month 3. Count is set only for a
        // numbered range and EndDate only for an end-date range. A missing start date becomes
        // today.
        return new ExRecurrence
        {
            Pattern = pattern.Value,
            Interval = Math.Max(1, int.TryParse(element.Element(T + "Interval")?.Value, System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : 1),
            Days = days,
            DayOfMonth = int.TryParse(element.Element(T + "DayOfMonth")?.Value, System.Globalization.CultureInfo.InvariantCulture, out var dom) ? dom : 0,
            Month = Array.IndexOf(Months, element.Element(T + "Month")?.Value ?? "") + 1,
            Index = element.Element(T + "DayOfWeekIndex")?.Value switch
            {
                "Second" => ExWeekIndex.Second, "Third" => ExWeekIndex.Third, "Fourth" => ExWeekIndex.Fourth, "Last" => ExWeekIndex.Last,
                _ => ExWeekIndex.First,
            },
            FirstDayOfWeek = Enum.TryParse<DayOfWeek>(element.Element(T + "FirstDayOfWeek")?.Value, out var w) ? w : DayOfWeek.Sunday,
            StartDate = Date(range.Element(T + "StartDate")?.Value) ?? DateOnly.FromDateTime(DateTime.Today),
            EndDate = range.Name.LocalName == "EndDateRecurrence" ? Date(range.Element(T + "EndDate")?.Value) : null,
            Count = range.Name.LocalName == "NumberedRecurrence" && int.TryParse(range.Element(T + "NumberOfOccurrences")?.Value, System.Globalization.CultureInfo.InvariantCulture, out var count) ? count : null,
        };
    }

    /// <summary>
    /// Only the first ten characters are read as yyyy-MM-dd, so any zone suffix after the date is
    /// ignored. Shorter text gives null.
    /// </summary>
    private static DateOnly? Date(string? text) =>
        text is { Length: >= 10 } && DateOnly.TryParseExact(text[..10], "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Builds a full calendar item for CreateItem. XElement skips null children, so reminder
    /// minutes and recurrence simply vanish when not set.
    /// </summary>
    internal static XElement ItemXml(ExEvent e)
    {
        // The same Windows zone id is written for both start and end.
        string zone = ExConvert.WindowsId(e.Zone);
        return new XElement(T + "CalendarItem",
            new XElement(T + "Subject", e.Subject),
            new XElement(T + "Body", new XAttribute("BodyType", "Text"), e.Body),
            new XElement(T + "ReminderIsSet", e.ReminderOn ? "true" : "false"),
            e.ReminderOn ? new XElement(T + "ReminderMinutesBeforeStart", e.ReminderMinutes) : null,
            new XElement(T + "Start", Iso(e.StartUtc)),
            new XElement(T + "End", Iso(e.EndUtc)),
            new XElement(T + "IsAllDayEvent", e.IsAllDay ? "true" : "false"),
            new XElement(T + "LegacyFreeBusyStatus", FreeBusy(e.ShowAs)),
            new XElement(T + "Location", e.Location),
            e.Recurrence is { } r ? RecurrenceXml(r) : null,
            new XElement(T + "StartTimeZone", new XAttribute("Id", zone)),
            new XElement(T + "EndTimeZone", new XAttribute("Id", zone)));
    }

    /// <summary>
    /// Writes the pattern followed by the range. Each pattern takes only the parts it uses.
    /// </summary>
    private static XElement RecurrenceXml(ExRecurrence r)
    {
        var days = new XElement(T + "DaysOfWeek", string.Join(' ', r.Days.Select(d => d.ToString())));
        // First to Fourth are written by their enum names, and Last is written explicitly.
        var index = new XElement(T + "DayOfWeekIndex", r.Index == ExWeekIndex.Last ? "Last" : r.Index.ToString());
        // Month is clamped to 1–12 before indexing, so 0 or 13 still gives a valid name.
        var month = new XElement(T + "Month", Months[Math.Clamp(r.Month, 1, 12) - 1]);
        var interval = new XElement(T + "Interval", r.Interval);
        var element = r.Pattern switch
        {
            ExPattern.Daily => new XElement(T + "DailyRecurrence", interval),
            ExPattern.Weekly => new XElement(T + "WeeklyRecurrence", interval, days, new XElement(T + "FirstDayOfWeek", r.FirstDayOfWeek.ToString())),
            ExPattern.AbsoluteMonthly => new XElement(T + "AbsoluteMonthlyRecurrence", interval, new XElement(T + "DayOfMonth", r.DayOfMonth)),
            ExPattern.RelativeMonthly => new XElement(T + "RelativeMonthlyRecurrence", interval, days, index),
            ExPattern.AbsoluteYearly => new XElement(T + "AbsoluteYearlyRecurrence", new XElement(T + "DayOfMonth", r.DayOfMonth), month),
            _ => new XElement(T + "RelativeYearlyRecurrence", days, index, month),
        };
        var start = new XElement(T + "StartDate", r.StartDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // A positive count wins over an end date, and with neither the series has no end.
        var range = r.Count is > 0 ? new XElement(T + "NumberedRecurrence", start, new XElement(T + "NumberOfOccurrences", r.Count))
            : r.EndDate is { } end ? new XElement(T + "EndDateRecurrence", start, new XElement(T + "EndDate", end.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)))
            : new XElement(T + "NoEndRecurrence", start);
        return new XElement(T + "Recurrence", element, range);
    }

    /// <summary>
    /// Matches case-insensitively and sends anything unknown as Busy. ParseItem maps the same names
    /// back.
    /// </summary>
    private static string FreeBusy(string showAs) => showAs.ToLowerInvariant() switch
    {
        "free" => "Free", "tentative" => "Tentative", "oof" => "OOF", "workingelsewhere" => "WorkingElsewhere", _ => "Busy",
    };

    /// <summary>
    /// Text with no offset is taken as UTC, and an offset is converted. For example, 09:00 at
    /// +02:00 becomes 07:00 UTC. Text that can't be parsed gives null.
    /// </summary>
    private static DateTime? Utc(string? text) =>
        DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;

    /// <summary>
    /// Formats the value as given and appends Z without converting, so callers must pass UTC.
    /// </summary>
    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The SOAP envelope for a body.</summary>
    internal static string Envelope(XElement body) => EwsClient.Envelope(body);

    /// <summary>
    /// By default, any response message with ResponseClass Error throws. Callers that pass false
    /// check each message themselves.
    /// </summary>
    private async Task<XElement> CallAsync(XElement body, CancellationToken ct, bool throwOnItemError = true)
    {
        // Every Exchange error leaves here as an AppException carrying a user-facing message.
        try { return await _ews.CallAsync(body, ct, throwOnItemError); }
        catch (EwsException ex) { throw Translate(ex); }
    }

    /// <summary>Turns a service error into the message shown to the user.</summary>
    private static AppException Translate(EwsException ex) => ex.Code switch
    {
        "ErrorIrresolvableConflict" or "ErrorChangeKeyRequiredForWriteOperations" or "ErrorStaleObject"
            => new AppException("This event was changed on another device. Calendar has refreshed it; make your change again.") { IsConflict = true },
        "ErrorItemNotFound" or "ErrorFolderNotFound"
            => new AppException("Exchange couldn't find this event or calendar. It may have been deleted on another device.") { IsNotFound = true },
        "ErrorAccessDenied" => new AppException("Exchange doesn't allow this account to change that calendar."),
        _ => new AppException(ex.Message, ex),
    };

    /// <summary>
    /// ReadOnly is true when the user can't create items in the folder, and IsDefault marks the
    /// mailbox's main calendar.
    /// </summary>
    private sealed record EwsFolder(string Id, string Name, bool ReadOnly, bool IsDefault);

    /// <summary>A calendar item as Exchange reports it, with every occurrence it has saved resolved.</summary>
    private sealed record EwsItem(
        ExEvent Event,
        IReadOnlyList<(string Id, DateTime Start)> Modified,
        IReadOnlyList<DateTime> Deleted);
}
