/*
 * Table-driven tests of two pure helpers: ServerAddress.Parse, which turns typed text into an HTTP
 * base address, a UDP host and a TLS flag, and AccountRules, which sets the name and password
 * limits. Each InlineData row is one input and its expected result.
 */
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;

namespace Brimetia.Tests.Shared;

public class AddressAndAccountTests
{
    [Theory]
    [InlineData("localhost", "http://localhost:8080/", "localhost", false)]           // dotless name: plain http, default port
    [InlineData("127.0.0.1", "http://127.0.0.1:8080/", "127.0.0.1", false)]           // dotted IP is not a domain
    [InlineData("play.example.org", "https://play.example.org/", "play.example.org", true)] // domain: TLS
    [InlineData("example.org:9000", "http://example.org:9000/", "example.org", false)] // any port: plain http
    [InlineData(" https://example.org:8443/api/x?q=1 ", "https://example.org:8443/", "example.org", true)] // path dropped
    [InlineData("localhost/", "http://localhost:8080/", "localhost", false)]          // trailing slash ignored
    public void Parse_reads_what_a_player_types(string typed, string http, string udp, bool encrypted)
    {
        // The ! is only for the usable inputs in this theory; unusable inputs are tested
        // separately below.
        var a = ServerAddress.Parse(typed)!;
        Assert.Equal(http, a.Http.ToString());
        Assert.Equal(udp, a.UdpHost);
        Assert.Equal(encrypted, a.Encrypted);
    }

    /// <summary>
    /// Null, blank text and a non-HTTP scheme must all give null rather than throw.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("ftp://example.org")]
    public void Parse_gives_null_for_unusable_input(string? typed) => Assert.Null(ServerAddress.Parse(typed!));

    /// <summary>
    /// Rows test the 3-character and 24-character limits from both sides, the allowed punctuation,
    /// a non-ASCII letter and null.
    /// </summary>
    [Theory]
    [InlineData("abc", true)]
    [InlineData("Jo_e-9", true)]
    [InlineData("ab", false)]
    [InlineData("abcdefghijklmnopqrstuvwx", true)]   // 24
    [InlineData("abcdefghijklmnopqrstuvwxy", false)] // 25
    [InlineData("élodie", false)]
    [InlineData(null, false)]
    public void ValidName_allows_3_to_24_ascii_letters_digits_dash_underscore(string? name, bool ok) =>
        Assert.Equal(ok, AccountRules.ValidName(name!));

    [Theory]
    [InlineData(7, false)]
    [InlineData(8, true)]
    [InlineData(128, true)]
    [InlineData(129, false)]
    public void ValidPassword_checks_length_8_to_128(int length, bool ok) =>
        Assert.Equal(ok, AccountRules.ValidPassword(new string('é', length)));

    [Fact]
    public void ValidPassword_rejects_null() => Assert.False(AccountRules.ValidPassword(null!));
}
