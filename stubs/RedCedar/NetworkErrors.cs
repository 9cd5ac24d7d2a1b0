// Stands in for the maker's shared library (not available): turns a failed connection into a
// sentence a person can act on.
using System.Net.Sockets;
using System.Security.Authentication;

namespace RedCedar;

public static class NetworkErrors
{
    /// <summary>
    /// Says in words why <paramref name="host"/> couldn't be reached, then adds the caller's hint
    /// (what the address should be). An AppException already worded is returned as it is.
    /// </summary>
    public static AppException Describe(Exception error, string host, AppIdentity app, string hint)
    {
        if (error is AppException worded) return worded;
        // The useful cause sits anywhere in the chain (HttpRequestException over SocketException,
        // TaskCanceledException over TimeoutException), so the whole chain is searched.
        var chain = new List<Exception>();
        for (var e = error; e is not null; e = e.InnerException) chain.Add(e);
        var socket = chain.OfType<SocketException>().FirstOrDefault()?.SocketErrorCode;
        var request = chain.OfType<HttpRequestException>().FirstOrDefault()?.HttpRequestError;

        string sentence =
            socket is SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain
                || request == HttpRequestError.NameResolutionError
                ? $"{app.Name} couldn't find {host}. Check the address and that this computer is online."
            : socket == SocketError.ConnectionRefused
                ? $"{host} refused the connection: nothing is answering at that address and port, or the server is down."
            : chain.Any(e => e is AuthenticationException) || request == HttpRequestError.SecureConnectionError
                ? $"{app.Name} couldn't make a secure connection to {host}: its certificate isn't trusted, or it doesn't speak HTTPS on that port."
            : socket == SocketError.TimedOut || chain.Any(e => e is TimeoutException or OperationCanceledException)
                ? $"{host} took too long to answer. Try again later."
            : socket is SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.NetworkDown
                ? $"{app.Name} couldn't reach {host}. Check that this computer is online."
            : $"{app.Name} couldn't talk to {host} ({error.Message}).";
        return new AppException(string.IsNullOrWhiteSpace(hint) ? sentence : sentence + " " + hint, error);
    }
}
