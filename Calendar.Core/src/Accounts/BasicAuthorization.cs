/*
 * Builds a fixed HTTP Basic header once from the UTF-8 user name and password, then returns it
 * unchanged for every request.
 */
using System.Text;

namespace Calendar.Core.Accounts;

public sealed class BasicAuthorization : IHttpAuthorization
{
    private readonly string _header;

    public BasicAuthorization(string userName, string password)
        => _header = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));

    public ValueTask<string> HeaderAsync(CancellationToken ct) => ValueTask.FromResult(_header);
    /// <summary>
    /// Returning false means a rejected credential is never refreshed or retried.
    /// </summary>
    public bool Reject() => false;
    public string? RejectedMessage => null;
}
