using Avalonia;
using Calendar.Core;
using Calendar.Core.Accounts;
using RedCedar.UI;

namespace Calendar;

static class Program
{
	// Initialization code. Don't use any Avalonia, third-party APIs or any SynchronizationContext-reliant
	// code before AppMain is called: things aren't initialized yet and stuff might break.
	[STAThread]
	public static void Main(string[] args)
	{
		// One running copy: a second start hands its calendar over and exits here. The mailbox
		// lives under the same data directory the app opens with --data-dir, so it must be
		// resolved the same way: either both isolated or both real.
		if (SingleInstance.HandedOff(CalendarApp.Identity, new AppDataStore(App.DataDirectory(args)).Directory, args))
		{
			// This copy handed its arguments to the running one, so it must not start a second UI.
			return;
		}
		BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
		// Runs only after the desktop lifetime returns, so any restart happens once the window has
		// closed.
		AppUpdates.RestartIfUpdated(args);
	}

	// Avalonia configuration, don't remove; also used by visual designer.
	public static AppBuilder BuildAvaloniaApp()
		=> AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.WithInterFont()
			.LogToTrace();
}
