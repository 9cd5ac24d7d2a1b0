/*
 * Tests CalDAV and Google accounts against Radicale servers shared through a class fixture, while
 * each test keeps its state and secrets in a temp directory of its own that Dispose deletes.
 * Factory builds accounts the way the app does. UserAsync makes a new server user with a "work"
 * calendar, and AddAsync adds an account for that user and syncs it once. Other tests fill in
 * AccountEditorViewModel as the dialog would, through FillAsync, or aim accounts at small
 * WebServer instances or an in-process handler to get failing answers. A fresh Factory() rereads
 * the secret file, which shows what was actually persisted.
 */
using System.Net;
using Calendar.Core;
using Calendar.Core.Accounts;
using Calendar.Core.ICal;
using Calendar.ViewModels;
using RedCedar;
using RedCedar.Secrets;
using RedCedar.SignIn;

namespace Calendar.Tests;

/// <summary>CalDAV and Google accounts against Radicale, built as the program builds them.</summary>
public sealed class CalDavTests(RadicaleServers servers) : IClassFixture<RadicaleServers>, IDisposable
{
    /// <summary>
    /// Nothing in these tests is cancelled, so one None token is shared.
    /// </summary>
    static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own directory.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("caldav-test-").FullName;
    Radicale Server => servers.CalDav;

    public void Dispose() => Directory.Delete(_dir, true);

    CalendarAccountFactory Factory(bool googleClient = true) => Factory(_dir, googleClient);

    /// <summary>Joined as App.axaml.cs joins them; the secret store reads its file afresh each time.</summary>
    internal static CalendarAccountFactory Factory(string dir, bool googleClient = true)
    {
        // As CalDavClient.CreateHttpClient (no redirects, no cookies) but keeping no idle connection:
        // Radicale answers in HTTP/1.0 and closes each connection, and a pooled connection reused
        // before that close arrives fails a request with a body now and then.
        var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, PooledConnectionIdleTimeout = TimeSpan.Zero });
        // The Google client id "test" lets Google sign-in go ahead. Leaving it out, as
        // googleClient: false does, is the case GoogleWithoutAClientIdSaysTheBuildHasNone checks.
        var clients = new Dictionary<string, OAuthClient>();
        if (googleClient) clients[SignInProviders.Google.Id] = new OAuthClient("test", null);
        return new CalendarAccountFactory(new PlatformSecretStore(dir, CalendarApp.Identity), http,
            new OAuthService(http, _ => Task.CompletedTask, clients, CalendarApp.Identity), new MicrosoftAuth(dir, ""));
    }

    /// <summary>
    /// Builds a minimal single-event calendar with CRLF line endings. uid and title are inserted as
    /// they are, so they must not contain line breaks, and every event gets the same one-hour time.
    /// </summary>
    internal static string Ics(string uid, string title) =>
        $"BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:{uid}\r\nDTSTAMP:20240101T000000Z\r\n" +
        $"DTSTART:20240108T100000Z\r\nDTEND:20240108T110000Z\r\nSUMMARY:{title}\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";

    /// <summary>A Google account whose address has its base pointed at a server here, as a run does.</summary>
    static AccountSettings Google(string server, string email)
    {
        // The variable is process-wide and is set before GoogleServerUrl is called. The ServerUrl
        // check in the Google test shows the address is built on this base.
        Environment.SetEnvironmentVariable("CALENDAR_GOOGLE_CALDAV", server.TrimEnd('/'));
        return new() { Kind = AccountKind.Google, UserName = email, ServerUrl = CalDavAccount.GoogleServerUrl(email) };
    }

    /// <summary>The account dialog filled in and saved as a person would; true when it closed saved.</summary>
    static async Task<bool> FillAsync(AccountEditorViewModel editor, Action<AccountEditorViewModel> fill)
    {
        fill(editor);
        var saved = false;
        // If the editor never calls Close, saved stays false.
        editor.Close = s => saved = s;
        await editor.SaveCommand.ExecuteAsync(null);
        return saved;
    }

    async Task<AccountEditorViewModel> SaveAsync(Action<AccountEditorViewModel> fill, bool googleClient = true)
    {
        var editor = new AccountEditorViewModel(Factory(googleClient), null, AccountKind.CalDav);
        var saved = await FillAsync(editor, fill);
        // The editor closes saved exactly when it reports no error.
        Assert.Equal(editor.Error is null, saved);
        return editor;
    }

    /// <summary>
    /// IsOther selects the card for any server, using the address, user name and password given.
    /// </summary>
    static Action<AccountEditorViewModel> Other(string user, string server, string password)
        => e => (e.IsOther, e.ServerUrl, e.UserName, e.Password) = (true, server, user, password);

    static IEnumerable<string> Titles(CalendarInfo calendar) => calendar.Resources
        .Select(r => EventResource.Parse(r.Href, r.ETag, r.Ics).Primary!.Summary).Order();

    static async Task<AppException> Fails(Func<Task> action) => await Assert.ThrowsAsync<AppException>(action);

    /// <summary>A new user with a calendar "work" holding the given events.</summary>
    async Task<string> UserAsync(params string[] titles)
    {
        // Each call gets a new user, so tests on the shared server don't see each other's
        // calendars.
        var user = Server.NewUser();
        await Server.MakeCalendarAsync($"/{user}/work/", "work", user);
        // Each title is used as the UID, the file name and the summary, so it has to be valid in a
        // path.
        foreach (var title in titles) await Server.SendAsync("PUT", $"/{user}/work/{title}.ics", Ics(title, title), user);
        return user;
    }

    /// <summary>An account of a new user (see UserAsync), synced once.</summary>
    async Task<(ICalendarAccount Account, AccountData Data)> AddAsync(params string[] titles)
    {
        // The user name is the new server user made by UserAsync.
        var settings = new AccountSettings { Kind = AccountKind.CalDav, UserName = await UserAsync(titles), ServerUrl = Server.Url };
        var factory = Factory();
        // The password must be saved before Create, because the account reads it from the secret
        // store.
        factory.Secrets.Set(SecretKeys.Password(settings.Id), "secret");
        var account = factory.Create(settings);
        var data = new AccountData();
        await account.SyncAsync(data, Ct);
        return (account, data);
    }

    [Fact]
    public async Task OtherCalDavIsAddedAndSyncedWithStatusAndThePasswordKeptAsASecret()
    {
        var user = await UserAsync("Standup");
        // Adding the account opens the editor, which TestUi fills as an "other" server with the
        // user's address and password.
        var vm = new MainWindowViewModel(new AppDataStore(_dir), Factory(), new TestUi { EditAccount = e => FillAsync(e, Other(user, Server.Url, "secret")) });
        var shown = new List<string>();
        // Records every status text in the order it was shown.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.StatusText)) shown.Add(vm.StatusText); };
        await vm.AddAccountCommand.ExecuteAsync(null);
        var account = vm.Accounts.Last();
        Assert.Equal(["Standup"], Titles(account.Data.Calendars.Single(c => c.Name == "work")));
        // Discovery finds the user's home collection under the server address.
        Assert.Equal($"{Server.Url}{user}/", account.Settings.HomeUrl);
        // The password is not written into the app's state file; it exists only in the secret
        // store, as the next check reads back.
        Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(_dir, "state.json")));
        Assert.Equal("secret", Factory().Secrets.Get(SecretKeys.Password(account.Settings.Id)));

        await vm.RefreshCommand.ExecuteAsync(null);
        // The add reports Adding and Added, and the refresh then reports that it is checking for
        // changes.
        Assert.Equal([$"Adding {user}…", $"Added {user}.", "Checking for changes…"], shown.Take(3));
        Assert.StartsWith("Updated at ", shown.Last());
        // The server stops answering as one.
        using var web = new WebServer(c => c.Response.StatusCode = 500);
        // Both addresses are changed, so the refresh cannot fall back on the home it found
        // earlier.
        account.Settings.ServerUrl = account.Settings.HomeUrl = web.Url;
        await vm.RefreshCommand.ExecuteAsync(null);
        // The message names the user, the host and the HTTP status, and is marked as an error.
        Assert.Equal(($"{user}: 127.0.0.1 couldn't list calendars (500 InternalServerError).", true), (vm.StatusText, vm.StatusIsError));

        // The other cards fill in their own addresses.
        foreach (var (pick, provider) in new (Action<AccountEditorViewModel>, CalDavProvider)[]
            { (e => e.IsICloud = true, CalDavProvider.ICloud), (e => e.IsFastmail = true, CalDavProvider.Fastmail), (e => e.IsYahoo = true, CalDavProvider.Yahoo) })
        {
            // SaveAnywayCommand saves without contacting a server, so the check shows only the
            // address each card fills in.
            var card = new AccountEditorViewModel(Factory(), null, AccountKind.CalDav) { UserName = "me", Password = "pw" };
            pick(card);
            card.SaveAnywayCommand.Execute(null);
            Assert.Equal(provider.ServerUrl, card.Settings.ServerUrl);
        }
    }

    [Fact]
    public async Task WrongPasswordOrAddressSaysSo()
    {
        // A new user with a wrong password is refused.
        var editor = await SaveAsync(Other(Server.NewUser(), Server.Url, "wrong"));
        Assert.StartsWith("127.0.0.1 didn't accept the user name or password", editor.Error);
        Assert.Contains("app-specific password", editor.Error);
        // An account with a refused password cannot be saved anyway.
        Assert.False(editor.CanSaveAnyway);

        // A WebDAV server that is no CalDAV server: a folder, no calendars, no principal.
        using var web = new WebServer(c =>
        {
            // 207 Multi-Status with one plain collection and no calendar or principal properties.
            c.Response.StatusCode = 207;
            WebServer.Write(c, "<multistatus xmlns='DAV:'><response><href>/</href><propstat><prop><resourcetype><collection/></resourcetype>" +
                "</prop><status>HTTP/1.1 200 OK</status></propstat></response></multistatus>");
        });
        // The reply is valid WebDAV, but nothing in it is a calendar, so the editor asks for a
        // different address.
        Assert.Equal("Calendar couldn't find any calendars at 127.0.0.1. Check the server address.",
            (await SaveAsync(Other("someone", web.Url, "secret"))).Error);
        // Radicale finds the home from its root whatever the path; a user without calendars has none.
        Assert.Equal("Signed in, but this account has no calendars Calendar can show.",
            (await SaveAsync(Other(Server.NewUser(), Server.Url + "wrong/", "secret"))).Error);
        // A web page at every address, the well-known one too: discovery goes on, then says so.
        using var page = new WebServer(c => WebServer.Write(c, "<!DOCTYPE html><html><head><meta charset=utf-8></head><body>Welcome</body></html>"));
        // Every path returns an HTML page, so discovery runs through every address it tries and
        // then reports that none of them answered as CalDAV.
        Assert.Equal("127.0.0.1 didn't answer as a CalDAV server. Check the server address.",
            (await SaveAsync(Other("someone", page.Url, "secret"))).Error);

        // A redirect to another tenant of a shared domain is refused before the password goes there.
        var hosts = new List<string>();
        // No network is used: the handler records each host it is asked for and answers every
        // request with a redirect to another host under the same shared domain.
        var shared = new CalendarAccountFactory(new PlatformSecretStore(_dir, CalendarApp.Identity), new HttpClient(new Answer(r =>
        {
            hosts.Add(r.RequestUri!.Host);
            return new HttpResponseMessage(HttpStatusCode.Redirect) { Headers = { Location = new Uri("https://two.example.co.uk/dav/") } };
        })));
        var redirected = new AccountEditorViewModel(shared, null, AccountKind.CalDav);
        // The address is entered without a scheme.
        Assert.False(await FillAsync(redirected, Other("me", "one.example.co.uk", "pw")));
        Assert.Equal("one.example.co.uk sent Calendar to another server (two.example.co.uk). Enter that address instead.", redirected.Error);
        // The target host never appears among the requests, so the password was never sent there.
        Assert.DoesNotContain("two.example.co.uk", hosts);

        // While a check runs, the Sign In Again button is disabled with Save.
        using var gate = new ManualResetEventSlim();
        // The server's handler waits on the gate, which keeps the save running until the test sets
        // it.
        using var slow = new WebServer(c => { gate.Wait(); c.Response.StatusCode = 500; });
        var waiting = new AccountEditorViewModel(Factory(), null, AccountKind.CalDav);
        Other("me", slow.Url, "pw")(waiting);
        var disabled = false;
        // With |=, one notification in which the command was disabled is enough to pass.
        waiting.SignInAgainCommand.CanExecuteChanged += (_, _) => disabled |= !waiting.SignInAgainCommand.CanExecute(null);
        // This is not awaited yet, so the check below runs while the save is still in progress.
        var saving = waiting.SaveCommand.ExecuteAsync(null);
        Assert.True(disabled);
        // The gate is opened before the await; awaiting first would hang the test.
        gate.Set();
        await saving;
    }

    /// <summary>Answers every request in-process, for host names that no server here has.</summary>
    sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer(request));
    }

    [Fact]
    public async Task SyncFetchesOnlyCalendarsWhoseCTagChanged()
    {
        // The account begins with one event, "a", in "work".
        var (account, data) = await AddAsync("a");
        var user = account.Settings.UserName;
        // "home" is created on the server directly, so only the next sync finds it.
        await Server.MakeCalendarAsync($"/{user}/home/", "home", user);
        await account.SyncAsync(data, Ct);
        var (work, home) = (data.Calendars.Single(c => c.Name == "work"), data.Calendars.Single(c => c.Name == "home"));
        // A fetch of "home" would drop what the server doesn't have.
        home.Resources.Add(new StoredResource { Href = home.Id + "kept.ics", Ics = Ics("kept", "Kept") });

        // The new event changes the CTag of "work" alone.
        await Server.SendAsync("PUT", $"/{user}/work/b.ics", Ics("b", "b"), user);
        await account.SyncAsync(data, Ct);
        Assert.Equal(["a", "b"], Titles(work));
        Assert.Equal(["Kept"], Titles(home));
    }

    [Fact]
    public async Task EventsWrittenBackAreOnTheServer()
    {
        var (account, data) = await AddAsync();
        var work = data.Calendars.Single();
        var local = TimeZoneInfo.Local;
        // A weekly series with four occurrences, given in local time.
        var evt = EventEditing.NewEvent(new EventDraft
        {
            Title = "Sync", Start = new(2024, 1, 8, 10, 0, 0), End = new(2024, 1, 8, 11, 0, 0),
            Rule = new RecurrenceRule { Frequency = Frequency.Weekly, Count = 4 },
        }, local);
        var series = EventResource.Create(account.NewHref(work, evt.Uid), evt);
        // New resources are sent with a null ETag.
        var saved = await account.PutAsync(work, series.Href, series.Serialize(), null, isNew: true, Ct);

        // Occurrences are sorted, so n counts from the first.
        Occurrence Nth(EventResource r, int n) => r.Occurrences(new(2024, 1, 1), new(2024, 2, 1), local).OrderBy(o => o.Start).ElementAt(n);
        var second = Nth(series, 1);
        // The href factory returns an empty string, and no split is taken from this edit.
        EventEditing.Edit(series, second, EventDraft.From(second) with { Title = "Moved" }, EditScope.ThisEvent, local, () => "");
        saved = await account.PutAsync(work, series.Href, series.Serialize(), saved.ETag, isNew: false, Ct);
        // The resource is parsed again so that it carries the ETag the server just returned.
        series = EventResource.Parse(series.Href, saved.ETag, series.Serialize());
        var third = Nth(series, 2);
        // FutureEvents from the third occurrence returns a new resource for the rest of the
        // series; the ! expects one to come back.
        var rest = EventEditing.Edit(series, third, EventDraft.From(third) with { Title = "Later" }, EditScope.FutureEvents, local,
            () => account.NewHref(work, Guid.NewGuid().ToString()))!;
        // The split part is created first, then the shortened series is written with the latest
        // ETag.
        await account.PutAsync(work, rest.Href, rest.Serialize(), null, isNew: true, Ct);
        saved = await account.PutAsync(work, series.Href, series.Serialize(), saved.ETag, isNew: false, Ct);

        await account.SyncAsync(data, Ct);
        var titles = data.Calendars.Single().Resources.SelectMany(r => EventResource.Parse(r.Href, r.ETag, r.Ics)
            .Occurrences(new(2024, 1, 1), new(2024, 2, 1), local)).OrderBy(o => o.Start).Select(o => o.Event.Summary);
        // The first occurrence is unchanged, the second is the single edit, and the third and
        // fourth come from the split.
        Assert.Equal(["Sync", "Moved", "Later", "Later"], titles);

        await account.DeleteAsync(work, series.Href, saved.ETag, Ct);
        // A GET on the deleted href now finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await Server.SendAsync("GET", series.Href, user: account.Settings.UserName)).Status);
    }

    [Fact]
    public async Task EventChangedOnTheServerMeanwhileIsAConflict()
    {
        var (account, data) = await AddAsync("a");
        var (work, stored) = (data.Calendars.Single(), data.Calendars.Single().Resources.Single());
        // The event is changed behind the account's back, so the ETag the account holds is out of
        // date.
        await Server.SendAsync("PUT", stored.Href, Ics("a", "Changed elsewhere"), account.Settings.UserName);

        // An update with the stale ETag, a delete with it, and a create over an existing href must
        // all be reported as conflicts.
        Assert.True((await Fails(() => account.PutAsync(work, stored.Href, Ics("a", "Mine"), stored.ETag, false, Ct))).IsConflict);
        Assert.True((await Fails(() => account.DeleteAsync(work, stored.Href, stored.ETag, Ct))).IsConflict);
        Assert.True((await Fails(() => account.PutAsync(work, stored.Href, Ics("a", "New"), null, true, Ct))).IsConflict);
    }

    [Fact]
    public async Task CalendarsAreMadeChangedAndDeletedOnTheServer()
    {
        var (account, data) = await AddAsync();
        var trips = await account.CreateCalendarAsync("Trips", "#107C10", Ct);
        await account.SyncAsync(data, Ct);
        // The colour is kept on the server and comes back on the next sync.
        Assert.Equal("#107C10", data.Calendars.Single(c => c.Id == trips.Id && c.Name == "Trips").Color);

        await account.UpdateCalendarAsync(trips, "Travel", "#C19C00", Ct);
        await account.SyncAsync(data, Ct);
        Assert.Equal("#C19C00", data.Calendars.Single(c => c.Name == "Travel").Color);

        await account.DeleteCalendarAsync(trips, Ct);
        await account.SyncAsync(data, Ct);
        // Only the original "work" calendar is left.
        Assert.Equal(["work"], data.Calendars.Select(c => c.Name));
    }

    [Fact]
    public async Task GoogleAccountSignsInSyncsWritesKeepsItsCalendarsLookAndIsForgottenWhenRemoved()
    {
        // The stand-in's calendar prepared at /caldav/v2/email/user/, for the address the sign-in gives.
        var path = new Uri(Google(servers.Google.Url, OAuthService.DefaultEmail).ServerUrl).AbsolutePath;
        // MKCOL makes each parent folder in turn so the calendar can then be made below them.
        foreach (var folder in new[] { "/caldav/", "/caldav/v2/", path[..^4] }) await servers.Google.SendAsync("MKCOL", folder);
        await servers.Google.MakeCalendarAsync(path + "/", OAuthService.DefaultEmail);
        await servers.Google.SendAsync("PUT", path + "/a.ics", Ics("a", "Standup"));
        // Choosing Google signs in through OAuthService and fills in the address and the name.
        var editor = await SaveAsync(e => e.IsGoogleChoice = true);
        var settings = editor.Settings;
        Assert.Equal(($"{servers.Google.Url}caldav/v2/user%40example.com/user", "Google"), (settings.ServerUrl, settings.Name));
        // Kept as the window keeps a new account's sign-in.
        var factory = Factory();
        // The editor's refresh token is saved under the account's id before the account is
        // created.
        factory.Secrets.Set(SecretKeys.RefreshToken(settings.Id), editor.RefreshToken);
        var account = factory.Create(settings);
        var data = new AccountData();
        await account.SyncAsync(data, Ct);
        // After the sync, the refresh token is still present in the secret file on disk.
        Assert.NotNull(Factory().Secrets.Get(SecretKeys.RefreshToken(settings.Id)));
        var user = data.Calendars.Single();
        Assert.Equal(["Standup"], Titles(user));

        var stored = user.Resources.Single();
        var saved = await account.PutAsync(user, stored.Href, Ics("a", "Retro"), stored.ETag, false, Ct);
        // A new href is built from the UID given.
        var added = await account.PutAsync(user, account.NewHref(user, "b-123456789"), Ics("b-123456789", "Lunch"), null, true, Ct);
        await account.DeleteAsync(user, saved.Href, saved.ETag, Ct);
        await account.SyncAsync(data, Ct);
        // The edited event was deleted, so only the added one is left.
        Assert.Equal([added.Href], data.Calendars.Single().Resources.Select(r => r.Href));

        Assert.False(account.CanCreateCalendars);
        // Google refuses to delete calendars, and the message points to the Google Calendar
        // website instead.
        Assert.Contains("calendar.google.com", (await Fails(() => account.DeleteCalendarAsync(user, Ct))).Message);
        // Renamed as the window does: the account is told, then the name and colour are kept.
        await account.UpdateCalendarAsync(user, "Mine", "#D13438", Ct);
        (user.Name, user.Color) = ("Mine", "#D13438");
        // The sync must not overwrite the name and colour just set.
        await account.SyncAsync(data, Ct);
        Assert.Equal(("Mine", "#D13438"), (data.Calendars.Single().Name, data.Calendars.Single().Color));
        // A fresh account's VerifyAsync lists one calendar, named by the account's address.
        Assert.Equal("user@example.com", (await ((CalDavAccount)Factory().Create(settings)).VerifyAsync(Ct)).Single().Name);

        // Removed as the window removes an account.
        factory.Secrets.RemovePrefix(SecretKeys.Prefix(settings.Id));
        factory.OAuth!.Forget(settings.Id);
        Assert.Null(Factory().Secrets.Get(SecretKeys.RefreshToken(settings.Id)));
        // The account created earlier now fails with an authentication error, because its sign-in
        // has been forgotten.
        Assert.True((await Fails(() => account.SyncAsync(data, Ct))).IsAuthentication);
    }

    [Fact]
    public async Task RefusedGoogleTokenIsRenewedOnceThenReported()
    {
        // Every request is refused with 401.
        using var google = new WebServer(c => c.Response.StatusCode = 401);
        var factory = Factory();
        var settings = Google(google.Url, "a@example.com");
        factory.Secrets.Set(SecretKeys.RefreshToken(settings.Id), "refresh-token");

        var error = await Fails(() => factory.Create(settings).SyncAsync(new AccountData(), Ct));
        Assert.True(error.IsAuthentication);
        Assert.StartsWith("Google didn't accept the sign-in.", error.Message);
        // Two different Authorization headers in two requests in total: the first token and one
        // renewed token, and no further retry.
        Assert.Equal(2, google.Requests.Select(h => h["Authorization"]).Distinct().Count());
        Assert.Equal(2, google.Requests.Count);
    }

    [Fact]
    public async Task GoogleWithoutAClientIdSaysTheBuildHasNone()
        => Assert.StartsWith("This copy of Calendar was built without a Google client ID",
            (await SaveAsync(e => e.IsGoogleChoice = true, googleClient: false)).Error);
}
