/*
 * Drives the settings and account-editor view models against an app harness. Each choice is
 * checked three ways: it changes the main view model at once, it is written to the data folder,
 * and a second harness on that folder reads it back. The account tests replace the harness's
 * EditAccount and EditCalendar callbacks with code that fills the editor. They also queue answers
 * for confirmation prompts, so no dialog ever waits for a person.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Calendar.Core;
using Calendar.Services;
using Calendar.ViewModels;
using Calendar.Views;

namespace Calendar.Tests;

public class SettingsTests
{
    /// <summary>The main view model's sync timer, which only the interval setting drives.</summary>
    static DispatcherTimer Timer(MainWindowViewModel vm) => (DispatcherTimer)typeof(MainWindowViewModel)
        .GetField("_syncTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vm)!;

    /// <summary>Fills the editor as a person would and saves without reaching a server (nothing listens on port 9).</summary>
    static Task<bool> Fill(AccountEditorViewModel e, string name)
    {
        // A new subscription needs only a feed URL, and a new server account takes the generic
        // choice with credentials. An existing account is only renamed.
        if (e.IsNew && e.IsSubscription) e.SubscriptionUrl = "http://127.0.0.1:9/feed.ics";
        else if (e.IsNew) (e.IsOther, e.UserName, e.Password, e.ServerUrl) = (true, "me", "secret", "http://127.0.0.1:9/");
        e.Name = name;
        e.SaveAnywayCommand.Execute(null);
        // Returning true reports the dialog as saved to the caller.
        return Task.FromResult(true);
    }

    [Fact]
    public async Task Each_setting_applies_at_once_and_is_there_after_a_restart()
    {
        var h = await AppHarness.StartAsync();
        var s = new SettingsViewModel(h.Vm);

        s.WeekStart = s.WeekStarts.Single(w => w.Value == WeekStartSetting.Monday);
        s.DayStart = s.Hours[10];
        s.DefaultCalendar = s.WritableCalendars.Single(c => c.Name == "Work");
        s.DefaultDuration = s.Durations.Single(d => d.Minutes == 30);
        s.DefaultAlert = s.Alerts.Single(a => a.Minutes == 15);
        s.ShowAlerts = false;
        // An interval of zero minutes turns the sync timer off. Setting 30 afterwards must turn it
        // back on with that interval.
        s.SyncInterval = s.Intervals.Single(i => i.Minutes == 0);
        Assert.False(Timer(h.Vm).IsEnabled);
        s.SyncInterval = s.Intervals.Single(i => i.Minutes == 30);

        Assert.Equal((TimeSpan.FromMinutes(30), true), (Timer(h.Vm).Interval, Timer(h.Vm).IsEnabled));
        // The first visible day follows the chosen week start.
        Assert.Equal(DayOfWeek.Monday, h.Vm.Days[0].DayOfWeek);
        Assert.Equal(10, h.Vm.DayStartHour);
        await h.Vm.NewEventCommand.ExecuteAsync(null);
        Assert.True(h.Vm.Editor!.TryDraft(out var draft, out _));
        // A new draft takes the default calendar and duration. Its single alarm is the alert as a
        // negative offset: 15 minutes before becomes -15.
        Assert.Equal(("Work", 30.0, -15.0), (h.Vm.Editor.Calendar.Name, (draft.End - draft.Start).TotalMinutes, draft.Alarms.Single().TotalMinutes));

        // A second harness on the same folder sees only what the first one saved.
        var again = new AppHarness(dir: h.Dir);
        var s2 = new SettingsViewModel(again.Vm);
        // DefaultAlert.Minutes is nullable, hence the cast in the expected tuple.
        Assert.Equal((WeekStartSetting.Monday, 10, "Work", 30, (int?)15, false, 30),
            (s2.WeekStart.Value, s2.DayStart.Hour, s2.DefaultCalendar!.Name, s2.DefaultDuration.Minutes,
             s2.DefaultAlert.Minutes, s2.ShowAlerts, s2.SyncInterval.Minutes));
        Assert.Equal(DayOfWeek.Monday, again.Vm.Days[0].DayOfWeek);
    }

    [AvaloniaFact]
    public void The_window_views_follow_a_change_at_once()
    {
        // A headless window on a fresh temporary data folder.
        var window = WindowStartTests.Start(Path.Combine(Path.GetTempPath(), "cal-settings-" + Guid.NewGuid().ToString("N")));
        var s = new SettingsViewModel((MainWindowViewModel)window.DataContext!);
        s.WeekStart = s.WeekStarts.Single(w => w.Value == WeekStartSetting.Saturday);
        s.DayStart = s.Hours[6];
        s.DefaultDuration = s.Durations.Single(d => d.Minutes == 45);
        // Runs queued UI work so the bound grid has taken up the new values before it is read.
        Dispatcher.UIThread.RunJobs();
        var grid = window.GetLogicalDescendants().OfType<TimeGridView>().Single();
        Assert.Equal((6, 45, DayOfWeek.Saturday), (grid.DayStartHour, grid.DefaultDuration, grid.Days[0].DayOfWeek));
        window.Close();
    }

    [Fact]
    public async Task Settings_adds_subscribes_edits_reorders_and_removes_accounts()
    {
        var h = await AppHarness.StartAsync();
        var s = new SettingsViewModel(h.Vm);
        var opened = new List<(AccountKind, bool)>();
        // Records each editor the settings open, as its kind and whether it is new. New accounts
        // are named "Server" and existing ones are renamed.
        h.Ui.EditAccount = e => { opened.Add((e.Kind, e.IsNew)); return Fill(e, e.IsNew ? "Server" : "Renamed"); };

        Assert.False(s.EditAccountCommand.CanExecute(null)); // the local calendars are no account to edit
        await s.AddAccountCommand.ExecuteAsync(null);
        // Adding an account selects it, which is how the new server and feed are picked up.
        var server = s.SelectedAccount!;
        await s.AddSubscriptionCommand.ExecuteAsync(null);
        var feed = s.SelectedAccount!;
        s.SelectedAccount = server;
        await s.EditAccountCommand.ExecuteAsync(null);

        Assert.Equal([(AccountKind.CalDav, true), (AccountKind.Subscription, true), (AccountKind.CalDav, false)], opened);
        Assert.Equal("Renamed", server.DisplayName);
        // The password is kept in the secret store under a key built from the account id.
        Assert.Equal("secret", h.Secrets.Get(SecretKeys.Password(server.Settings.Id)));

        s.SelectedAccount = feed;
        // The order starts as local, server, feed. Two moves up take the feed from index 2 to
        // index 0, leaving the local account at index 1.
        s.MoveUpCommand.Execute(null);
        s.MoveUpCommand.Execute(null);
        Assert.Equal([feed, h.Vm.Accounts[1], server], h.Vm.Accounts);
        // The saved account order must match the on-screen order.
        Assert.Equal(h.Vm.Accounts.Select(a => a.Settings.Id), new AppDataStore(h.Dir).Load().Accounts.Select(a => a.Id));
        // One move down puts the feed back at index 1.
        s.MoveDownCommand.Execute(null);
        Assert.Same(feed, h.Vm.Accounts[1]);

        var id = server.Settings.Id;
        // Writes an account file so the removal can be checked to delete it.
        h.Store.SaveAccount(id, new AccountData());
        s.SelectedAccount = server;
        // With "Cancel" answered, the account must stay.
        h.Ui.Answers.Enqueue("Cancel");
        await s.RemoveAccountCommand.ExecuteAsync(null);
        Assert.Contains(server, h.Vm.Accounts);
        s.SelectedAccount = server; // a cancelled removal also moves the selection to the first account
        h.Ui.Answers.Enqueue("Remove");
        await s.RemoveAccountCommand.ExecuteAsync(null);

        // Both attempts asked the same question, using the renamed display name.
        Assert.Equal(["Remove “Renamed”?", "Remove “Renamed”?"], h.Ui.Asked);
        Assert.DoesNotContain(server, h.Vm.Accounts);
        // Removal clears the account's state entry, its data file and its stored password.
        Assert.DoesNotContain(new AppDataStore(h.Dir).Load().Accounts, a => a.Id == id);
        Assert.False(File.Exists(h.Store.AccountFile(id)));
        Assert.Null(h.Secrets.Get(SecretKeys.Password(id)));
    }

    [Fact]
    public async Task An_accounts_menu_edits_it_and_adds_a_calendar_to_it()
    {
        var h = await AppHarness.StartAsync();
        h.Ui.EditAccount = e => Fill(e, "Work server");
        await h.Vm.AddAccountCommand.ExecuteAsync(null);
        // The local account stays at index 0, so the added server is at index 1.
        var server = h.Vm.Accounts[1];
        AccountEditorViewModel? editor = null;
        h.Ui.EditAccount = e => { editor = e; return Fill(e, "Office"); };

        // Editing from the account's own menu opens a non-new editor with that account's id.
        await h.Vm.EditAccountAsync(server);
        Assert.Equal((false, server.Settings.Id), (editor!.IsNew, editor.Settings.Id));
        Assert.Equal("Office", server.DisplayName);

        var local = h.Vm.Accounts[0];
        // The callback answers with the new calendar's name, its colour and the account to put it
        // in.
        h.Ui.EditCalendar = () => new CalendarInfoResult("Trips", "#2E7D32", local);
        await h.Vm.NewCalendarInAsync(local);
        Assert.Contains("Trips", local.Calendars.Select(c => c.Name));
        Assert.Contains("Trips", new AppDataStore(h.Dir).LoadAccount(local.Settings.Id).Calendars.Select(c => c.Name));
    }

    [Fact]
    public async Task The_account_editor_fills_in_each_provider_checks_required_fields_and_cancels()
    {
        var h = await AppHarness.StartAsync();
        bool? closed = null;
        var errors = new List<string?>();
        h.Ui.EditAccount = async e =>
        {
            // Close receives whether the dialog saved; Cancel should pass false.
            e.Close = saved => closed = saved;
            // Each provider choice sets its help text and whether a server address field is shown.
            foreach (var (pick, help, server) in new (Action, string, bool)[]
            {
                (() => e.IsICloud = true, CalDavProvider.ICloud.Help, false),
                (() => e.IsGoogleChoice = true, "Google's sign-in page", false),
                (() => e.IsMicrosoftChoice = true, "For Outlook.com", false),
                (() => e.IsExchangeChoice = true, "An Exchange Server", true),
                (() => e.IsFastmail = true, CalDavProvider.Fastmail.Help, false),
                (() => e.IsYahoo = true, CalDavProvider.Yahoo.Help, false),
                (() => e.IsOther = true, CalDavProvider.Other.Help, true),
            })
            {
                pick();
                Assert.StartsWith(help, e.Help);
                Assert.Equal(server, e.ShowsServer);
            }
            Assert.Equal("caldav.example.com", e.ServerPlaceholder);
            // Three saves in a row, each with one more field filled. They show the order of the
            // checks: user name, then password, then server. The server check applies because the
            // generic choice was picked last.
            foreach (var type in new Action[] { () => { }, () => e.UserName = "me", () => e.Password = "pw" })
            {
                type();
                await e.SaveCommand.ExecuteAsync(null);
                errors.Add(e.Error);
            }
            // Cancelling closes without saving, so the callback returns false.
            e.CancelCommand.Execute(null);
            return closed!.Value;
        };

        await new SettingsViewModel(h.Vm).AddAccountCommand.ExecuteAsync(null);

        Assert.Equal(["Enter your user name or email address.", "Enter your password.", "Enter the server's address."], errors);
        Assert.False(closed);
        // Nothing was added, so only the local account remains, both in memory and on disk.
        Assert.Single(h.Vm.Accounts);
        Assert.Single(new AppDataStore(h.Dir).Load().Accounts);
    }

    [Fact]
    public void Stored_values_that_match_no_option_fall_back_and_opening_settings_saves_nothing()
    {
        // The harness is not started. The values stored below match none of the offered options.
        var h = new AppHarness();
        (h.Vm.State.SyncIntervalMinutes, h.Vm.State.DefaultDurationMinutes, h.Vm.State.DayStartHour) = (7, 50, 30);
        var s = new SettingsViewModel(h.Vm);
        // Each unmatched value falls back to a default: 15-minute sync, 60-minute duration and an
        // 8:00 day start.
        Assert.Equal((15, 60, 8), (s.SyncInterval.Minutes, s.DefaultDuration.Minutes, s.DayStart.Hour));
        // Opening the settings writes no state file.
        Assert.False(File.Exists(h.Store.FilePath));
    }

    [Fact]
    public async Task A_move_past_either_end_is_ignored_and_the_local_calendars_stay()
    {
        var h = await AppHarness.StartAsync();
        h.Ui.EditAccount = e => Fill(e, "Server");
        await h.Vm.AddAccountCommand.ExecuteAsync(null);
        var (local, server) = (h.Vm.Accounts[0], h.Vm.Accounts[1]);
        // Moving the first account up and the last one down are both ignored.
        h.Vm.MoveAccount(local, -1);
        h.Vm.MoveAccount(server, 1);
        // Removing the local account does nothing and asks nothing, as the empty question list
        // shows.
        await h.Vm.RemoveAccountAsync(local);
        Assert.Equal([local, server], h.Vm.Accounts);
        Assert.Empty(h.Ui.Asked);
    }
}
