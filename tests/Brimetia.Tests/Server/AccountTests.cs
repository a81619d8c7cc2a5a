using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Brimetia.Shared.Client;

namespace Brimetia.Tests.Server;

/// <summary>GameClient's HTTP jobs against the stand-in server: accounts, session, releases.</summary>
public sealed class AccountTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private const string Password = ServerFixture.Password;

    [Fact]
    public async Task Register_opens_a_session_under_the_name()
    {
        using var c = new GameClient(server.Url);
        var name = server.NewName();
        await c.RegisterAsync(name, Password);
        Assert.NotNull(c.Token);
        Assert.Equal(name, c.Name);
    }

    [Fact]
    public async Task Register_refuses_a_taken_name()
    {
        var name = server.NewName();
        using var first = new GameClient(server.Url);
        await first.RegisterAsync(name, Password);
        using var c = new GameClient(server.Url);
        // The same name in upper case is still 409, so names clash regardless of case.
        var refused = await Assert.ThrowsAsync<AccountRefused>(() => c.RegisterAsync(name.ToUpperInvariant(), Password));
        Assert.Equal(409, refused.Status);
        Assert.Null(c.Token);
    }

    [Fact]
    public async Task Login_opens_a_session_and_a_wrong_password_is_refused()
    {
        var name = server.NewName();
        // The first client is disposed before the second logs in, so the session needs no client
        // kept alive.
        using (var first = new GameClient(server.Url)) await first.RegisterAsync(name, Password);
        using var c = new GameClient(server.Url);
        var refused = await Assert.ThrowsAsync<AccountRefused>(() => c.LoginAsync(name, "pas-le-bon"));
        Assert.Equal(401, refused.Status);
        Assert.Null(c.Token);
        await c.LoginAsync(name, Password);
        Assert.NotNull(c.Token);
    }

    [Fact]
    public async Task An_account_from_before_passwords_is_403_at_login_then_claimed_with_its_code()
    {
        using var c = new GameClient(server.Url);
        // OldName is the fixture's account with no password, which login refuses with 403 until
        // claimed.
        var refused = await Assert.ThrowsAsync<AccountRefused>(() => c.LoginAsync(ServerFixture.OldName, Password));
        Assert.Equal(403, refused.Status);
        await c.ClaimAsync(ServerFixture.OldName, ServerFixture.OldCode, Password);
        Assert.NotNull(c.Token);
        // A fresh client logging in with the new password shows the claim stored it on the server.
        using var again = new GameClient(server.Url);
        await again.LoginAsync(ServerFixture.OldName, Password);
        Assert.Equal(ServerFixture.OldName, again.Name);
    }

    [Fact]
    public async Task A_claim_with_a_wrong_code_is_refused()
    {
        using var c = new GameClient(server.Url);
        var refused = await Assert.ThrowsAsync<AccountRefused>(() => c.ClaimAsync(ServerFixture.OldName, "ZZZZZ-ZZZZZ", Password));
        Assert.Equal(401, refused.Status);
        Assert.Null(c.Token);
    }

    [Fact]
    public async Task Logout_closes_the_session_on_the_server()
    {
        using var c = new GameClient(server.Url);
        await c.RegisterAsync(server.NewName(), Password);
        var token = c.Token;
        await c.LogoutAsync();
        Assert.Null(c.Token);
        // A raw HttpClient reuses the old token, so the 401 proves the server dropped the session
        // and not just the client.
        using var http = new HttpClient { BaseAddress = new Uri(server.Url) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/hub")).StatusCode);
    }

    [Fact]
    public async Task Entering_the_world_without_a_session_is_refused()
    {
        using var c = new GameClient(server.Url);
        // Without a token, ConnectAsync throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.ConnectAsync("127.0.0.1"));
    }

    [Fact]
    public async Task A_published_release_its_download_and_its_patch_manifest_are_offered()
    {
        File.WriteAllText(Path.Combine(server.ReleaseDir, "release.json"), """{"code":7,"name":"0.7"}""");
        File.WriteAllBytes(Path.Combine(server.ReleaseDir, "chaosward-windows.zip"), [1, 2, 3]);
        Directory.CreateDirectory(Path.Combine(server.ReleaseDir, "windows", "data"));
        File.WriteAllText(Path.Combine(server.ReleaseDir, "windows", "data", "carte.json"), "{}");
        using var c = new GameClient(server.Url);

        // release.json gives code 7; asked for android, with only the windows zip published, the
        // client gets null.
        var release = await c.GetReleaseAsync("windows");
        Assert.Equal(7, release?.Code);
        Assert.Null(await c.GetReleaseAsync("android"));
        using var http = new HttpClient();
        // DownloadUrl must point at the zip, whose bytes come back unchanged.
        Assert.Equal([1, 2, 3], await http.GetByteArrayAsync(c.DownloadUrl("windows", release!)));
        // The manifest lists only the file under windows, with its path relative to that folder
        // and a lower-case hex SHA-256 of its bytes "{}".
        var file = Assert.Single((await c.GetPatchManifestAsync())!.Files);
        Assert.Equal("data/carte.json", file.Path);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("{}"u8)), file.Sha256);
    }
}
