// Stands in for the maker's shared library (not available): finds an organisation's Exchange
// Web Services address from an e-mail address with Exchange's SOAP Autodiscover service.
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace RedCedar.Exchange;

public static class ExchangeAutodiscover
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace A = "http://schemas.microsoft.com/exchange/2010/Autodiscover";
    static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";
    const string Action = "http://schemas.microsoft.com/exchange/2010/Autodiscover/Autodiscover/GetUserSettings";
    static readonly HttpClient Http = new();

    /// <summary>The domain of an e-mail address; null for anything else (DOMAIN\user, a bare name).</summary>
    public static string? Domain(string? address)
    {
        var at = address?.Trim().LastIndexOf('@') ?? -1;
        var domain = at > 0 ? address!.Trim()[(at + 1)..] : "";
        return domain.Contains('.') && Uri.CheckHostName(domain) == UriHostNameType.Dns ? domain.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Asks the domain itself, then autodiscover.&lt;domain&gt;, for the mailbox's EWS address,
    /// giving each a few seconds: a domain without Autodiscover usually never answers at all.
    /// Null when neither gives one. Only the caller's own cancellation is thrown.
    /// </summary>
    public static async Task<Uri?> FindAsync(string email, string user, string password, CancellationToken ct)
    {
        if (Domain(email) is not { } domain) return null;
        foreach (var host in new[] { domain, "autodiscover." + domain })
        {
            var url = $"https://{host}/autodiscover/autodiscover.svc";
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(Request(url, email.Trim()), new UTF8Encoding(false), "text/xml") };
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
                request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{Action}\"");
                using var response = await Http.SendAsync(request, timeout.Token);
                if (!response.IsSuccessStatusCode) continue;
                var settings = XElement.Parse(await response.Content.ReadAsStringAsync(timeout.Token))
                    .Descendants(A + "UserSetting").ToDictionary(s => (string?)s.Element(A + "Name") ?? "", s => (string?)s.Element(A + "Value"));
                // The external address works from anywhere; the internal one only inside the network.
                foreach (var name in new[] { "ExternalEwsUrl", "InternalEwsUrl" })
                    if (Uri.TryCreate(settings.GetValueOrDefault(name), UriKind.Absolute, out var ews)) return ews;
            }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        ct.ThrowIfCancellationRequested();
        return null;
    }

    static string Request(string url, string email) => new XElement(Soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "wsa", Wsa),
        new XElement(Soap + "Header",
            new XElement(A + "RequestedServerVersion", "Exchange2010"),
            new XElement(Wsa + "Action", Action),
            new XElement(Wsa + "To", url)),
        new XElement(Soap + "Body", new XElement(A + "GetUserSettingsRequestMessage", new XElement(A + "Request",
            new XElement(A + "Users", new XElement(A + "User", new XElement(A + "Mailbox", email))),
            new XElement(A + "RequestedSettings",
                new XElement(A + "Setting", "ExternalEwsUrl"), new XElement(A + "Setting", "InternalEwsUrl")))))).ToString(SaveOptions.DisableFormatting);
}
