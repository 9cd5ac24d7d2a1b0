namespace Calendar.Core.Accounts;

/// <summary>A bearer access token in an HTTP <c>Authorization</c> header.</summary>
/// <remarks>
/// The token is fetched for each request, so a token that was forgotten after a rejection
/// is replaced on the next request.
/// </remarks>
public sealed class BearerAuthorization : IHttpAuthorization
{
	private readonly Func<CancellationToken, Task<string>> _token;
	private readonly Action _forget;

	public BearerAuthorization(Func<CancellationToken, Task<string>> token, Action forget, string rejectedMessage)
	{
		_token = token;
		_forget = forget;
		RejectedMessage = rejectedMessage;
	}

	/// <summary>
	/// The delegate is awaited on every call, so no token is kept here between requests.
	/// </summary>
	public async ValueTask<string> HeaderAsync(CancellationToken ct) => "Bearer " + await _token(ct);

	/// <summary>
	/// Calls the forget callback so the next HeaderAsync fetches a new token; always returns true,
	/// reporting the rejection as handled.
	/// </summary>
	public bool Reject()
	{
		_forget();
		return true;
	}

	public string RejectedMessage { get; }
}
