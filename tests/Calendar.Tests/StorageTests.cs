/*
 * Checks two things: the local account seeds calendars only on its first sync, and the app data
 * store saves, reloads and recovers state and account files. Each test works in its own temporary
 * folder, which Dispose deletes.
 */
using Calendar.Core;
using Calendar.Core.Accounts;

namespace Calendar.Tests;

public sealed class StorageTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("cal-test-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task LocalAccountSeedsHomeAndWorkOnlyOnFirstSync()
    {
        // One account and one data object are used for both syncs.
        var account = new LocalCalendarAccount(new AccountSettings { Kind = AccountKind.Local });
        var data = new AccountData();
        await account.SyncAsync(data, CancellationToken.None);
        Assert.Equal(new[] { "Home", "Work" }, data.Calendars.Select(c => c.Name));

        // After the list is emptied, the second sync adds nothing, so seeding does not depend on
        // an empty calendar list.
        data.Calendars.Clear();
        await account.SyncAsync(data, CancellationToken.None);
        Assert.Empty(data.Calendars);
    }

    [Fact]
    public void SavesAndLoadsStateAndAccountData()
    {
        var store = new AppDataStore(_dir);
        var state = store.Load();
        // A store on an empty folder starts with a single local account.
        Assert.Equal(AccountKind.Local, Assert.Single(state.Accounts).Kind);
        state.ViewMode = CalendarViewMode.Month;
        state.DefaultAlertMinutes = 10;
        store.Save(state);

        var id = state.Accounts[0].Id;
        var calendar = new CalendarInfo { Name = "Home", Resources = [new StoredResource { Href = "a.ics", Ics = "BEGIN:VCALENDAR" }] };
        store.SaveAccount(id, new AccountData { Calendars = [calendar] });

        // A new store on the same folder must read the values back from disk, not from memory.
        var again = new AppDataStore(_dir);
        var loaded = again.Load();
        Assert.Equal((CalendarViewMode.Month, 10, id), (loaded.ViewMode, loaded.DefaultAlertMinutes, loaded.Accounts[0].Id));
        var resource = Assert.Single(Assert.Single(again.LoadAccount(id).Calendars).Resources);
        Assert.Equal(("a.ics", "BEGIN:VCALENDAR"), (resource.Href, resource.Ics));
    }

    [Fact]
    public void UnreadableStateFileIsKeptAsBakAndDefaultsApply()
    {
        var store = new AppDataStore(_dir);
        // Content that is not JSON makes Load fall back to defaults: week view and one account.
        File.WriteAllText(store.FilePath, "{ not json");
        var state = store.Load();
        Assert.Equal(CalendarViewMode.Week, state.ViewMode);
        Assert.Single(state.Accounts);
        // The unreadable content is kept beside the state file with a .bak suffix.
        Assert.Equal("{ not json", File.ReadAllText(store.FilePath + ".bak"));
    }
}
