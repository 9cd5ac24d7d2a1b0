// Stands in for the maker's shared library (not available): a plain SOAP 1.1 client for
// Exchange Web Services over HttpClient, signing in with Basic authentication.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RedCedar.Exchange;

/// <summary>
/// An error Exchange reported for a request: a SOAP fault, or an item whose ResponseClass is
/// Error. <see cref="Code"/> is its ResponseCode (ErrorItemNotFound, ErrorInvalidSyncStateData…),
/// which callers match to decide what to tell the user.
/// </summary>
public sealed class EwsException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class EwsClient
{
    public static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    public static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    readonly Uri _url;
    readonly AppIdentity _app;
    readonly HttpClient _http;
    readonly AuthenticationHeaderValue _auth;

    public EwsClient(Uri url, string user, string password, AppIdentity app, HttpMessageHandler? handler)
    {
        _url = url;
        _app = app;
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _auth = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
    }

    /// <summary>
    /// The service address from what a person typed: https is assumed when no scheme is given, and
    /// a bare host gets Exchange's usual path. Any other path is kept, so a server at
    /// http://127.0.0.1:port/anything works as given.
    /// </summary>
    public static Uri NormalizeUrl(string text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) throw new AppException("Enter the Exchange server's address.");
        if (!trimmed.Contains("://", StringComparison.Ordinal)) trimmed = "https://" + trimmed;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || uri.Host.Length == 0)
            throw new AppException($"“{text?.Trim()}” isn't a server address. Enter something like mail.example.com.");
        return uri.AbsolutePath == "/" ? new Uri(uri, "/EWS/Exchange.asmx") : uri;
    }

    /// <summary>
    /// Where an organisation's server usually is, from the domain of an e-mail address (mail.domain);
    /// "" when the name has no domain (DOMAIN\user), which NormalizeUrl then refuses.
    /// </summary>
    public static string GuessUrl(string email)
        => ExchangeAutodiscover.Domain(email) is { } domain ? $"https://mail.{domain}/EWS/Exchange.asmx" : "";

    /// <summary>The SOAP 1.1 envelope for a request body, asking for the Exchange 2013 schema.</summary>
    public static string Envelope(XElement body)
        => "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XAttribute(XNamespace.Xmlns + "t", Types),
            new XAttribute(XNamespace.Xmlns + "m", Messages),
            new XElement(Soap + "Header", new XElement(Types + "RequestServerVersion", new XAttribute("Version", "Exchange2013"))),
            new XElement(Soap + "Body", body)).ToString(SaveOptions.DisableFormatting);

    /// <summary>
    /// Sends one request and returns the reply's SOAP Body. A refused sign-in is an AppException
    /// with IsAuthentication; a fault, or with <paramref name="throwOnItemError"/> any response
    /// message whose ResponseClass is Error, is an <see cref="EwsException"/>.
    /// </summary>
    public async Task<XElement> CallAsync(XElement body, CancellationToken ct, bool throwOnItemError)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _url)
        {
            Content = new StringContent(Envelope(body), new UTF8Encoding(false), "text/xml"),
        };
        request.Headers.Authorization = _auth;
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{Messages.NamespaceName}/{body.Name.LocalName}\"");

        HttpResponseMessage response;
        string text;
        try
        {
            response = await _http.SendAsync(request, ct);
            text = await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw NetworkErrors.Describe(e, _url.Host, _app, "Check the Exchange server's address.");
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new AppException($"{_url.Host} didn't accept the user name or password. Some servers want "
                    + "DOMAIN\\user instead of the e-mail address.") { IsAuthentication = true };

            XElement? reply = null;
            try { reply = XElement.Parse(text).Element(Soap + "Body"); }
            catch (XmlException) { }
            // Exchange answers a fault with status 500, so a fault is looked for before the status.
            if (reply?.Element(Soap + "Fault") is { } fault)
                throw new EwsException(
                    fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "ResponseCode")?.Value
                        ?? fault.Element("faultcode")?.Value ?? "",
                    $"Exchange refused the request: {fault.Element("faultstring")?.Value ?? "no reason given"}.");
            if (!response.IsSuccessStatusCode)
                throw new AppException($"{_url.Host} couldn't answer ({(int)response.StatusCode} {response.ReasonPhrase}). "
                    + "Check the Exchange server's address.");
            if (reply is null)
                throw new AppException($"{_url.Host} didn't answer as an Exchange server. Check the Exchange server's address.");

            if (throwOnItemError && reply.Descendants().FirstOrDefault(e => e.Attribute("ResponseClass")?.Value == "Error") is { } error)
                throw new EwsException(error.Element(Messages + "ResponseCode")?.Value ?? "",
                    error.Element(Messages + "MessageText")?.Value ?? "Exchange couldn't do that.");
            return reply;
        }
    }
}
