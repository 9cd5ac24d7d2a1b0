using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Calendar.Core;
using Calendar.Core.Accounts;
using Calendar.Services;
using Calendar.ViewModels;
using Calendar.Views;
using RedCedar;
using RedCedar.Secrets;
using RedCedar.SignIn;
using RedCedar.UI;

namespace Calendar;

// The composition root: it wires the data store, the secret store, the accounts service,
// and the services' UI seams, then hands the main window its view model.
public class App : Application
{
	private MainWindowViewModel? _vm;
	private OpenRequests? _openRequests;

	public override void Initialize()
	{
		AvaloniaXamlLoader.Load(this);
	}

	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			// Fill in this app's identity before anything that reads it.
			AppMode.Initialize(CalendarApp.Identity, desktop.Args);

			var store = new AppDataStore(DataDirectory(desktop.Args));
			var secrets = new PlatformSecretStore(store.Directory, CalendarApp.Identity);
			// ToString(3) gives major.minor.build, e.g. "2.1.0"; an assembly with no version falls
			// back to "1.0" for the user agent.
			var version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0";
			var http = CalDavClient.CreateHttpClient($"Calendar/{version}");
			// The browser launcher below reads mainWindow, so the window must exist before
			// OAuthService is built.
			var mainWindow = new MainWindow(); // created up front: it's the sign-in window's parent
			var oauth = new OAuthService(http, async uri =>
				{
					// A false result from the launcher becomes an AppException, so sign-in reports
					// the failure instead of waiting for a browser that never opened.
					if (!await mainWindow.Launcher.LaunchUriAsync(uri))
					{
						throw new AppException("Calendar couldn't open your web browser to sign in.", null);
					}
				},
				BuiltInOAuthClients(), CalendarApp.Identity);
			// With no MicrosoftClientId in the metadata, an empty string is passed rather than
			// null.
			var microsoft = new MicrosoftAuth(store.Directory, Metadata("MicrosoftClientId") ?? string.Empty);
			var accounts = new CalendarAccountFactory(secrets, http, oauth, microsoft);
			var windowUi = new WindowUiServices(mainWindow);

			_vm = new MainWindowViewModel(store, accounts, windowUi, AppUpdates.Service(CalendarApp.Updates, typeof(App).Assembly, Metadata),
				// Close: save first, then shut down.
				close: () =>
				{
					// Saving before Shutdown keeps the quit command from losing unsaved state.
					_vm?.SaveNow();
					desktop.Shutdown();
				});

			mainWindow.DataContext = _vm;
			desktop.MainWindow = mainWindow;
			desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
			// ShutdownRequested saves on window close or system shutdown; Exit then releases the
			// view model's resources.
			desktop.ShutdownRequested += (_, _) => _vm.SaveNow();
			desktop.Exit += (_, _) => _vm.Shutdown();

			// The open-request server takes over the single instance's command line: a
			// second start that hands its items over opens the window and loads them here.
			_openRequests = OpenRequests.Start(this, CalendarApp.Identity, store.Directory, mainWindow,
				desktop.Args ?? [], _vm.OpenItemsAsync);
			// Disposed on Exit so the open-request server stops with the app.
			desktop.Exit += (_, _) => _openRequests?.Dispose();

			// Restore the account + loaded calendar after the window is up, so a failed refresh
			// can show an error.
			mainWindow.Opened += async (_, _) => await _vm.StartAsync();
		}

		base.OnFrameworkInitializationCompleted();
	}

	// The built-in sign-in providers: the ones whose OAuth clients this app supplies from its own
	// settings.
	private static Dictionary<string, OAuthClient> BuiltInOAuthClients()
	{
		var clients = new Dictionary<string, OAuthClient>();
		// Google is offered only when its client id is set; the client secret may be null.
		if (Metadata("GoogleClientId") is { } googleId)
		{
			clients[SignInProviders.Google.Id] = new OAuthClient(googleId, Metadata("GoogleClientSecret"));
		}
		return clients;
	}

	// A build-time setting from the assembly's metadata.
	private static string? Metadata(string key) =>
		AppMode.Setting(CalendarApp.Identity, typeof(App).Assembly, key);

	// `--data-dir <path>`: keep the data, and the Microsoft login, in another folder.
	internal static string? DataDirectory(string[] args)
	{
		// A missing args array is treated as empty. The flag counts only when a value follows it;
		// a trailing "--data-dir" yields null, so the default folder is used.
		var i = Array.IndexOf(args ?? [], "--data-dir");
		return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
	}

	private void OnAboutClicked(object? sender, EventArgs e)
	{
		// The pattern match checks both that the lifetime is desktop and that its main window is
		// this app's MainWindow.
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow window })
		{
			window.ShowAbout();
		}
	}

	private void OnSettingsClicked(object? sender, EventArgs e) => _vm?.OpenSettingsCommand.Execute(null);
}
