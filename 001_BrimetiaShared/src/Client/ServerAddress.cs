using System.Net;

namespace Brimetia.Shared.Client;

/// <summary>Where a server lives — the one value the client carries between sessions.
/// The HTTP(S) endpoint and the world's UDP host always share a machine, so remembering both
/// (and the handshake wiring that used to recompose them) was only ever a bug surface: here the
/// UDP side is literally <c>Http.Host</c>, and <c>https</c> means an encrypted channel, end to end.</summary>
public sealed record ServerAddress(Uri Http, string UdpHost)
{
    public const int DefaultHttpPort = 8080;

    /// <summary>True when the HTTP bootstrap runs over TLS.</summary>
    public bool Encrypted => Http.Scheme == Uri.UriSchemeHttps;

    /// <summary>What a player actually typed: <c>host</c>, <c>host:port</c> or a full URL, http or
    /// https. A bare host without a port keeps TLS when it names a domain (that is what a public
    /// server is) and falls back to plain HTTP on the default port otherwise (local/LAN).
    /// Null when nothing usable can be read out.</summary>
    public static ServerAddress? Parse(string input)
    {
        // A null input reads as empty. A trailing slash is dropped so "host/" and "host" parse
        // alike.
        string text = (input ?? "").Trim().TrimEnd('/');
        if (text.Length == 0) return null;
        if (!text.Contains("://"))
        {
            // Any colon counts as a port, so "example.org:443" goes to plain HTTP on that port.
            string head = text.Split(':')[0];            // strip any :port before deciding
            bool hasPort = text.Contains(':');
            // An IP literal or a dotless name such as "localhost" gets plain HTTP on port 8080. A
            // dotted name with no port gets https.
            bool domain = !hasPort && head.Contains('.') && !IPAddress.TryParse(head, out _);
            text = domain ? "https://" + text
                          : "http://" + text + (hasPort ? "" : $":{DefaultHttpPort}");
        }
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        if (uri.Host.Length == 0) return null;
        // Path, query and fragment are dropped. The base always ends in a slash so relative
        // requests resolve under it.
        return new ServerAddress(new Uri(uri.GetLeftPart(UriPartial.Authority) + "/"), uri.Host);
    }
}
