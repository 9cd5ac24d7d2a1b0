// Stands in for the maker's shared library (not available). The original signs in to Microsoft
// in the browser and keeps Microsoft's token cache under the data folder; Microsoft's sign-in
// service is a host service that is not rebuilt here. This stand-in completes a sign-in at once,
// without network, for the address it is given, hands out tokens of its own, and keeps the list
// of signed-in accounts in a small file under the cache folder so they stay signed in after a
// restart.
using System.Text.Json;

namespace RedCedar.SignIn;

/// <summary>The sign-in library's view of an account: which app it signed in to, and who.</summary>
public sealed record MicrosoftAccount(string ClientId, string? AccountId, string UserName);

public sealed class MicrosoftSignIn
{
    sealed record Entry(string ClientId, string UserName);

    readonly string _path;
    readonly object _gate = new();
    readonly Dictionary<string, string> _access = [];

    public MicrosoftSignIn(string cacheDir, string clientId, string[] scopes, AppIdentity app)
    {
        _path = Path.Combine(cacheDir, "microsoft-sign-in.json");
        ClientId = clientId;
    }

    /// <summary>The application ID this build was given; empty when none.</summary>
    public string ClientId { get; }

    public bool IsAvailable => ClientId.Length > 0;

    /// <summary>An account's own application ID when it has one, else the build's.</summary>
    public string ClientIdFor(string? accountClientId)
        => string.IsNullOrEmpty(accountClientId) ? ClientId : accountClientId;

    /// <summary>
    /// Completes at once for <paramref name="loginHint"/> (the browser is never opened). The same
    /// address under the same application keeps its account id, as Microsoft's does.
    /// </summary>
    public Task<(string AccountId, string Email)> SignInAsync(string clientId, string? loginHint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var email = string.IsNullOrWhiteSpace(loginHint) ? OAuthService.DefaultEmail : loginHint.Trim();
        lock (_gate)
        {
            var accounts = Load();
            var id = accounts.FirstOrDefault(a => a.Value.ClientId == clientId
                && a.Value.UserName.Equals(email, StringComparison.OrdinalIgnoreCase)).Key ?? Guid.NewGuid().ToString("N");
            accounts[id] = new Entry(clientId, email);
            Save(accounts);
            _access.Remove(id);
            return Task.FromResult((id, email));
        }
    }

    /// <summary>An access token for a signed-in account; one that signed out, or signed in to
    /// another application, has to sign in again.</summary>
    public Task<string> GetTokenAsync(MicrosoftAccount account, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (account.AccountId is not { } id || !Load().TryGetValue(id, out var entry) || entry.ClientId != account.ClientId)
                throw new AppException($"Microsoft's sign-in for {account.UserName} has expired. Choose Edit Account… and sign in again.")
                { IsAuthentication = true };
            if (!_access.TryGetValue(id, out var token))
                _access[id] = token = OAuthService.NewToken("access");
            return Task.FromResult(token);
        }
    }

    /// <summary>Forgets the account, so its next token request fails until it signs in again.</summary>
    public Task SignOutAsync(MicrosoftAccount account)
    {
        lock (_gate)
        {
            var accounts = Load();
            if (account.AccountId is { } id && accounts.Remove(id))
                Save(accounts);
            _access.Remove(account.AccountId ?? "");
        }
        return Task.CompletedTask;
    }

    Dictionary<string, Entry> Load()
        => File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path)) ?? [] : [];

    void Save(Dictionary<string, Entry> accounts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(accounts));
    }
}
