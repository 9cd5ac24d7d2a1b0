namespace Calendar.Core.Accounts;

/// <summary>How a CalDAV request identifies itself.</summary>
public interface IHttpAuthorization
{
    /// <summary>The Authorization header for the next request, refreshing if need be.</summary>
    ValueTask<string> HeaderAsync(CancellationToken ct);

    /// <summary>
    /// A request was refused. For a Basic password the refusal is final, but for a bearer
    /// token it may just have expired: the caller retries exactly once on true.
    /// </summary>
    bool Reject();

    /// <summary>
    /// Shown to the reader once the refusal is final.
    /// </summary>
    string RejectedMessage { get; }
}
