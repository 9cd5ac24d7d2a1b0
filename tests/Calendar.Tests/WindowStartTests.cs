using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Calendar.Core;
using Calendar.ViewModels;
using Calendar.Views;

[assembly: AvaloniaTestApplication(typeof(Calendar.Tests.TestAppBuilder))]
// The headless tests set up Avalonia's UI thread while view-model tests start DispatcherTimers on theirs;
// run side by side, one of them now and then takes the UI thread from the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calendar.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class WindowStartTests
{

    /// <summary>Runs the App's own start-up wiring on a desktop lifetime over a data folder.</summary>
    internal static MainWindow Start(string dir)
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = ["--data-dir", dir] };
        var app = new App { ApplicationLifetime = lifetime };
        app.Initialize();
        app.OnFrameworkInitializationCompleted();
        var window = (MainWindow)lifetime.MainWindow!;
        window.Show();
        return window;
    }

    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task A_first_start_shows_this_week_of_the_local_calendars_and_saves_on_close()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cal-start-" + Guid.NewGuid().ToString("N"));
        var window = Start(dir);
        var vm = (MainWindowViewModel)window.DataContext!;
        await Until(() => vm.Accounts.Count == 1 && vm.Accounts[0].Calendars.Count == 2);

        Assert.Equal(CalendarViewMode.Week, vm.ViewMode);
        Assert.Equal(7, vm.Days.Count);
        Assert.Contains(DateTime.Today, vm.Days);
        Assert.Equal(["Home", "Work"], vm.Accounts[0].Calendars.Select(c => c.Name));

        window.Close();
        Assert.True(File.Exists(Path.Combine(dir, "state.json")));
    }
}
