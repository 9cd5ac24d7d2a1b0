/*
 * Wires the real main view model to real storage, a real secret store and a real account factory
 * in a temp directory, with a TestUi that records dialogs instead of showing them. A test queues
 * answers or sets functions on TestUi before the view model asks for them. StartAsync then runs
 * the same startup the window runs and waits for the first sync.
 */
using Calendar.Core;
using Calendar.Core.Accounts;
using Calendar.Services;
using Calendar.ViewModels;
using RedCedar.Secrets;
using RedCedar.SignIn;

namespace Calendar.Tests;

/// <summary>
/// Dialogs answered by the test: each question takes the next queued answer (else its first
/// button), and every other dialog runs the function the test sets.
/// </summary>
sealed class TestUi : IUiServices
{
    /// <summary>
    /// Answers are taken in the order the questions are asked. When the queue is empty, each
    /// question gets its first button.
    /// </summary>
    public Queue<string> Answers { get; } = new();
    public List<string> Asked { get; } = [];
    /// <summary>
    /// By default the file picker returns an empty path.
    /// </summary>
    public Func<string> PickFile { get; set; } = () => "";
    /// <summary>
    /// By default the account editor closes without saving.
    /// </summary>
    public Func<AccountEditorViewModel, Task<bool>> EditAccount { get; set; } = _ => Task.FromResult(false);
    public Func<CalendarInfoResult?> EditCalendar { get; set; } = () => null;
    /// <summary>
    /// By default the first calendar offered is chosen.
    /// </summary>
    public Func<IReadOnlyList<CalendarViewModel>, CalendarViewModel> ChooseCalendar { get; set; } = c => c[0];
    public List<OccurrenceViewModel> Reminders { get; } = [];
    public List<Uri> Opened { get; } = [];

    public Task<string> AskAsync(string title, string message, params string[] buttons)
    {
        Asked.Add(title);
        // A question asked with no buttons and no queued answer throws on buttons[0].
        return Task.FromResult(Answers.Count > 0 ? Answers.Dequeue() : buttons[0]);
    }

    public Task<string> PickCalendarFileAsync() => Task.FromResult(PickFile());
    public Task<bool> EditAccountAsync(AccountEditorViewModel editor) => EditAccount(editor);
    public Task ShowSettingsAsync(SettingsViewModel settings) => Task.CompletedTask;

    public Task<CalendarInfoResult?> EditCalendarAsync(string title, string name, string color,
        IReadOnlyList<AccountViewModel> accounts, AccountViewModel account) => Task.FromResult(EditCalendar());

    public Task<CalendarViewModel> ChooseCalendarAsync(string title, string message,
        IReadOnlyList<CalendarViewModel> calendars, CalendarViewModel selected) => Task.FromResult(ChooseCalendar(calendars));

    public void ShowReminder(OccurrenceViewModel occurrence, MainWindowViewModel main) => Reminders.Add(occurrence);
    public Task OpenUrlAsync(Uri uri) { Opened.Add(uri); return Task.CompletedTask; }
    public bool IsDarkTheme => false;
}

/// <summary>The main view model joined to the real store, secret store and account factory, as App joins them.</summary>
sealed class AppHarness
{
    public string Dir { get; }
    public TestUi Ui { get; } = new();
    public AppDataStore Store { get; }
    public ISecretStore Secrets { get; }
    public CalendarAccountFactory Factory { get; }
    public MainWindowViewModel Vm { get; }

    public AppHarness(string? googleClientId = null, string microsoftClientId = "", string? dir = null)
    {
        // Passing an existing dir reopens the store already there; otherwise a new temp directory
        // starting with "cal-" is created. Dir records which one was used.
        Store = new AppDataStore(Dir = dir ?? Directory.CreateTempSubdirectory("cal-").FullName);
        Secrets = new PlatformSecretStore(Store.Directory, CalendarApp.Identity);
        var http = CalDavClient.CreateHttpClient("Calendar/test");
        var builtIn = new Dictionary<string, OAuthClient>();
        // Without googleClientId there is no built-in Google client.
        if (googleClientId is not null) builtIn[SignInProviders.Google.Id] = new OAuthClient(googleClientId, null);
        var oauth = new OAuthService(http, _ => Task.CompletedTask, builtIn, CalendarApp.Identity);
        // By default the Microsoft client id is empty.
        Factory = new CalendarAccountFactory(Secrets, http, oauth, new MicrosoftAuth(Store.Directory, microsoftClientId));
        Vm = new MainWindowViewModel(Store, Factory, Ui);
    }

    /// <summary>Starts as the window's Opened handler does, and waits for the first sync.</summary>
    public static async Task<AppHarness> StartAsync(string? googleClientId = null, string microsoftClientId = "")
    {
        var harness = new AppHarness(googleClientId, microsoftClientId);
        await harness.Vm.StartAsync();
        return harness;
    }

    /// <summary>
    /// Looks across all accounts and returns the first calendar with that name; First throws if no
    /// calendar has it.
    /// </summary>
    public CalendarViewModel Calendar(string name) => Vm.Accounts.SelectMany(a => a.Calendars).First(c => c.Name == name);
}
