/*
 * Drives a dialog that adds or edits a calendar account or subscription, and checks the connection
 * before the edits are kept. The constructor copies the existing settings and sets the backing
 * fields directly. Changing the provider choice updates the account kind, the client fields and
 * the dependent display properties. Save and SignInAgain run SaveCore, which goes through Validate
 * and BuildSettings and then signs in or connects for the chosen kind. Only when that connection
 * works are the edits copied onto Settings and Close invoked with true; SaveAnyway skips the
 * connection. One CancellationTokenSource per attempt gives the deadline and lets Cancel and
 * StopWaiting end the wait.
 */
using Calendar.Core;
using Calendar.Core.Accounts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RedCedar;
using RedCedar.Exchange;
using RedCedar.SignIn;

namespace Calendar.ViewModels;

/// <summary>
/// Adding or editing an account (or a subscription): connecting it, then saving it.
///
/// The connection comes first: the account is added only once the server has accepted it, or once
/// you've said to save it anyway (<see cref="CanSaveAnyway"/>).
/// </summary>
public sealed partial class AccountEditorViewModel : ObservableObject
{
    /// <summary>
    /// Gives the OAuth and Microsoft sign-in services, the secret store and the account builders
    /// used when connecting.
    /// </summary>
    private readonly CalendarAccountFactory _factory;
    /// <summary>
    /// Fixed at construction; unlocks the own-client fields and relaxes the availability checks.
    /// </summary>
    private readonly bool _development;
    /// <summary>
    /// Exists only while SaveCore is connecting; null at other times, so Cancel and StopWaiting
    /// then do nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public AccountEditorViewModel(CalendarAccountFactory factory, AccountSettings? existing, AccountKind kind,
        bool? development = null)
    {
        _factory = factory;
        // An explicit argument overrides AppMode.IsDevelopment.
        _development = development ?? AppMode.IsDevelopment;
        IsNew = existing is null;
        // Edits work on a copy, so an existing account is untouched until a connection or
        // SaveAnyway succeeds.
        Settings = existing is null ? new AccountSettings { Kind = kind } : Copy(existing);
        // Writing the backing fields rather than the properties raises no change notifications and
        // does not run OnChoiceChanged before the object is fully set up.
        _kind = Settings.Kind;
        // Any kind not handled here, subscriptions included, maps through the CalDAV provider id.
        // A new account with no provider starts on iCloud.
        _choice = Settings.Kind switch
        {
            AccountKind.Google => AccountChoice.Google,
            AccountKind.Microsoft => AccountChoice.Microsoft,
            AccountKind.Exchange => AccountChoice.Exchange,
            _ => CalDavProvider.ById(Settings.Provider ?? (IsNew ? CalDavProvider.ICloud.Id : null)).Id switch
            {
                "icloud" => AccountChoice.ICloud,
                "fastmail" => AccountChoice.Fastmail,
                "yahoo" => AccountChoice.Yahoo,
                _ => AccountChoice.Other,
            },
        };
        _userName = Settings.UserName;
        // A named provider's server comes from the provider, so the server box is filled only for
        // Exchange or the Other provider.
        _serverUrl = Settings.Kind == AccountKind.Exchange || Settings.Provider == CalDavProvider.Other.Id
            ? Settings.ServerUrl
            : "";
        _name = Settings.Name;
        _subscriptionUrl = Settings.SubscriptionUrl;

        // Runs last because it reads IsGoogle, IsMicrosoft and HasOwnClient, which need Settings,
        // _kind and _choice already set.
        LoadClient();
    }

    /// <summary>
    /// Fixed at construction; decides whether saving signs in and which labels, placeholders and
    /// help texts appear.
    /// </summary>
    public bool IsNew { get; }
    /// <summary>
    /// The working copy that SaveCore and SaveAnyway update in place once an edit is accepted.
    /// </summary>
    public AccountSettings Settings { get; }

    /// <summary>The password already saved for this account, used when none is typed again.</summary>
    public string? SavedPassword { get; init; }

    /// <summary>Set by the view: true means the account was saved.</summary>
    public Action<bool>? Close { get; set; }

    /// <summary>
    /// For existing accounts the title is the account's display name; an empty string replaces a
    /// null one.
    /// </summary>
    public string Title => IsNew ? (Kind == AccountKind.Subscription ? "New Calendar Subscription" : "Add Account") : Settings.DisplayName ?? "";

    // ==================== The choice ====================

    /// <summary>The account kind an account kind choice connects to.</summary>
    private static AccountKind KindOf(AccountChoice choice) => choice switch
    {
        AccountChoice.Google => AccountKind.Google,
        AccountChoice.Microsoft => AccountKind.Microsoft,
        AccountChoice.Exchange => AccountKind.Exchange,
        _ => AccountKind.CalDav,
    };

    /// <summary>
    /// A subscription overrides whatever provider choice is stored. That is why each Is* kind test
    /// below checks IsSubscription first.
    /// </summary>
    public bool IsCalDav => !IsSubscription && KindOf(Choice) == AccountKind.CalDav;
    public bool IsSubscription => Kind == AccountKind.Subscription;
    public bool IsGoogle => !IsSubscription && Choice == AccountChoice.Google;
    public bool IsMicrosoft => !IsSubscription && Choice == AccountChoice.Microsoft;
    public bool IsExchange => !IsSubscription && Choice == AccountChoice.Exchange;
    /// <summary>Google or Microsoft 365: sign in with a browser.</summary>
    public bool IsOAuth => IsGoogle || IsMicrosoft;
    /// <summary>CalDAV and Exchange connect with an account name and a password.</summary>
    public bool UsesPassword => IsCalDav || IsExchange;
    /// <summary>An Exchange mailbox is usually found automatically; an On-Premises one needs its server.</summary>
    public bool ShowsServer => IsExchange || IsCalDav && IsOtherProvider;

    /// <summary>
    /// Only existing OAuth accounts show that they are signed in; new ones still have to sign in.
    /// </summary>
    public bool ShowsSignedIn => IsOAuth && !IsNew;

    /// <summary>
    /// Only Exchange can leave the server blank, so only Exchange gets the automatic-lookup
    /// placeholder.
    /// </summary>
    public string ServerPlaceholder => IsExchange
        ? "Found automatically from your email address"
        : "caldav.example.com";

    /// <summary>A calendar account, as opposed to a subscription: connected or new.</summary>
    public bool IsAccount => !IsSubscription;

    /// <summary>
    /// Non-CalDAV choices fall to Other here; CalDAV-specific readers check IsCalDav first.
    /// </summary>
    public CalDavProvider Provider => Choice switch
    {
        AccountChoice.ICloud => CalDavProvider.ICloud,
        AccountChoice.Fastmail => CalDavProvider.Fastmail,
        AccountChoice.Yahoo => CalDavProvider.Yahoo,
        _ => CalDavProvider.Other,
    };

    /// <summary>
    /// Radio-button bindings: a setter acts only on true, so the unchecked button in a pair cannot
    /// clear the choice.
    /// </summary>
    public bool IsICloud { get => Choice == AccountChoice.ICloud; set { if (value) Choice = AccountChoice.ICloud; } }
    public bool IsGoogleChoice { get => Choice == AccountChoice.Google; set { if (value) Choice = AccountChoice.Google; } }
    public bool IsMicrosoftChoice { get => Choice == AccountChoice.Microsoft; set { if (value) Choice = AccountChoice.Microsoft; } }
    public bool IsExchangeChoice { get => Choice == AccountChoice.Exchange; set { if (value) Choice = AccountChoice.Exchange; } }
    public bool IsFastmail { get => Choice == AccountChoice.Fastmail; set { if (value) Choice = AccountChoice.Fastmail; } }
    public bool IsYahoo { get => Choice == AccountChoice.Yahoo; set { if (value) Choice = AccountChoice.Yahoo; } }
    public bool IsOther { get => Choice == AccountChoice.Other; set { if (value) Choice = AccountChoice.Other; } }

    /// <summary>
    /// Only Other asks the user for a server; the named providers supply their own.
    /// </summary>
    public bool IsOtherProvider => Choice == AccountChoice.Other;
    /// <summary>
    /// Shows the password help link only for CalDAV providers that have a help page.
    /// </summary>
    public bool HasPasswordLink => IsCalDav && Provider.PasswordHelpUrl is not null;

    /// <summary>
    /// Every computed property that reads Choice is listed here, so a property added later that
    /// depends on Choice needs adding too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Provider), nameof(Help), nameof(IsOtherProvider), nameof(HasPasswordLink), nameof(IsCalDav), nameof(IsGoogle), nameof(IsMicrosoft), nameof(IsExchange), nameof(IsOAuth), nameof(UsesPassword), nameof(ShowsServer), nameof(ServerPlaceholder), nameof(SaveLabel), nameof(Unavailable), nameof(IsUnavailable), nameof(ShowsSignedIn), nameof(ShowsClient), nameof(ShowsClientSecret), nameof(ClientIdLabel), nameof(ClientHelp))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private AccountChoice _choice;

    /// <summary>
    /// Runs after Choice changes through its property. It is not run for the constructor's direct
    /// field write.
    /// </summary>
    partial void OnChoiceChanged(AccountChoice value)
    {
        // The radio properties are not in the attribute list above, so they are raised here to
        // update every button.
        foreach (var property in new[] { nameof(IsICloud), nameof(IsGoogleChoice), nameof(IsMicrosoftChoice), nameof(IsExchangeChoice), nameof(IsFastmail), nameof(IsYahoo), nameof(IsOther) })
            OnPropertyChanged(property);
        // A subscription keeps its kind whatever is chosen; otherwise setting Kind raises its own
        // notifications for IsCalDav, Title and Help.
        if (!IsSubscription)
            Kind = KindOf(value);
        // The client fields follow the new kind, for example switching from Google to Microsoft
        // clears the client secret.
        LoadClient();
        // An error or save-anyway offer from an earlier attempt belongs to the previous choice, so
        // both are cleared.
        Error = null;
        CanSaveAnyway = false;
    }

    /// <summary>
    /// The CalDAV choices take their help text from the provider. Google and Microsoft word it
    /// differently for new and existing accounts.
    /// </summary>
    public string? Help
    {
        get
        {
            if (IsSubscription)
                return "Holidays, sports fixtures, school terms or a calendar someone shared with you: paste the address (it often starts with webcal://). Subscribed calendars are read-only and kept up to date automatically.";
            return Choice switch
            {
                AccountChoice.Google => IsNew
                    ? "Google's sign-in page opens in your browser, so Calendar never sees your password."
                    : "Google's sign-in page opens in your browser. Sign in again if Calendar says your sign-in has expired.",
                AccountChoice.Microsoft => IsNew
                    ? "For Outlook.com, Hotmail and Microsoft 365 (Exchange Online). Microsoft's sign-in page opens in your browser, so Calendar never sees your password."
                    : "Microsoft's sign-in page opens in your browser. Sign in again if Calendar says your sign-in has expired.",
                AccountChoice.Exchange => "An Exchange Server your organization runs (Exchange Web Services). Use your email address (or DOMAIN\\user) and your network password; with an email address the server is found automatically. For Exchange Online, choose Microsoft 365 instead.",
                _ => Provider.Help,
            };
        }
    }

    // ==================== Connecting ====================

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCalDav), nameof(IsSubscription), nameof(Title), nameof(Help))]
    private AccountKind _kind;

    /// <summary>Whether this is a developer build.</summary>
    public bool IsDevelopment => _development;
    /// <summary>The account's own client, saved with it (developer builds).</summary>
    private bool HasOwnClient => Settings.Kind == Kind && !string.IsNullOrEmpty(Settings.ClientId);

    /// <summary>
    /// Needs the OAuth service plus one of three things: a developer build, a configured Google
    /// client, or a client saved with the account.
    /// </summary>
    private bool IsGoogleAvailable => _factory.OAuth is not null && (_development || _factory.CanUseGoogle || HasOwnClient);
    /// <summary>
    /// Works the same way for Microsoft, needing the Microsoft sign-in service.
    /// </summary>
    private bool IsMicrosoftAvailable => _factory.Microsoft is not null && (_development || _factory.CanUseMicrosoft || HasOwnClient);

    [ObservableProperty] private string _clientId = string.Empty;
    [ObservableProperty] private string _clientSecret = string.Empty;

    /// <summary>Developer builds only: sign in with your own OAuth client.</summary>
    public bool ShowsClient => IsOAuth && _development;
    /// <summary>
    /// Only Google uses a client secret; a Microsoft application needs just its ID.
    /// </summary>
    public bool ShowsClientSecret => IsGoogle && _development;
    public string ClientIdLabel => IsMicrosoft ? "Application ID" : "Client ID";

    public string ClientHelp => IsMicrosoft
        ? "Filled in from CALENDAR_MICROSOFT_CLIENT_ID. A different value is kept with this account. Release builds don't show this."
        : "Filled in from the configured values (build settings, or CALENDAR_GOOGLE_CLIENT_ID and CALENDAR_GOOGLE_CLIENT_SECRET). A different value is kept with this account. Release builds don't show this.";

    /// <summary>Fills in the configured client for the current account kind.</summary>
    private void LoadClient()
    {
        // HasOwnClient compares the saved kind with the current one, so a client saved for Google
        // is not offered after switching to Microsoft.
        var own = HasOwnClient;
        if (IsGoogle)
        {
            // The built-in client is null when there is no OAuth service, and the fields then
            // become empty.
            var builtIn = _factory.OAuth?.BuiltInClient(SignInProviders.Google);
            ClientId = own ? Settings.ClientId! : (builtIn?.ClientId ?? string.Empty);
            // An own client's secret is not in the settings; it is read from the secret store
            // under the account's id.
            ClientSecret = own ? _factory.Secrets.Get(SecretKeys.ClientSecret(Settings.Id)) ?? string.Empty
                               : builtIn?.ClientSecret ?? string.Empty;
        }
        else
        {
            // A kind other than Google or Microsoft gets an empty client ID, unless the saved
            // client matches its kind.
            ClientId = own ? Settings.ClientId! : (IsMicrosoft ? _factory.Microsoft?.ClientId ?? string.Empty : string.Empty);
            ClientSecret = string.Empty;
        }
    }

    /// <summary>The typed client ID, or null when it's blank or the configured one.</summary>
    private string? EnteredClientId()
    {
        // Surrounding spaces are ignored, so " abc " matches a configured "abc".
        var id = ClientId.Trim();
        if (IsGoogle)
        {
            var builtIn = _factory.OAuth?.BuiltInClient(SignInProviders.Google);
            // Counts as the configured client only when both ID and secret match. With built-in ID
            // "abc" and secret "s", typing "abc" with secret "t" returns "abc", so the changed
            // secret is kept as the account's own.
            return id.Length == 0 || (id == builtIn?.ClientId && ClientSecret == (builtIn.ClientSecret ?? string.Empty))
                ? null : id;
        }
        // Microsoft has no secret, so matching the configured application ID alone means no own
        // client.
        return id.Length == 0 || id == _factory.Microsoft?.ClientId ? null : id;
    }

    /// <summary>The secret to save with the account (developer builds, Google only).</summary>
    public string? ClientSecretToSave =>
        _development && Settings.Kind == AccountKind.Google && !string.IsNullOrEmpty(Settings.ClientId)
            ? ClientSecret : null;

    // ==================== Account ====================

    [ObservableProperty] private string? _userName;
    /// <summary>
    /// Left empty on an existing account, it means keep the saved password (see EffectivePassword).
    /// </summary>
    [ObservableProperty] private string _password = string.Empty;
    /// <summary>
    /// Holds the server the user typed, and after a successful Exchange lookup the server that was
    /// found.
    /// </summary>
    [ObservableProperty] private string? _serverUrl;

    // ==================== Calendar details ====================

    [ObservableProperty] private string? _name;
    /// <summary>
    /// Checked by Validate and trimmed into the settings by BuildSettings.
    /// </summary>
    [ObservableProperty] private string? _subscriptionUrl;

    // ==================== Progress ====================

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>The OAuth refresh token a new sign-in produced; the view stores it with the account.</summary>
    public string? RefreshToken { get; private set; }

    /// <summary>
    /// While true, Save and SignInAgain cannot run, so a second connection cannot start during the
    /// first.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignInAgainCommand))]
    private bool _isWorking;

    /// <summary>
    /// Offered only after a connection failure that was not an authentication failure, for password
    /// accounts.
    /// </summary>
    [ObservableProperty] private bool _canSaveAnyway;

    /// <summary>
    /// Status text shown during a connection; emptied when it ends.
    /// </summary>
    [ObservableProperty] private string _progress = string.Empty;

    /// <summary>
    /// On an existing account a blank password box keeps the saved password rather than demanding a
    /// new one.
    /// </summary>
    public string PasswordPlaceholder => IsNew ? "Required" : "Unchanged";

    public bool HasError => !string.IsNullOrEmpty(Error);

    // ==================== Save ====================

    public string SaveLabel => IsNew
        ? IsSubscription ? "Subscribe"
          : IsGoogle ? "Sign In with Google"
          : IsMicrosoft ? "Sign In with Microsoft"
          : "Sign In"
        : "Save";

    /// <summary>Why Google or Microsoft sign-in isn't available in this build; otherwise null.</summary>
    public string? Unavailable => IsGoogle && !IsGoogleAvailable
        ? "This copy of Calendar was built without a Google client ID, so it can't sign in to Google yet. The README explains how to add one."
        : IsMicrosoft && !IsMicrosoftAvailable
        ? "This copy of Calendar was built without a Microsoft application ID, so it can't sign in to Microsoft yet. The README explains how to add one."
        : null;

    /// <summary>
    /// Blocks saving through CanSave and also stops Validate with the same message.
    /// </summary>
    public bool IsUnavailable => Unavailable is not null;

    /// <summary>
    /// CanSave and CanSignInAgain use the same condition; each command needs its own CanExecute
    /// name.
    /// </summary>
    private bool CanSave => !IsWorking && !IsUnavailable;
    private bool CanSignInAgain => !IsWorking && !IsUnavailable;

    /// <summary>
    /// Forces a new browser sign-in even for an existing account, for example after a sign-in has
    /// expired.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSignInAgain))]
    private Task SignInAgain() => SaveCore(signIn: true);

    /// <summary>
    /// Only new accounts connect by default. For an existing OAuth account this is a plain save
    /// unless its client changed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task Save() => SaveCore(signIn: IsNew);

    /// <summary>
    /// Validation or building errors show in Error without starting work; success calls Close with
    /// true.
    /// </summary>
    private async Task SaveCore(bool signIn)
    {
        Error = null;
        CanSaveAnyway = false;
        if (!Validate())
            return;

        // BuildSettings works on a fresh copy, so a failed connection leaves Settings unchanged.
        var candidate = BuildSettings();

        // Changing the client can change which account signs in, so sign in again; otherwise
        // just renaming is fine.
        if ((candidate.Kind == AccountKind.Google || candidate.Kind == AccountKind.Microsoft)
            && candidate.ClientId != Settings.ClientId)
            signIn = true;

        // Nothing to check without signing in, so renaming an OAuth account is applied directly
        // without a connection.
        if ((candidate.Kind == AccountKind.Google || candidate.Kind == AccountKind.Microsoft) && !signIn)
        {
            ApplyTo(Settings, candidate);
            Close?.Invoke(true);
            return;
        }

        // The timer starts now: 6 minutes to cover signing in through a browser, 60 seconds for a
        // server that only needs to answer.
        IsWorking = true;
        _cts = new CancellationTokenSource(
            candidate.Kind == AccountKind.Google || candidate.Kind == AccountKind.Microsoft
                ? TimeSpan.FromMinutes(6) : TimeSpan.FromSeconds(60));
        try
        {
            if (candidate.Kind == AccountKind.Google)
            {
                // The non-null assertion relies on Validate, which stops Google when it is
                // unavailable and so when the OAuth service is absent.
                var oauth = _factory.OAuth!;
                Progress = "Waiting for you to sign in with Google in your browser…";
                // An own client ID is paired with the secret typed in the form; otherwise the
                // built-in client is used.
                var client = candidate.ClientId is { Length: > 0 }
                    ? new OAuthClient(candidate.ClientId, ClientSecret)
                    : oauth.BuiltInClient(SignInProviders.Google);
                var signInResult = await oauth.SignInAsync(SignInProviders.Google, client,
                    string.IsNullOrWhiteSpace(candidate.UserName) ? null : candidate.UserName, _cts.Token);

                // The account that signed in is the one kept; what was typed only picks the
                // account in the browser.
                var email = signInResult.Email ?? throw new AppException("Google didn't say which account signed in. Try again.");
                // If the browser picked a different account than the one typed, the typed name is
                // replaced by the one that signed in.
                candidate.UserName = email;
                candidate.ServerUrl = CalDavAccount.GoogleServerUrl(email);
                // Cleared so calendar discovery starts again for the account that signed in.
                candidate.HomeUrl = null;
                if (string.IsNullOrWhiteSpace(candidate.Name))
                    candidate.Name = "Google";

                // The account is built from the sign-in just made, not from the token stored
                // for this account.
                Progress = "Finding your calendars…";
                var account = _factory.CreateGoogle(candidate, signInResult, ClientSecret);
                // Finding calendars runs off the calling thread, and an account with none is
                // refused. After this early return the finally block still runs and nothing is
                // applied.
                if ((await Task.Run(() => account.VerifyAsync(_cts.Token))).Count == 0)
                {
                    Error = "Signed in, but Google didn't list any calendars.";
                    return;
                }
                // Kept only once calendars were found; the view reads it after Close.
                RefreshToken = signInResult.RefreshToken;
            }
            else if (candidate.Kind == AccountKind.Microsoft)
            {
                Progress = "Waiting for you to sign in with Microsoft in your browser…";
                // ClientIdFor picks the client for this candidate; the sign-in returns the account
                // id and email kept with the account.
                var (accountId, email) = await _factory.Microsoft!.SignInAsync(_factory.Microsoft.ClientIdFor(candidate),
                    string.IsNullOrWhiteSpace(candidate.UserName) ? null : candidate.UserName, _cts.Token);
                candidate.MicrosoftAccountId = accountId;
                candidate.UserName = email;
                if (string.IsNullOrWhiteSpace(candidate.Name))
                    candidate.Name = email.EndsWith("@outlook.com", StringComparison.OrdinalIgnoreCase)
                        || email.EndsWith("@hotmail.com", StringComparison.OrdinalIgnoreCase)
                        ? "Outlook.com" : "Microsoft 365";

                Progress = "Finding your calendars…";
                var account = (GraphCalendarAccount)_factory.Create(candidate);
                // For Graph and EWS accounts VerifyAsync yields a number compared with zero; the
                // Google and CalDAV versions yield a collection checked with Count.
                if (await Task.Run(() => account.VerifyAsync(_cts.Token)) == 0)
                {
                    Error = "Signed in, but this account has no calendars.";
                    return;
                }
            }
            else if (candidate.Kind == AccountKind.Exchange)
            {
                // With no server given, the mailbox's server is looked up from the address; when
                // that finds nothing, the server guessed from the address is tried.
                var found = false;
                // This checks the form's field, not the candidate; BuildSettings already gave the
                // candidate a server guessed from the address.
                if (string.IsNullOrWhiteSpace(ServerUrl))
                {
                    Progress = "Looking up your Exchange server…";
                    // The user name is passed twice, once for the lookup and once as the login,
                    // together with the effective password.
                    var discovered = await Task.Run(() => ExchangeAutodiscover.FindAsync(
                        candidate.UserName!, candidate.UserName!, EffectivePassword, _cts.Token));
                    if (discovered is not null)
                    {
                        candidate.ServerUrl = discovered.AbsoluteUri;
                        found = true;
                        // Copied back into the form so the found server shows, and a later save
                        // can use it without another lookup.
                        ServerUrl = candidate.ServerUrl;
                    }
                }
                // Only the host is shown in the progress message.
                var url = EwsCalendarAccount.NormalizeUrl(candidate.ServerUrl);
                Progress = "Signing in to " + url.Host + "…";
                // The account is built with the effective password, so a blank box on an existing
                // account uses the saved password.
                var account = (EwsCalendarAccount)_factory.CreateWithPassword(candidate, EffectivePassword);
                try
                {
                    if (await Task.Run(() => account.VerifyAsync(_cts.Token)) == 0)
                    {
                        Error = "Signed in, but this mailbox has no calendars.";
                        return;
                    }
                }
                catch (AppException error) when (!found
                    && !error.IsAuthentication
                    && candidate.ServerUrl == EwsCalendarAccount.NormalizeUrl(EwsCalendarAccount.GuessUrl(candidate.UserName)).AbsoluteUri)
                {
                    // The server was only a guess, and it isn't one.
                    throw new AppException("Calendar couldn't find your Exchange server automatically, and "
                        + url.Host + " didn't answer as one. Enter the server's address (ask your IT department, "
                        + "or look in Outlook's account settings).", error);
                }
            }
            else if (candidate.Kind == AccountKind.CalDav)
            {
                // Only the host of the normalized server is shown while connecting.
                Progress = "Signing in to " + CalDavAccount.NormalizeServer(candidate.ServerUrl).Host + "…";
                var account = (CalDavAccount)_factory.CreateWithPassword(candidate, EffectivePassword);
                if ((await Task.Run(() => account.VerifyAsync(_cts.Token))).Count == 0)
                {
                    Error = "Signed in, but this account has no calendars Calendar can show.";
                    return;
                }
            }
            else
            {
                // A subscription is checked by downloading it once into a throwaway AccountData
                // rather than by a sign-in.
                Progress = "Downloading the calendar…";
                var account = (SubscriptionAccount)_factory.Create(candidate);
                var data = new AccountData();
                await Task.Run(() => account.SyncAsync(data, _cts.Token));
                if (string.IsNullOrWhiteSpace(candidate.Name))
                {
                    var name = data.Calendars.FirstOrDefault()?.Name;
                    // A blank name takes the first calendar's name from the feed, unless it only
                    // repeats what DisplayName already gives.
                    if (!string.IsNullOrEmpty(name) && name != candidate.DisplayName)
                        candidate.Name = name;
                }
            }

            // Settings is the object the owner holds, so copying onto it publishes the edits. Id
            // is not among the copied fields.
            ApplyTo(Settings, candidate);
            Close?.Invoke(true);
        }
        catch (AppException error)
        {
            Error = error.Message;
            // Saving anyway is offered only for password accounts, and not after a rejected login,
            // since that password would fail again.
            CanSaveAnyway = !error.IsAuthentication && UsesPassword;
        }
        catch (OperationCanceledException)
        {
            // This also catches Cancel and StopWaiting, not just the deadline, and reports them
            // the same way.
            Error = IsOAuth ? "Signing in took too long. Try again." : "The server took too long to answer.";
            CanSaveAnyway = UsesPassword;
        }
        finally
        {
            // Resetting IsWorking re-enables Save and SignInAgain whichever way the attempt ended.
            IsWorking = false;
            Progress = string.Empty;
            // The connection is over, so its deadline timer goes; Cancel and StopWaiting then
            // have nothing to cancel.
            _cts.Dispose();
            // Cleared so Cancel and StopWaiting later do nothing instead of using a disposed
            // source.
            _cts = null;
        }
    }

    /// <summary>The password to use: the one typed, or the password already saved for this account.</summary>
    private string EffectivePassword => Password is { Length: > 0 }
        ? Password
        : SavedPassword ?? string.Empty;

    /// <summary>Save the account as it is, without connecting; the calendars appear once it connects.</summary>
    [RelayCommand]
    private void SaveAnyway()
    {
        // The earlier save-anyway offer stays visible until the choice changes or another attempt
        // starts.
        Error = null;
        if (!Validate())
            return;
        // The settings are built and applied without any connection; for Exchange with no server
        // typed, the server kept is the one guessed from the address.
        ApplyTo(Settings, BuildSettings());
        Close?.Invoke(true);
    }

    /// <summary>
    /// Stops any connection in progress before closing with false, so Settings keeps its last
    /// accepted state.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        _cts?.Cancel();
        Close?.Invoke(false);
    }

    /// <summary>
    /// Ends the current wait without closing; SaveCore then reports that it took too long and stays
    /// open.
    /// </summary>
    public void StopWaiting() => _cts?.Cancel();

    /// <summary>
    /// Rules are checked in order and only the first failing one sets Error. The normalizers throw
    /// AppException for a bad address, which is caught below.
    /// </summary>
    private bool Validate()
    {
        try
        {
            if (IsSubscription)
            {
                // Called only for its check; the URL is normalized again when the account is
                // built.
                SubscriptionAccount.NormalizeUrl(SubscriptionUrl ?? string.Empty);
                return true;
            }
            else if (IsUnavailable)
                Error = Unavailable;
            else if (IsOAuth && _development && ClientId.Trim().Length == 0)
                Error = IsGoogle ? "Enter the Google client ID (see README)." : "Enter the Microsoft application ID (see README).";
            else if (IsGoogle && _development && EnteredClientId() is not null && ClientSecret.Length == 0)
                Error = "Enter the Google client secret.";
            else if (IsOAuth)
            {
                // Signing in is all there is to it.
                return true;
            }
            else if (string.IsNullOrWhiteSpace(UserName))
                Error = "Enter your user name or email address.";
            else if (string.IsNullOrEmpty(EffectivePassword))
                Error = "Enter your password.";
            else if (IsExchange && string.IsNullOrWhiteSpace(ServerUrl)
                && ExchangeAutodiscover.Domain(UserName) is null)
                Error = "Enter the Exchange server's address: it can only be found automatically from an email address.";
            else if (IsExchange && !string.IsNullOrWhiteSpace(ServerUrl))
                EwsCalendarAccount.NormalizeUrl(ServerUrl!);
            else if (ShowsServer && !IsExchange && string.IsNullOrWhiteSpace(ServerUrl))
                Error = "Enter the server's address.";
            else if (IsOtherProvider)
                CalDavAccount.NormalizeServer(ServerUrl!);
        }
        catch (AppException error)
        {
            // Turns a bad address into the message shown in the form.
            Error = error.Message;
        }
        // Callers clear Error first, so null means every rule passed.
        return Error is null;
    }

    /// <summary>
    /// Builds the settings the save would store, from the form, without changing Settings. Callers
    /// run Validate first, so the non-null assertions below hold.
    /// </summary>
    private AccountSettings BuildSettings()
    {
        // Starting from a copy of Settings keeps Id and any field this form doesn't edit.
        var result = Copy(Settings);
        result.Kind = Kind;
        result.Name = (Name ?? string.Empty).Trim();
        // Only OAuth accounts keep a client ID.
        if (Kind != AccountKind.Google && Kind != AccountKind.Microsoft)
            result.ClientId = null;

        if (Kind == AccountKind.Google || Kind == AccountKind.Microsoft)
        {
            // OAuth accounts have no CalDAV provider; their server and user name come from the
            // sign-in.
            result.Provider = null;
            if (Settings.Kind != Kind)
                // Starting OAuth from something else: the sign-in account comes from the browser.
                result.UserName = string.Empty;
            // An account keeps its own client if it has one (developer builds), unless it's
            // connecting now, in which case the client that will be used is recorded.
            result.ClientId = _development ? EnteredClientId()
                : Settings.Kind == Kind ? Settings.ClientId : null;
        }
        else if (Kind == AccountKind.Exchange)
        {
            result.Provider = null;
            result.UserName = UserName!.Trim();
            // A blank server becomes the URL guessed from the user name. Either way it is
            // normalized, so SaveCore's comparison with the guess uses the same form.
            result.ServerUrl = EwsCalendarAccount.NormalizeUrl(string.IsNullOrWhiteSpace(ServerUrl)
                ? EwsCalendarAccount.GuessUrl(result.UserName) : ServerUrl!).AbsoluteUri;
            if (string.IsNullOrWhiteSpace(result.Name))
                result.Name = "Exchange";
        }
        else if (Kind == AccountKind.CalDav)
        {
            // A named provider's server comes from the provider; only Other uses the typed server.
            result.Provider = Provider.Id;
            result.UserName = UserName!.Trim();
            result.ServerUrl = IsOtherProvider ? ServerUrl!.Trim() : Provider.ServerUrl;
            // The saved home URL belongs to the old server and user name, so changing either
            // clears it for discovery to run again.
            if (result.ServerUrl != Settings.ServerUrl || result.UserName != Settings.UserName)
                result.HomeUrl = null;
            // Named providers get their name as a default; Other is left blank.
            if (string.IsNullOrWhiteSpace(result.Name) && !IsOtherProvider)
                result.Name = Provider.Name;
        }
        else
        {
            // The URL passed Validate's check, which fails on a missing one, so the non-null
            // assertion holds.
            result.SubscriptionUrl = SubscriptionUrl!.Trim();
        }
        return result;
    }

    /// <summary>Copies the edited fields onto an existing account.</summary>
    public void ApplyTo(AccountSettings target) => ApplyTo(target, Settings);

    /// <summary>
    /// Copies every field the form edits, but not Id, so the target keeps its identity.
    /// </summary>
    private static void ApplyTo(AccountSettings target, AccountSettings source)
    {
        target.Kind = source.Kind;
        target.Name = source.Name;
        target.UserName = source.UserName;
        target.ServerUrl = source.ServerUrl;
        target.HomeUrl = source.HomeUrl;
        target.Provider = source.Provider;
        target.SubscriptionUrl = source.SubscriptionUrl;
        target.MicrosoftAccountId = source.MicrosoftAccountId;
        target.ClientId = source.ClientId;
    }

    /// <summary>
    /// A field-by-field copy that includes Id. A field added to AccountSettings needs adding here
    /// and in ApplyTo, or edits will drop it.
    /// </summary>
    private static AccountSettings Copy(AccountSettings s) => new()
    {
        Id = s.Id,
        Kind = s.Kind,
        Name = s.Name,
        UserName = s.UserName,
        ServerUrl = s.ServerUrl,
        HomeUrl = s.HomeUrl,
        Provider = s.Provider,
        SubscriptionUrl = s.SubscriptionUrl,
        MicrosoftAccountId = s.MicrosoftAccountId,
        ClientId = s.ClientId,
    };

    /// <summary>Asks the view to open the provider's password help page.</summary>
    [RelayCommand]
    private void OpenPasswordHelp()
    {
        // Providers without a help page do nothing; the link is hidden for them anyway through
        // HasPasswordLink.
        var url = Provider.PasswordHelpUrl;
        if (url is not null)
            OpenUrlRequested?.Invoke(new Uri(url));
    }

    /// <summary>
    /// Raised with the help page address; the view subscribes and opens it, since the view model
    /// does not open URLs itself.
    /// </summary>
    public event Action<Uri>? OpenUrlRequested;
}
