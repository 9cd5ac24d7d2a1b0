// Stands in for an Exchange server's web service (EWS, /EWS/Exchange.asmx), for trying and testing
// the Exchange account: a replacement kept in memory that answers the SOAP operations
// EwsCalendarAccount sends. It takes Basic sign-in as --ews-user and --ews-password, by default
// "user" and "password"; anything else is refused with 401.
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Servers;

/// <summary>
/// Answers Exchange SOAP calls posted to /EWS/Exchange.asmx. Map seeds a store with a root folder,
/// Calendar and Deleted Items, and checks one fixed Basic credential. It then handles one request
/// at a time under a lock on that store. Handle picks the operation from the first element inside
/// the SOAP body. Reply then gives each id or item asked about its own response message: a Failure
/// becomes an error in that message, and any other exception becomes a SOAP fault with status 500.
/// Unlike a real Exchange server, which checks each user against its directory, this stub accepts
/// only the single configured user name and password.
/// </summary>
sealed class Ews(Store store)
{
    static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types",
        M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    static readonly string[] Months = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;

    /// <summary>An item error, answered in its response message rather than as a fault.</summary>
    sealed class Failure(string code, string message) : Exception(message) { public string Code => code; }

    public static void Map(WebApplication app)
    {
        string signIn = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{app.Configuration["ews-user"] ?? "user"}:{app.Configuration["ews-password"] ?? "password"}"));
        var store = new Store();
        var root = store.AddFolder("Top of Information Store", "", "IPF.Note", "msgfolderroot");
        store.AddFolder("Calendar", root.Id, distinguished: "calendar");
        store.AddFolder("Deleted Items", root.Id, "IPF.Note", "deleteditems");
        var ews = new Ews(store);
        app.MapPost("/EWS/Exchange.asmx", async (HttpContext http) =>
        {
            if (http.Request.Headers.Authorization != signIn)
            {
                http.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                http.Response.StatusCode = 401;
                return;
            }
            var request = await XDocument.LoadAsync(http.Request.Body, LoadOptions.None, http.RequestAborted);
            // The answer speaks the SOAP version it was asked in.
            XNamespace soap = request.Root!.Name.Namespace;
            XElement reply;
            try { lock (store) reply = ews.Handle(request.Root.Element(soap + "Body")!.Elements().First()); }
            catch (Exception e)
            {
                http.Response.StatusCode = 500;
                reply = new XElement(soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", e.Message));
            }
            http.Response.ContentType = "text/xml; charset=utf-8";
            await http.Response.WriteAsync(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap),
                new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T), new XElement(soap + "Body", reply)).ToString());
        });
    }

    XElement Handle(XElement op) => op.Name.LocalName switch
    {
        "GetFolder" => Reply(op, op.Element(M + "FolderIds")!.Elements(), id => new XElement(M + "Folders", Shape(FolderXml(FolderOf(id)), op.Element(M + "FolderShape")))),
        "FindFolder" => Reply(op, op.Element(M + "ParentFolderIds")!.Elements(), id =>
        {
            var found = Below(FolderOf(id).Id, op.Attribute("Traversal")?.Value == "Deep").Select(f => Shape(FolderXml(f), op.Element(M + "FolderShape"))).ToList();
            return new XElement(M + "RootFolder", new XAttribute("TotalItemsInView", found.Count), new XAttribute("IncludesLastItemInRange", true), new XElement(T + "Folders", found));
        }),
        "CreateFolder" => Reply(op, op.Element(M + "Folders")!.Elements(), f =>
        {
            var folder = store.AddFolder(f.Element(T + "DisplayName")?.Value ?? "", FolderOf(op.Element(M + "ParentFolderId")!.Elements().First()).Id,
                f.Element(T + "FolderClass")?.Value ?? (f.Name.LocalName == "CalendarFolder" ? "IPF.Appointment" : "IPF.Note"));
            return new XElement(M + "Folders", new XElement(f.Name, new XElement(T + "FolderId", new XAttribute("Id", folder.Id))));
        }),
        "UpdateFolder" => Reply(op, op.Descendants(T + "FolderChange"), change =>
        {
            var folder = FolderOf(change.Elements().First());
            // Only a new DisplayName is applied here; a real EWS UpdateFolder also sets the other
            // folder fields it is sent.
            foreach (var name in change.Descendants(T + "SetFolderField").Elements().Elements(T + "DisplayName")) folder.Name = name.Value;
            return new XElement(M + "Folders", FolderXml(folder));
        }),
        // A folder deleted to Deleted Items is moved under it; the client is the one that knows to
        // leave such calendars out.
        "DeleteFolder" => Reply(op, op.Element(M + "FolderIds")!.Elements(), id =>
        {
            var folder = FolderOf(id);
            if (op.Attribute("DeleteType")?.Value == "MoveToDeletedItems") folder.Parent = Distinguished("deleteditems")!.Id;
            else store.Folders.Remove(folder.Id);
            return null;
        }),
        "SyncFolderItems" => Reply(op, [op], _ => Sync(op)),
        "GetItem" => Reply(op, op.Element(M + "ItemIds")!.Elements(), id => new XElement(M + "Items", Shape(ItemXml(ItemOf(id)), op.Element(M + "ItemShape")))),
        "CreateItem" => Reply(op, op.Element(M + "Items")!.Elements(), x =>
        {
            var folder = op.Element(M + "SavedItemFolderId")?.Elements().First() is { } id ? FolderOf(id) : Distinguished("calendar")!;
            return new XElement(M + "Items", new XElement(T + "CalendarItem", IdXml(store.Add(Apply(new Item(), x.Elements()), folder.Id))));
        }),
        "UpdateItem" => Reply(op, op.Element(M + "ItemChanges")!.Elements(), change =>
        {
            var item = ItemOf(change.Element(T + "ItemId")!);
            // Without AlwaysOverwrite, a change made against an older version of the item is refused.
            if (change.Element(T + "ItemId")!.Attribute("ChangeKey")?.Value is { } key && key != item.ChangeKey && op.Attribute("ConflictResolution")?.Value != "AlwaysOverwrite")
                throw new Failure("ErrorIrresolvableConflict", "The change key passed in the request does not match the current change key for the item.");
            store.Edit(item);
            foreach (var update in change.Element(T + "Updates")!.Elements())
                // SetItemField holds the field's URI and then an item holding the new value.
                if (update.Name.LocalName == "SetItemField") Apply(item, update.Elements().Last().Elements());
                else if (update.Element(T + "FieldURI")?.Attribute("FieldURI")?.Value == "calendar:Recurrence") item.Recurrence = null;
            store.Touch(item);
            return new object[] { new XElement(M + "Items", new XElement(T + "CalendarItem", IdXml(item))), new XElement(M + "ConflictResults", new XElement(T + "Count", 0)) };
        }),
        "DeleteItem" => Reply(op, op.Element(M + "ItemIds")!.Elements(), id =>
        {
            // The DeleteType attribute is ignored and the item is always removed from the store.
            // Real EWS moves it to Deleted Items when asked for MoveToDeletedItems.
            store.Delete(ItemOf(id).Id);
            return null;
        }),
        "FindItem" => Reply(op, op.Element(M + "ParentFolderIds")!.Elements(), id =>
        {
            var view = op.Element(M + "CalendarView")!;
            string folder = FolderOf(id).Id;
            var found = store.View(store.Items.Values.Where(i => i.Folder == folder), Store.Utc(view.Attribute("StartDate")!.Value), Store.Utc(view.Attribute("EndDate")!.Value)).ToList();
            int max = (int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue;
            return new XElement(M + "RootFolder", new XAttribute("TotalItemsInView", found.Count), new XAttribute("IncludesLastItemInRange", found.Count <= max),
                new XElement(T + "Items", found.Take(max).Select(i => Shape(ItemXml(i), op.Element(M + "ItemShape")))));
        }),
        _ => throw new InvalidOperationException($"The stand-in does not answer {op.Name.LocalName}."),
    };

    /// <summary>One response message per thing asked about, each a success or its own error.</summary>
    static XElement Reply(XElement op, IEnumerable<XElement> asked, Func<XElement, object?> answer)
    {
        string name = op.Name.LocalName;
        return new XElement(M + (name + "Response"), new XElement(M + "ResponseMessages", asked.Select(x =>
        {
            try { return new XElement(M + (name + "ResponseMessage"), new XAttribute("ResponseClass", "Success"), new XElement(M + "ResponseCode", "NoError"), answer(x)); }
            catch (Failure e)
            {
                return new XElement(M + (name + "ResponseMessage"), new XAttribute("ResponseClass", "Error"), new XElement(M + "MessageText", e.Message),
                    new XElement(M + "ResponseCode", e.Code), new XElement(M + "DescriptiveLinkKey", 0));
            }
        }).ToList()));
    }

    /// <summary>The changes to a folder's items since the sync state given, oldest first, at most
    /// as many as asked for; the new state says how far they go.</summary>
    object Sync(XElement op)
    {
        var folder = FolderOf(op.Element(M + "SyncFolderId")!.Elements().First());
        long since = 0;
        if (op.Element(M + "SyncState")?.Value is { Length: > 0 } state)
        {
            var parts = state.Split(':');
            if (parts.Length != 3 || parts[0] != store.Run || parts[1] != folder.Id || !long.TryParse(parts[2], out since) || since > store.Seq)
                throw new Failure("ErrorInvalidSyncStateData", "Synchronization state data is corrupt or otherwise invalid.");
        }
        var changes = store.Items.Values.Where(i => i.Folder == folder.Id && i.Seq > since)
            .Select(i => (i.Seq, Change: new XElement(T + (i.Created > since ? "Create" : "Update"), new XElement(T + "CalendarItem", IdXml(i)))))
            .Concat(store.Removed.Where(r => r.Folder == folder.Id && r.Seq > since && r.Created <= since)
                .Select(r => (r.Seq, Change: new XElement(T + "Delete", new XElement(T + "ItemId", new XAttribute("Id", r.Id))))))
            .OrderBy(c => c.Seq).ToList();
        var page = changes.Take((int?)op.Element(M + "MaxChangesReturned") ?? 512).ToList();
        long upTo = page.Count < changes.Count ? page[^1].Seq : store.Seq;
        return new object[]
        {
            new XElement(M + "SyncState", $"{store.Run}:{folder.Id}:{upTo}"),
            new XElement(M + "IncludesLastItemInRange", page.Count == changes.Count),
            new XElement(M + "Changes", page.Select(c => c.Change)),
        };
    }

    Folder FolderOf(XElement id) => (id.Name.LocalName == "DistinguishedFolderId" ? Distinguished(id.Attribute("Id")!.Value) : store.Folders.GetValueOrDefault(id.Attribute("Id")!.Value))
        ?? throw new Failure("ErrorFolderNotFound", "The specified folder could not be found in the store.");

    Folder? Distinguished(string name) => store.Folders.Values.FirstOrDefault(f => f.Distinguished == name);

    Item ItemOf(XElement id) => store.Find(id.Attribute("Id")!.Value)
        ?? throw new Failure("ErrorItemNotFound", "The specified object was not found in the store.");

    IEnumerable<Folder> Below(string parent, bool deep) => store.Folders.Values.Where(f => f.Parent == parent)
        .SelectMany(f => deep ? Below(f.Id, true).Prepend(f) : [f]).ToList();

    /// <summary>Trims an answer to the shape asked: IdOnly keeps the id and the properties
    /// named beside it; the other shapes get everything.</summary>
    static XElement Shape(XElement full, XElement? shape)
    {
        if (shape?.Element(T + "BaseShape")?.Value != "IdOnly") return full;
        var wanted = shape.Descendants(T + "FieldURI").Select(f => f.Attribute("FieldURI")!.Value.Split(':')[^1]).ToHashSet();
        full.Elements().Skip(1).Where(e => !wanted.Contains(e.Name.LocalName)).Remove();
        return full;
    }

    static XElement FolderXml(Folder f) => new(T + (f.Class.StartsWith("IPF.Appointment", StringComparison.Ordinal) ? "CalendarFolder" : "Folder"),
        new XElement(T + "FolderId", new XAttribute("Id", f.Id)),
        f.Parent.Length > 0 ? new XElement(T + "ParentFolderId", new XAttribute("Id", f.Parent)) : null,
        new XElement(T + "FolderClass", f.Class), new XElement(T + "DisplayName", f.Name),
        new XElement(T + "EffectiveRights", new XElement(T + "CreateContents", true)));

    static XElement IdXml(Item i) => new(T + "ItemId", new XAttribute("Id", i.Id), new XAttribute("ChangeKey", i.ChangeKey));

    /// <summary>A calendar item in the schema's order; a master lists its changed and deleted
    /// occurrences.</summary>
    static XElement ItemXml(Item i)
    {
        var changed = i.Overrides.Where(o => o.Value is not null).Select(o => new XElement(T + "Occurrence", IdXml(o.Value!),
            new XElement(T + "Start", Store.Iso(o.Value!.Start)), new XElement(T + "End", Store.Iso(o.Value.End)), new XElement(T + "OriginalStart", Store.Iso(o.Key)))).ToList();
        var deleted = i.Overrides.Where(o => o.Value is null).Select(o => new XElement(T + "DeletedOccurrence", new XElement(T + "Start", Store.Iso(o.Key)))).ToList();
        return new XElement(T + "CalendarItem", IdXml(i),
            new XElement(T + "Subject", i.Subject), new XElement(T + "Body", new XAttribute("BodyType", "Text"), i.Body),
            new XElement(T + "ReminderIsSet", i.ReminderOn), new XElement(T + "ReminderMinutesBeforeStart", i.ReminderMinutes),
            new XElement(T + "UID", i.Uid), new XElement(T + "Start", Store.Iso(i.Start)), new XElement(T + "End", Store.Iso(i.End)),
            i.OriginalStart is { } original ? new XElement(T + "OriginalStart", Store.Iso(original)) : null,
            new XElement(T + "IsAllDayEvent", i.IsAllDay),
            new XElement(T + "LegacyFreeBusyStatus", i.ShowAs == "oof" ? "OOF" : Cap(i.ShowAs)),
            new XElement(T + "Location", i.Location), new XElement(T + "IsCancelled", false),
            new XElement(T + "CalendarItemType", i.Type),
            i.Recurrence is { } p ? RecurrenceXml(p) : null,
            changed.Count > 0 ? new XElement(T + "ModifiedOccurrences", changed) : null,
            deleted.Count > 0 ? new XElement(T + "DeletedOccurrences", deleted) : null,
            new XElement(T + "StartTimeZone", new XAttribute("Id", i.Zone.Id)), new XElement(T + "EndTimeZone", new XAttribute("Id", i.Zone.Id)));
    }

    /// <summary>The fields the client writes, whole on create and one at a time on update.</summary>
    static Item Apply(Item item, IEnumerable<XElement> fields)
    {
        // Only the fields listed below are stored; any other field, such as attendees or
        // categories, is dropped without an error. A real server keeps those fields.
        foreach (var f in fields)
            switch (f.Name.LocalName)
            {
                case "Subject": item.Subject = f.Value; break;
                case "Body": item.Body = f.Value; break;
                case "ReminderIsSet": item.ReminderOn = (bool)f; break;
                case "ReminderMinutesBeforeStart": item.ReminderMinutes = (int)f; break;
                case "Start": item.Start = Store.Utc(f.Value); break;
                case "End": item.End = Store.Utc(f.Value); break;
                case "IsAllDayEvent": item.IsAllDay = (bool)f; break;
                case "LegacyFreeBusyStatus": item.ShowAs = f.Value == "OOF" ? "oof" : char.ToLowerInvariant(f.Value[0]) + f.Value[1..]; break;
                case "Location": item.Location = f.Value; break;
                case "Recurrence": item.Recurrence = Pattern(f); break;
                case "StartTimeZone": item.Zone = Store.Zone(f.Attribute("Id")?.Value); break;
            }
        return item;
    }

    /// <summary>The pattern element, then the range element.</summary>
    static Pattern Pattern(XElement recurrence)
    {
        XElement p = recurrence.Elements().First(), range = recurrence.Elements().Last();
        string? Value(XElement e, string name) => e.Element(T + name)?.Value;
        string type = p.Name.LocalName[..^"Recurrence".Length];
        return new(char.ToLowerInvariant(type[0]) + type[1..], (int?)p.Element(T + "Interval") ?? 1,
            (Value(p, "DaysOfWeek") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<DayOfWeek>).ToArray(),
            (int?)p.Element(T + "DayOfMonth") ?? 0, Array.IndexOf(Months, Value(p, "Month")) + 1, Servers.Pattern.IndexOf(Value(p, "DayOfWeekIndex")),
            Enum.Parse<DayOfWeek>(Value(p, "FirstDayOfWeek") ?? "Sunday"), Store.Date(Value(range, "StartDate")!),
            Value(range, "EndDate") is { } end ? Store.Date(end) : null, (int?)range.Element(T + "NumberOfOccurrences"));
    }

    static XElement RecurrenceXml(Pattern p)
    {
        bool yearly = p.Type.EndsWith("Yearly", StringComparison.Ordinal), relative = p.Type.StartsWith("relative", StringComparison.Ordinal);
        return new XElement(T + "Recurrence",
            new XElement(T + (Cap(p.Type) + "Recurrence"),
                yearly ? null : new XElement(T + "Interval", p.Interval),
                p.Type == "weekly" || relative ? new XElement(T + "DaysOfWeek", string.Join(' ', p.Days)) : null,
                p.Type == "weekly" ? new XElement(T + "FirstDayOfWeek", p.FirstDay) : null,
                relative ? new XElement(T + "DayOfWeekIndex", Cap(p.IndexName)) : null,
                p.Type.StartsWith("absolute", StringComparison.Ordinal) ? new XElement(T + "DayOfMonth", p.DayOfMonth) : null,
                yearly ? new XElement(T + "Month", Months[Math.Clamp(p.Month, 1, 12) - 1]) : null),
            new XElement(T + (p.Count is not null ? "NumberedRecurrence" : p.End is not null ? "EndDateRecurrence" : "NoEndRecurrence"),
                new XElement(T + "StartDate", Store.Text(p.Start)),
                p.End is { } end ? new XElement(T + "EndDate", Store.Text(end)) : null,
                p.Count is { } count ? new XElement(T + "NumberOfOccurrences", count) : null));
    }

    static string Cap(string word) => char.ToUpperInvariant(word[0]) + word[1..];
}
