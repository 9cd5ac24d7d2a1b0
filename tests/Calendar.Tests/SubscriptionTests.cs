/*
 * Subscribes to an iCalendar feed through the account editor, then syncs the resulting account
 * against a local WebServer. The tests check the calendar's name, colour and read-only flag, the
 * conditional refresh, and the error shown for replies that are not calendars. The server handler
 * reads _body on each request, so a test that changes it before Serve gets other content served.
 */
using System.Net;
using Calendar.Core;
using Calendar.Core.Accounts;
using Calendar.ViewModels;
using RedCedar;

namespace Calendar.Tests;

/// <summary>Subscriptions to a feed served by a web server the test starts.</summary>
public sealed class SubscriptionTests : IDisposable
{
    /// <summary>
    /// The calendar-name and colour properties in the header set the subscribed calendar's name and
    /// colour.
    /// </summary>
    const string Feed = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nX-WR-CALNAME:Holidays\r\nX-APPLE-CALENDAR-COLOR:#C239B3\r\n" +
        "BEGIN:VEVENT\r\nUID:h1\r\nDTSTAMP:20240101T000000Z\r\nDTSTART;VALUE=DATE:20240101\r\nSUMMARY:New Year\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
    readonly string _dir = Directory.CreateTempSubdirectory("feed-test-").FullName;
    string _body = Feed;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Serves the body with validators, and answers 304 when the client's ETag is current.</summary>
    WebServer Serve() => new(c =>
    {
        // A request carrying the served ETag gets 304 and no body, so the client must keep what it
        // already has.
        if (c.Request.Headers["If-None-Match"] == "\"v1\"") { c.Response.StatusCode = 304; return; }
        c.Response.Headers["ETag"] = "\"v1\"";
        c.Response.Headers["Last-Modified"] = "Mon, 01 Jan 2024 00:00:00 GMT";
        WebServer.Write(c, _body);
    });

    /// <summary>Subscribed through the dialog, as a person does.</summary>
    async Task<AccountEditorViewModel> SubscribeAsync(string url)
    {
        // Null settings with the Subscription kind make the editor create a new account.
        var editor = new AccountEditorViewModel(CalDavTests.Factory(_dir), null, AccountKind.Subscription) { SubscriptionUrl = url };
        await editor.SaveCommand.ExecuteAsync(null);
        return editor;
    }

    [Fact]
    public async Task FeedBecomesAReadOnlyCalendarNamedAndColouredByItAndRefreshesWithItsValidators()
    {
        using var web = Serve();
        var settings = (await SubscribeAsync(web.Url + "h.ics")).Settings;
        Assert.Equal("Holidays", settings.Name);
        // The window then syncs the new account, keeps its data, and refreshes it later.
        var account = CalDavTests.Factory(_dir).Create(settings);
        var (store, data) = (new AppDataStore(_dir), new AccountData());
        await account.SyncAsync(data, CancellationToken.None);
        store.SaveAccount(settings.Id, data);
        var calendar = Assert.Single(data.Calendars);
        Assert.Equal(("Holidays", "#C239B3", true), (calendar.Name, calendar.Color, calendar.ReadOnly));
        // A write to the feed's calendar must fail with AppException, because the calendar is
        // read-only.
        await Assert.ThrowsAsync<AppException>(() => account.PutAsync(calendar, "h1", Feed, null, false, CancellationToken.None));

        data = store.LoadAccount(settings.Id);
        await account.SyncAsync(data, CancellationToken.None);
        // The third request recorded must send back the ETag and Last-Modified values from the
        // first answer.
        Assert.Equal(("\"v1\"", "Mon, 01 Jan 2024 00:00:00 GMT"), (web.Requests[2]["If-None-Match"], web.Requests[2]["If-Modified-Since"]));
        // After the 304, the resource loaded from the store is still there unchanged.
        Assert.Contains("SUMMARY:New Year", Assert.Single(Assert.Single(data.Calendars).Resources).Ics);
        // The webcal scheme is rewritten to https.
        Assert.Equal("https://example.com/h.ics", SubscriptionAccount.NormalizeUrl("webcal://example.com/h.ics").AbsoluteUri);
    }

    [Fact]
    public async Task AddressAnsweringWithSomethingElseSaysItIsNoCalendar()
    {
        _body = "<html><body>Not here</body></html>";
        using var web = Serve();
        // An HTML reply is refused, and the error names the host from the address.
        Assert.Equal("127.0.0.1 didn't send a calendar. Check the address.", (await SubscribeAsync(web.Url + "h.ics")).Error);
    }
}
