/*
 * Drives UcpClient against FakeServer through login with token storage, the two-factor code step,
 * error-message mapping, dropping the token on a 401 or on logout, and an unreachable address. The
 * constructor runs before every test and calls UcpClient.Forget. The tests read
 * UcpClient.HasToken, which is static and shared between tests. Each test calls FakeServer.Serve,
 * which sets the replies and clears the requests recorded earlier, so indexes such as Requests[0]
 * refer to this test's calls only.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using NorleTro.Services;

namespace NorleTro.Tests;

/// <summary>Account: login, the code step, the account reply and the token's life.</summary>
public class AccountTests
{
    /// <summary>
    /// A canned /ucp/me reply with account, active character, other characters, devices and links;
    /// the login test reads a field from each part.
    /// </summary>
    private const string Me = """
        { "account": { "username": "Pista", "accountId": 7, "pp": 1500, "adminRank": { "name": "Admin" },
                       "club": { "label": "Gold", "color": "#FFD700", "expires": 1767225600000 } },
          "character": { "name": "Kovács Pista", "level": { "level": 4, "minutes": 600, "nextMinutes": 750, "progress": 0.8 },
                         "money": { "cash": 100, "bank": 2000 }, "job": { "label": "Rendőr" } },
          "characters": [ { "name": "Szabó Anna", "level": { "level": 2 } } ],
          "devices": [ { "serial": "AB12", "device": "PC", "current": true, "version": "1.1.0" } ],
          "links": { "profile": "https://ucp.example/p/7" } }
        """;

    public AccountTests() => UcpClient.Forget();

    /// <summary>
    /// A fake account server that gives out token on login and answers any other path only when
    /// Authorization is exactly "Bearer " + token; otherwise it returns a 401 with a message. The
    /// arms are checked in order, so login needs no header, and an unknown path with a valid header
    /// gets 500.
    /// </summary>
    private static (int, string) SignedIn(Seen r, string token) => r.Path switch
    {
        "/ucp/login" => (200, $$"""{ "token": "{{token}}" }"""),
        _ when r.Headers.GetValueOrDefault("Authorization") != "Bearer " + token => (401, """{ "message": "Lejárt belépés." }"""),
        "/ucp/me" => (200, Me),
        "/ucp/sso" => (200, """{ "url": "https://ucp.example/sso/abc" }"""),
        _ => (500, ""),
    };

    [Fact]
    public async Task Login_stores_the_token_and_the_account_is_read_with_it()
    {
        FakeServer.Serve(r => SignedIn(r, "tok-1"));

        // The credentials and hardware id travel as a JSON body; Requests[0] is this login because
        // Serve has just cleared the list.
        await UcpClient.LoginAsync("Pista", "titok", "hwid-1");
        Assert.True(UcpClient.HasToken);
        var login = JsonDocument.Parse(FakeServer.Requests[0].Body).RootElement;
        Assert.Equal(("Pista", "titok", "hwid-1"), (login.GetProperty("username").GetString(),
            login.GetProperty("password").GetString(), login.GetProperty("hwid").GetString()));

        var me = await UcpClient.MeAsync();
        // Club is nullable, hence the ?. on its label.
        Assert.Equal(("Pista", 7, "Admin", "Gold"), (me.Account.Username, me.Account.AccountId, me.Account.AdminRank.Name, me.Account.Club?.Label));
        Assert.Equal(("Kovács Pista", 4, 750L, "Rendőr"), (me.Character.Name, me.Character.Level.Level,
            me.Character.Level.NextMinutes, me.Character.JobLabel));
        Assert.Equal(2000, me.Character.Money.Bank);
        Assert.Equal("Szabó Anna", me.Characters.Single().Name);
        Assert.Equal(("AB12", true), (me.Devices[0].Serial, me.Devices[0].Current));
        // The fake serves /ucp/sso only with the stored token, so this also shows that the token
        // is sent on signed-in calls.
        Assert.Equal("https://ucp.example/sso/abc", await UcpClient.ProfileLinkAsync());
    }

    [Fact]
    public async Task Code_step_keeps_no_token_and_a_reply_without_one_is_a_wrong_code()
    {
        // Every other path, verify included, answers 200 with {"ok":true} and no token.
        FakeServer.Serve(r => r.Path switch
        {
            "/ucp/login" => (200, """{ "twoFactor": true, "code": "ct-1", "email": "p***@mail.example" }"""),
            "/ucp/resend" => (200, """{ "message": "Elküldtük újra." }"""),
            _ => (200, """{ "ok": true }"""),
        });

        var result = await UcpClient.LoginAsync("Pista", "titok", "hwid-1");
        // A twoFactor reply returns the code token and stores no account token.
        Assert.Equal((true, "ct-1"), (result.TwoFactor, result.Code));
        Assert.False(UcpClient.HasToken);

        Assert.Equal("Elküldtük újra.", await UcpClient.ResendAsync("ct-1"));
        // A 200 verify reply with no token in it is turned into a UcpException with the wrong-code
        // message instead of a success.
        var ex = await Assert.ThrowsAsync<UcpException>(() => UcpClient.VerifyAsync("ct-1", "123456"));
        Assert.Equal("A kód nem jó.", ex.Message);
        // Requests[^1] is the verify request, the last one made.
        var verify = JsonDocument.Parse(FakeServer.Requests[^1].Body).RootElement;
        Assert.Equal(("ct-1", "123456"), (verify.GetProperty("codeToken").GetString(), verify.GetProperty("code").GetString()));
        Assert.False(UcpClient.HasToken);
    }

    [Fact]
    public async Task Error_replies_give_the_servers_message_or_the_status()
    {
        FakeServer.Serve(_ => (403, """{ "message": "Hibás jelszó." }"""));
        var ex = await Assert.ThrowsAsync<UcpException>(() => UcpClient.LoginAsync("Pista", "rossz", "hwid-1"));
        // When the error body is JSON, its message becomes the exception text and the status is
        // kept.
        Assert.Equal((HttpStatusCode.Forbidden, "Hibás jelszó."), (ex.Status, ex.Message));

        FakeServer.Serve(_ => (500, "<html>oops</html>"));
        ex = await Assert.ThrowsAsync<UcpException>(() => UcpClient.LoginAsync("Pista", "titok", "hwid-1"));
        // A body that is not JSON falls back to the status: 500 gives "Hiba (500).".
        Assert.Equal("Hiba (500).", ex.Message);
    }

    [Fact]
    public async Task A_401_on_a_signed_in_call_drops_the_token()
    {
        FakeServer.Serve(r => SignedIn(r, "tok-2"));
        await UcpClient.LoginAsync("Pista", "titok", "hwid-1");
        // The server now expects a different token, so the stored one gets a 401.
        FakeServer.Serve(r => SignedIn(r, "other"));

        var ex = await Assert.ThrowsAsync<UcpException>(UcpClient.MeAsync);

        Assert.Equal(HttpStatusCode.Unauthorized, ex.Status);
        Assert.False(UcpClient.HasToken);
    }

    [Fact]
    public async Task An_unreachable_server_is_service_unavailable()
    {
        // Binding port 0 makes the OS pick a free port; stopping the listener leaves nothing on
        // it, so the connection is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var url = AppConfig.UcpUrl;
        AppConfig.UcpUrl = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/ucp";
        closed.Stop();
        // The address is restored in finally so that later tests still reach FakeServer even if an
        // assertion fails.
        try
        {
            var ex = await Assert.ThrowsAsync<UcpException>(() => UcpClient.LoginAsync("Pista", "titok", "hwid-1"));
            // A failed connection is reported as ServiceUnavailable instead of a raw network
            // exception.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, ex.Status);
        }
        finally { AppConfig.UcpUrl = url; }
    }

    [Fact]
    public async Task Logout_drops_the_token_even_when_the_server_fails()
    {
        FakeServer.Serve(r => SignedIn(r, "tok-3"));
        await UcpClient.LoginAsync("Pista", "titok", "hwid-1");

        // The stored token is valid, but /ucp/logout matches no arm, so the fake answers 500; the
        // token is dropped anyway.
        await UcpClient.LogoutAsync();

        Assert.Contains(FakeServer.Requests, r => r.Path == "/ucp/logout");
        Assert.False(UcpClient.HasToken);
    }
}
