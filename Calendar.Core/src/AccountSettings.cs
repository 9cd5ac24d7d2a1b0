using System.Text.Json.Serialization;

namespace Calendar.Core;

/// <summary>
/// Non-secret account configuration, persisted as JSON. Credentials live in the secret store,
/// keyed by the account's <see cref="Id"/>.
/// </summary>
public sealed class AccountSettings
{
    /// <summary>
    /// Changing Id orphans the secrets stored under the keys SecretKeys builds from it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public AccountKind Kind { get; set; }

    /// <summary>Username for password-authenticated accounts (CalDAV, Exchange).</summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>CalDAV base URL for calendar discovery, or the Exchange Web Services endpoint.</summary>
    public string ServerUrl { get; set; } = string.Empty;

    /// <summary>Address for a read-only Internet feed.</summary>
    public string SubscriptionUrl { get; set; } = string.Empty;

    /// <summary>Resolved CalDAV principal home, discovered on first sync.</summary>
    public string? HomeUrl { get; set; }

    /// <summary>Which CalDAV service the account was added under, or null when it was added directly.</summary>
    public string? Provider { get; set; }

    /// <summary>Account identifier reported by Microsoft sign-in.</summary>
    public string? MicrosoftAccountId { get; set; }

    /// <summary>Application registration for OAuth accounts; empty uses Calendar's own.</summary>
    public string? ClientId { get; set; }

    /// <summary>True for password-authenticated accounts, which also store the username.</summary>
    [JsonIgnore]
    public bool UsesPassword => Kind is AccountKind.CalDav or AccountKind.Exchange;

    public static string LocalName => "Local Calendars";

    /// <summary>
    /// An unnamed Local account shows LocalName; any other unnamed account shows its UserName,
    /// which may also be empty.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name)
        ? (Kind == AccountKind.Local ? LocalName : UserName)
        : Name;
}
