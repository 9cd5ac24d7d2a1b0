using Calendar.Core;
using Calendar.Core.Accounts;
using Calendar.ViewModels;
using RedCedar;

namespace Calendar.Tests;

/// <summary>
/// Microsoft 365 and Exchange accounts as a user adds, syncs and removes them: through the account
/// editor and the main view model as App joins them, against the stand-in servers AccountServerTests
/// starts. What an account does once added is tested there.
/// </summary>
public sealed class AccountEditorServerTests
{
    /// <summary>Adds an account as the editor window would: the test fills the form, then Save.</summary>
    static async Task<AccountEditorViewModel> Add(AppHarness app, Action<AccountEditorViewModel> fill)
    {
        AccountEditorViewModel? shown = null;
        app.Ui.EditAccount = async editor =>
        {
            var saved = false;
            editor.Close = ok => saved = ok;
            fill(shown = editor);
            if (editor.SaveCommand.CanExecute(null)) await editor.SaveCommand.ExecuteAsync(null);
            return saved;
        };
        await app.Vm.AddAccountCommand.ExecuteAsync(null);
        return shown!;
    }

    static Action<AccountEditorViewModel> Exchange(string url, string password = "password") => e =>
    {
        e.IsExchangeChoice = true;
        (e.UserName, e.Password, e.ServerUrl) = ("user", password, url + "/EWS/Exchange.asmx");
    };

    static async Task<AppHarness> Added(AccountKind kind)
    {
        var app = new AppHarness(microsoftClientId: "try");
        var url = await AccountServerTests.Server.Value;
        await Add(app, kind == AccountKind.Microsoft ? e => e.IsMicrosoftChoice = true : Exchange(url));
        Assert.Null(Assert.Single(app.Vm.Accounts, a => a.Settings.Kind == kind).Error);
        return app;
    }

    /// <summary>A calendar of its own on the server, since the tests share the stand-in's mailbox.</summary>
    static async Task<(ICalendarAccount, CalendarInfo)> OnServer(AccountKind kind, string color = "#107C10")
    {
        var server = await AccountServerTests.Open(kind);
        return (server, await server.CreateCalendarAsync("Team " + Guid.NewGuid(), color, default));
    }

    static List<string> Titles(AppHarness app, string calendar)
        => app.Calendar(calendar).Events.Select(e => e.Primary!.Summary).Order().ToList();

    [Theory, InlineData(AccountKind.Microsoft), InlineData(AccountKind.Exchange)]
    public async Task AnAccountAddedInTheEditorShowsItsCalendarsAndEvents(AccountKind kind)
    {
        var (server, made) = await OnServer(kind, "#C239B3");
        await AccountServerTests.Create(server, made, "Planning", 10);
        var app = await Added(kind);
        // Graph keeps a calendar's colour; Exchange has none, so the app gives one of its own.
        if (kind == AccountKind.Microsoft) Assert.Equal("#C239B3", app.Calendar(made.Name).Info.Color);
        app.Vm.ShowDay(AccountServerTests.Day);
        Assert.Contains(app.Vm.Occurrences, o => o.Title == "Planning" && o.Calendar.Name == made.Name && o.Start.Hour == 10);
    }

    [Fact]
    public async Task WithoutAMicrosoftClientIdTheEditorSaysTheBuildHasNone()
    {
        var app = new AppHarness();
        var editor = await Add(app, e => e.IsMicrosoftChoice = true);
        Assert.Contains("built without a Microsoft application ID", editor.Unavailable);
        Assert.False(editor.SaveCommand.CanExecute(null));
        Assert.DoesNotContain(app.Vm.Accounts, a => a.Settings.Kind == AccountKind.Microsoft);
    }

    [Fact]
    public async Task RemovingAMicrosoftAccountSignsItOut()
    {
        var app = await Added(AccountKind.Microsoft);
        var account = app.Vm.Accounts.Single(a => a.Settings.Kind == AccountKind.Microsoft);
        await app.Factory.Microsoft!.GetTokenAsync(account.Settings, default);
        await app.Vm.RemoveAccountAsync(account);
        var error = await Assert.ThrowsAsync<AppException>(() => app.Factory.Microsoft.GetTokenAsync(account.Settings, default));
        Assert.True(error.IsAuthentication);
    }

    [Fact]
    public async Task ExchangeFetchesOnlyTheChangesSinceItsSyncStateAndStartsOverFromAnInvalidOne()
    {
        var (server, made) = await OnServer(AccountKind.Exchange);
        await AccountServerTests.Create(server, made, "First", 9);
        var app = await Added(AccountKind.Exchange);
        var calendar = app.Calendar(made.Name).Info;
        // Forgotten here but unchanged on the server, so a sync from the stored state leaves it out.
        calendar.Resources.Clear();
        await AccountServerTests.Create(server, made, "Second", 11);
        await app.Vm.SyncAllAsync();
        Assert.Equal(["Second"], Titles(app, made.Name));
        calendar.CTag = "not a sync state";
        await app.Vm.SyncAllAsync();
        Assert.Equal(["First", "Second"], Titles(app, made.Name));
    }

    [Fact]
    public async Task ADeletedExchangeCalendarIsGoneFromTheList()
    {
        var (_, made) = await OnServer(AccountKind.Exchange);
        var app = await Added(AccountKind.Exchange);
        await app.Vm.DeleteCalendarAsync(app.Calendar(made.Name));
        // Exchange moves it to Deleted Items, where the next sync must not find it again.
        await app.Vm.SyncAllAsync();
        Assert.Equal([$"Delete “{made.Name}”?"], app.Ui.Asked);
        Assert.DoesNotContain(app.Vm.Accounts.SelectMany(a => a.Calendars), c => c.Name == made.Name);
    }

    [Fact]
    public async Task AWrongExchangePasswordSaysSoAndOffersNoSaveAnyway()
    {
        var app = new AppHarness();
        var editor = await Add(app, Exchange(await AccountServerTests.Server.Value, "wrong"));
        Assert.Contains("didn't accept the user name or password", editor.Error);
        Assert.False(editor.CanSaveAnyway);
        Assert.DoesNotContain(app.Vm.Accounts, a => a.Settings.Kind == AccountKind.Exchange);
    }

    /// <summary>No name under .invalid ever resolves (RFC 6761): both attempts end at the name lookup.</summary>
    [Fact]
    public async Task WithNoServerTheExchangeServerIsLookedUpThenGuessed()
    {
        var app = new AppHarness();
        var progress = new List<string>();
        var editor = await Add(app, e =>
        {
            e.PropertyChanged += (_, p) => { if (p.PropertyName == nameof(e.Progress) && e.Progress.Length > 0) progress.Add(e.Progress); };
            (e.IsExchangeChoice, e.UserName, e.Password) = (true, "user@example.invalid", "password");
        });
        Assert.Equal(["Looking up your Exchange server…", "Signing in to mail.example.invalid…"], progress);
        Assert.Contains("couldn't find your Exchange server automatically, and mail.example.invalid didn't answer", editor.Error);
        Assert.True(editor.CanSaveAnyway);
    }
}
