/*
 * Runs Microsoft 365 and Exchange accounts end to end against one local test server, which starts
 * lazily on the first Open and is then shared by every test. Open builds each account the way the
 * app does, with its own temp directory for secrets and sign-in state. Put, Edit and Delete follow
 * what the window does: Put replaces the cached StoredResource with whatever the server answered,
 * so the next edit starts from the server's href and ETag. Occurrences expands only this local
 * cache, while Fetch and Sync read everything back into a fresh AccountData, as another device
 * would. Each theory runs once per account kind.
 */
using Calendar.Core;
using Calendar.Core.Accounts;
using Calendar.Core.ICal;
using RedCedar;
using RedCedar.Secrets;

namespace Calendar.Tests;

/// <summary>
/// What a Microsoft 365 or an Exchange account does for the window, through the accounts
/// CalendarAccountFactory builds, against the stand-in servers of stubs/Servers. Each test works in
/// a calendar of its own, since the tests share one server.
/// </summary>
public sealed class AccountServerTests
{
    /// <summary>One server for the whole run, as the Graph account reads its root once.</summary>
    internal static readonly Lazy<Task<string>> Server = new(async () =>
    {
        // Port 0 lets the OS choose a free port, and app.Urls reports the address that was bound;
        // the Warning log level keeps test output short.
        var app = Servers.StandIns.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        var url = app.Urls.First();
        // This has to be set before any Graph account is created. Open awaits Server.Value first,
        // and the Lazy runs only once, so every account in the run sees the same root.
        Environment.SetEnvironmentVariable("CALENDAR_GRAPH_ROOT", url + "/v1.0/");
        return url;
    });

    /// <summary>A week ahead, well inside the window the Graph account syncs.</summary>
    internal static readonly DateTime Day = DateTime.Today.AddDays(7);

    /// <summary>
    /// The password is saved for both kinds of account; only ARefusedSignInSaysSo passes a value
    /// other than the default.
    /// </summary>
    internal static async Task<ICalendarAccount> Open(AccountKind kind, string password = "password")
    {
        var url = await Server.Value;
        // A fresh directory per account keeps secrets and Microsoft sign-ins from leaking between
        // tests.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var secrets = new PlatformSecretStore(dir, CalendarApp.Identity);
        var microsoft = new MicrosoftAuth(dir, "test-app");
        // An Exchange account uses ServerUrl. A Microsoft account reaches the server through the
        // Graph root taken from the environment variable.
        var settings = new AccountSettings { Kind = kind, UserName = "user", ServerUrl = url + "/EWS/Exchange.asmx" };
        if (kind == AccountKind.Microsoft)
            (settings.MicrosoftAccountId, settings.UserName) = await microsoft.SignInAsync(microsoft.ClientId, "user@example.com", default);
        secrets.Set(SecretKeys.Password(settings.Id), password);
        return new CalendarAccountFactory(secrets, new HttpClient(), microsoft: microsoft).Create(settings);
    }

    static async Task<(ICalendarAccount, CalendarInfo)> OpenCalendar(AccountKind kind)
    {
        var account = await Open(kind);
        // A GUID in the name gives each test its own calendar on the shared server.
        return (account, await account.CreateCalendarAsync("Test " + Guid.NewGuid(), "#0F6CBD", default));
    }

    /// <summary>Everything on the server, as another device syncing afresh sees it.</summary>
    static async Task<List<CalendarInfo>> Sync(ICalendarAccount account)
    {
        // An empty AccountData has no cached state, so the sync has to return everything the
        // server holds.
        var data = new AccountData();
        await account.SyncAsync(data, default);
        return data.Calendars;
    }

    /// <summary>
    /// Single fails the test if the calendar is missing from the sync or appears twice.
    /// </summary>
    static async Task<List<Occurrence>> Fetch(ICalendarAccount account, CalendarInfo calendar)
        => Occurrences((await Sync(account)).Single(c => c.Id == calendar.Id));

    /// <summary>
    /// Events are ordered by start time, which is what the tests' indexes rely on. For example,
    /// Lunch at 12 plus Daily(5) at 9 gives [Standup day 0, Lunch day 0, Standup day 1, …], so
    /// index 2 is the day-1 Standup.
    /// </summary>
    static List<Occurrence> Occurrences(CalendarInfo calendar) => calendar.Resources
        .SelectMany(r => EventResource.Parse(r.Href, r.ETag, r.Ics).Occurrences(Day.AddDays(-30), Day.AddDays(60), TimeZoneInfo.Local))
        .OrderBy(o => o.Start).ToList();

    /// <summary>Writes a resource and keeps what the server answered, as the window does.</summary>
    static async Task Put(ICalendarAccount account, CalendarInfo calendar, EventResource resource, bool isNew)
    {
        // A resource being created has nothing stored under its href, so its ETag is sent as null.
        var stored = calendar.Resources.FirstOrDefault(r => r.Href == resource.Href);
        var saved = await account.PutAsync(calendar, resource.Href, resource.Serialize(), stored?.ETag, isNew, default);
        // The server may save under a different href than the one asked for, so entries under
        // either href are dropped to avoid keeping two copies.
        calendar.Resources.RemoveAll(r => r.Href == resource.Href || r.Href == saved.Href);
        // If the server sends no body back, the text that was written is cached in its place.
        calendar.Resources.Add(new StoredResource { Href = saved.Href, ETag = saved.ETag, Ics = saved.Ics ?? resource.Serialize() });
    }

    internal static Task Create(ICalendarAccount account, CalendarInfo calendar, string title, int hour, RecurrenceRule? rule = null)
    {
        var draft = new EventDraft { Title = title, Start = Day.AddHours(hour), End = Day.AddHours(hour + 1), Rule = rule };
        // This always creates a new resource, under an href built from a fresh GUID.
        return Put(account, calendar, EventResource.Create(account.NewHref(calendar, Guid.NewGuid().ToString()), EventEditing.NewEvent(draft, TimeZoneInfo.Local)), true);
    }

    static async Task Edit(ICalendarAccount account, CalendarInfo calendar, Occurrence occurrence, Func<EventDraft, EventDraft> change, EditScope scope)
    {
        // EventEditing changes the resource it is given. Cloning it leaves the occurrence's own
        // resource untouched until Put replaces the cached copy.
        var resource = occurrence.Resource.Clone();
        // The href factory is called when the edit splits the series. The split that comes back is
        // a new resource holding the changed part.
        var split = EventEditing.Edit(resource, occurrence, change(EventDraft.From(occurrence)), scope, TimeZoneInfo.Local, () => account.NewHref(calendar, Guid.NewGuid().ToString()));
        await Put(account, calendar, resource, false);
        // The original resource is written back first, then the split part is created as a new
        // resource.
        if (split is not null) await Put(account, calendar, split, true);
    }

    static async Task Delete(ICalendarAccount account, CalendarInfo calendar, Occurrence occurrence, EditScope scope)
    {
        var resource = occurrence.Resource.Clone();
        // Changed means the resource still holds events, such as a series with one date removed,
        // so it is written back. Any other outcome deletes the whole resource, guarded by its
        // ETag.
        if (EventEditing.Delete(resource, occurrence, scope, TimeZoneInfo.Local) == DeleteOutcome.Changed) await Put(account, calendar, resource, false);
        else await account.DeleteAsync(calendar, resource.Href, resource.ETag, default);
    }

    static RecurrenceRule Daily(int count) => new() { Frequency = Frequency.Daily, Count = count };

    [Theory, InlineData(AccountKind.Microsoft), InlineData(AccountKind.Exchange)]
    public async Task ListsCalendars(AccountKind kind)
    {
        var account = await Open(kind);
        var made = new[] { await account.CreateCalendarAsync("Work " + Guid.NewGuid(), "#107C10", default), await account.CreateCalendarAsync("Home " + Guid.NewGuid(), "#D13438", default) };
        var calendars = await Sync(account);
        // The default calendar is expected first in the synced list.
        Assert.True(calendars[0].IsDefault);
        Assert.All(made, m => Assert.Contains(calendars, c => c.Id == m.Id && c.Name == m.Name && !c.ReadOnly));
    }

    [Theory, InlineData(AccountKind.Microsoft), InlineData(AccountKind.Exchange)]
    public async Task SyncsEventsWithChangedAndDeletedOccurrences(AccountKind kind)
    {
        var (account, calendar) = await OpenCalendar(kind);
        await Create(account, calendar, "Lunch", 12);
        await Create(account, calendar, "Standup", 9, Daily(5));
        // Index 2 is the Standup on day 1 (see Occurrences). Moving it two hours puts it at 11:00.
        await Edit(account, calendar, Occurrences(calendar)[2], d => d with { Title = "Late standup", Start = d.Start.AddHours(2), End = d.End.AddHours(2) }, EditScope.ThisEvent);
        // The moved occurrence now has the title "Late standup", so the remaining Standups are
        // days 0, 2, 3 and 4. ElementAt(1) is therefore day 2, which is the one deleted.
        await Delete(account, calendar, Occurrences(calendar).Where(o => o.Event.Summary == "Standup").ElementAt(1), EditScope.ThisEvent);
        var seen = await Fetch(account, calendar);
        Assert.Equal(["Standup", "Lunch", "Late standup", "Standup", "Standup"], seen.Select(o => o.Event.Summary));
        Assert.Equal([9, 12, 11, 9, 9], seen.Select(o => o.Start.Hour));
        // The day offsets trace the edits: day 0 twice (Standup and Lunch), then the moved one on
        // day 1; day 2 is gone, and days 3 and 4 are left.
        Assert.Equal([0, 0, 1, 3, 4], seen.Select(o => (o.Start.Date - Day).Days));
    }

    [Theory, InlineData(AccountKind.Microsoft), InlineData(AccountKind.Exchange)]
    public async Task CreatesEditsAndDeletesAnEvent(AccountKind kind)
    {
        var (account, calendar) = await OpenCalendar(kind);
        await Create(account, calendar, "Dentist", 9);
        // AllEvents moves the only occurrence forward a day, keeping its 9:00 start.
        await Edit(account, calendar, Occurrences(calendar).Single(), d => d with { Title = "Dentist, moved", Start = d.Start.AddDays(1), End = d.End.AddDays(1) }, EditScope.AllEvents);
        var seen = Assert.Single(await Fetch(account, calendar));
        Assert.Equal(("Dentist, moved", Day.AddDays(1).AddHours(9)), (seen.Event.Summary, seen.Start));
        await Delete(account, calendar, Occurrences(calendar).Single(), EditScope.AllEvents);
        Assert.Empty(await Fetch(account, calendar));
    }

    [Theory, InlineData(AccountKind.Microsoft), InlineData(AccountKind.Exchange)]
    public async Task EditsTheFutureOfASeries(AccountKind kind)
    {
        var (account, calendar) = await OpenCalendar(kind);
        await Create(account, calendar, "Class", 9, Daily(6));
        // Index 3 is day 3. FutureEvents keeps the old title on days 0–2 and gives the new one to
        // days 3–5.
        await Edit(account, calendar, Occurrences(calendar)[3], d => d with { Title = "Class, new room" }, EditScope.FutureEvents);
        Assert.Equal(["Class", "Class", "Class", "Class, new room", "Class, new room", "Class, new room"], (await Fetch(account, calendar)).Select(o => o.Event.Summary));
    }

    [Theory, InlineData(AccountKind.Microsoft), InlineData(AccountKind.Exchange)]
    public async Task DeletesTheFutureOfASeries(AccountKind kind)
    {
        var (account, calendar) = await OpenCalendar(kind);
        await Create(account, calendar, "Course", 9, Daily(5));
        // Deleting index 2 and everything after it leaves days 0 and 1 of the five.
        await Delete(account, calendar, Occurrences(calendar)[2], EditScope.FutureEvents);
        Assert.Equal([0, 1], (await Fetch(account, calendar)).Select(o => (o.Start.Date - Day).Days));
    }

    [Theory, InlineData(AccountKind.Microsoft), InlineData(AccountKind.Exchange)]
    public async Task CreatesRenamesAndDeletesACalendar(AccountKind kind)
    {
        var (account, calendar) = await OpenCalendar(kind);
        string name = "Renamed " + Guid.NewGuid();
        // The colour is passed unchanged, so only the name is expected to differ.
        await account.UpdateCalendarAsync(calendar, name, calendar.Color, default);
        Assert.Contains(await Sync(account), c => c.Id == calendar.Id && c.Name == name);
        await account.DeleteCalendarAsync(calendar, default);
        Assert.DoesNotContain(await Sync(account), c => c.Id == calendar.Id);
    }

    [Theory, InlineData(AccountKind.Microsoft), InlineData(AccountKind.Exchange)]
    public async Task DeletingAnEventAlreadyGoneCountsAsDone(AccountKind kind)
    {
        var (account, calendar) = await OpenCalendar(kind);
        await Create(account, calendar, "Twice", 9);
        // Put has cached exactly one resource, carrying the href and ETag the server returned.
        var stored = calendar.Resources.Single();
        await account.DeleteAsync(calendar, stored.Href, stored.ETag, default);
        // The second delete reaches an event that is already gone, using an ETag that no longer
        // matches; it must finish without throwing.
        await account.DeleteAsync(calendar, stored.Href, stored.ETag, default);
        Assert.Empty(await Fetch(account, calendar));
    }

    /// <summary>Exchange refuses a wrong password with 401. A Microsoft account sends whatever
    /// token its sign-in gives, so it is asked to sign in again when that sign-in is gone.</summary>
    [Theory, InlineData(AccountKind.Microsoft, "sign in again"), InlineData(AccountKind.Exchange, "didn't accept the user name or password")]
    public async Task ARefusedSignInSaysSo(AccountKind kind, string message)
    {
        // A Microsoft account does not use the saved password. Clearing the account id below
        // removes its sign-in instead.
        var account = await Open(kind, password: "wrong");
        if (kind == AccountKind.Microsoft) account.Settings.MicrosoftAccountId = null;
        var error = await Assert.ThrowsAsync<AppException>(() => Sync(account));
        // Both kinds must report the failure as an authentication error, not a general one.
        Assert.True(error.IsAuthentication);
        Assert.Contains(message, error.Message);
    }
}
