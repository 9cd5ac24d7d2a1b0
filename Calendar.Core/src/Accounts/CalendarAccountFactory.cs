using RedCedar;
using RedCedar.SignIn;
using RedCedar.Secrets;

namespace Calendar.Core.Accounts;

/// <summary>Builds the transport for an account, and supplies its authorization.</summary>
public sealed class CalendarAccountFactory
{
    readonly HttpClient _http;

    public CalendarAccountFactory(ISecretStore secrets, HttpClient http, OAuthService? oauth = null,
        MicrosoftAuth? microsoft = null)
    {
        _http = http;
        Secrets = secrets;
        OAuth = oauth;
        Microsoft = microsoft;
    }

    public ISecretStore Secrets { get; }
    public OAuthService? OAuth { get; }
    /// Sign-in for Microsoft's hosted accounts.
    public MicrosoftAuth? Microsoft { get; }

    /// Whether Google sign-in is available in this build.
    public bool CanUseGoogle => OAuth?.BuiltInClient(SignInProviders.Google) is not null;
    /// Whether Microsoft sign-in is available in this build.
    public bool CanUseMicrosoft => Microsoft?.IsAvailable == true;

    /// <summary>
    /// Unknown kinds fall back to a local account. Passwords are read from the store when the
    /// account is built, not on each request.
    /// </summary>
    public ICalendarAccount Create(AccountSettings settings) => settings.Kind switch
    {
        AccountKind.CalDav => new CalDavAccount(settings,
            new CalDavClient(_http, settings.UserName, Password(settings))),
        AccountKind.Google => new CalDavAccount(settings,
            new CalDavClient(_http, GoogleAuthorization(settings))),
        AccountKind.Microsoft => new GraphCalendarAccount(settings,
            ct => MicrosoftOrThrow(settings).GetTokenAsync(settings, ct), _http),
        AccountKind.Exchange => new EwsCalendarAccount(settings, Password(settings)),
        AccountKind.Subscription => new SubscriptionAccount(settings, _http),
        _ => new LocalCalendarAccount(settings)
    };

    /// <summary>
    /// Same as <see cref="Create"/> but with a password that has been typed in BEFORE it is
    /// saved, so verification can run without the account ever existing. The CalDAV and EWS
    /// kinds are the only ones that read the stored password; everything else is delegated
    /// straight to <see cref="Create"/>.
    /// </summary>
    public ICalendarAccount CreateWithPassword(AccountSettings settings, string password)
        => settings.Kind switch
        {
            AccountKind.CalDav => new CalDavAccount(settings, new CalDavClient(_http, settings.UserName, password)),
            AccountKind.Exchange => new EwsCalendarAccount(settings, password),
            _ => Create(settings)
        };

    /// <summary>
    /// Google has no plain password route: its calendars answer only OAuth 2. The browser
    /// consent runs while the account is being added, before anything is stored, so the new
    /// tokens are presented here without being saved.
    /// </summary>
    public CalDavAccount CreateGoogle(AccountSettings settings, OAuthSignIn signIn,
        string? clientSecret = null)
    {
        // Hands the fresh sign-in to the OAuth service before tokens are requested, so the first
        // token request can reuse it.
        OAuthOrThrow(settings).Remember(settings.Id, signIn);

        // The new tokens are served from memory; nothing is written to the store here.
        ISecretStore secrets = new PendingSecret(Secrets, SecretKeys.RefreshToken(settings.Id),
            signIn.RefreshToken);
        // A custom client needs its secret read from the store, so it is shadowed too; the
        // built-in client reads no secret.
        if (!string.IsNullOrEmpty(settings.ClientId))
            // Always presented, even when empty: a value left over in the store from an
            // earlier account would make the account fail to refresh.
            secrets = new PendingSecret(secrets, SecretKeys.ClientSecret(settings.Id),
                clientSecret ?? string.Empty);

        // Token refreshes write to the wrapper, so a rotated refresh token also stays in memory.
        return new CalDavAccount(settings, new CalDavClient(_http, GoogleAuthorization(settings, secrets)));
    }

    /// <summary>
    /// A missing password becomes an empty string, so the server's refusal reports the problem.
    /// </summary>
    string Password(AccountSettings settings)
        => Secrets.Get(SecretKeys.Password(settings.Id)) ?? "";

    /// <summary>
    /// The rejection callback forgets the cached sign-in, so the next attempt starts a fresh token
    /// exchange.
    /// </summary>
    BearerAuthorization GoogleAuthorization(AccountSettings settings, ISecretStore? secrets = null)
        => new(
            ct => OAuthAccounts.GetAccessTokenAsync(OAuthOrThrow(settings), SignInProviders.Google,
                settings, secrets ?? Secrets, ct),
            () => OAuth?.Forget(settings.Id),
            "Google didn't accept the sign-in. Choose Edit Account… and sign in again. If it keeps happening, " +
            "check that the CalDAV API is turned on for this app.");

    /// <summary>
    /// A Google account works if the build has its own client or the account brings one.
    /// </summary>
    OAuthService OAuthOrThrow(AccountSettings settings)
        => OAuth is { } oauth && (CanUseGoogle || !string.IsNullOrEmpty(settings.ClientId))
            ? oauth
            : throw new AppException("This copy of Calendar was built without a Google client ID, " +
                "so it can't sign in to Google. See “Microsoft and Google accounts” in the README.");

    /// <summary>
    /// Checked when a token is requested, not when the account is built, so the account is created
    /// without a client ID.
    /// </summary>
    MicrosoftAuth MicrosoftOrThrow(AccountSettings settings)
        => Microsoft is { } ms && ms.ClientIdFor(settings).Length > 0
            ? ms
            : throw new AppException("This copy of Calendar was built without a Microsoft application ID, " +
                "so it can't sign in to Microsoft 365 or Outlook.com. See “Microsoft and Google accounts” in the README.");

    /// <summary>
    /// A view of another store presenting new secrets before the real store has had them,
    /// so the account can be checked with its own key names while the values are still only
    /// in memory. Nothing is persisted by this type.
    /// </summary>
    sealed class PendingSecret(ISecretStore inner, string key, string value) : ISecretStore
    {
        string _value = value;

        public string? Get(string k) => k == key ? _value : inner.Get(k);
        public void Set(string k, string? v)
        {
            // Writes to the shadowed key stay in memory; a null becomes an empty string rather
            // than falling through to the inner store.
            if (k == key) _value = v ?? "";
            else inner.Set(k, v);
        }
        /// <summary>
        /// Removal goes to the inner store only; the in-memory value survives it.
        /// </summary>
        public void RemovePrefix(string prefix) => inner.RemovePrefix(prefix);
    }
}
