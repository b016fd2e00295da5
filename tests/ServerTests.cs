/*
 * Tests how ApiClient reads /info, how FileSync applies a manifest, and how AuthAsync signs the
 * join request. Each sync test uses its own URL prefix and file names so that files left by one
 * test cannot satisfy another; LocalFiles searches the temp tree above the FiveM folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorleTro.Services;

namespace NorleTro.Tests;

/// <summary>Start (server info) and Connect (file sync, signed join request).</summary>
public class ServerTests
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, the form the manifests carry.
    /// </summary>
    private static string Sha(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>Files under the game client's folder whose name holds <paramref name="part"/>.</summary>
    private static string[] LocalFiles(string part) =>
        Directory.EnumerateFiles(Path.GetDirectoryName(AppConfig.FiveMAppDir)!, "*", SearchOption.AllDirectories)
                 .Where(f => f.Contains(part)).ToArray();

    [Fact]
    public async Task Info_reply_is_read_with_news_changelog_featured_links_and_premium()
    {
        // Only /api/info answers, with every optional section filled in.
        FakeServer.Serve(r => r.Path == "/api/info" ? (200, """
            { "name": "dorneVia", "players": 12, "maxPlayers": 64, "hero": { "image": "hero.jpg" },
              "featured": [ { "tag": "event", "title": "Verseny", "url": "https://web.example/v" } ],
              "news": [ { "title": "Új autó", "author": "Admin", "tags": [ "frissítés" ], "text": "**Új**" } ],
              "changelog": [ { "version": "1.2", "items": [ "javítás" ] } ],
              "links": { "website": "https://web.example" }, "premium": { "url": "https://shop.example" },
              "minVersion": "1.0.0", "connect": "play.example:30120" }
            """) : (404, ""));

        var info = await new ApiClient().GetInfoAsync();

        Assert.Equal((12, 64, "hero.jpg"), (info.Players, info.MaxPlayers, info.Hero?.Image));
        Assert.Equal("Verseny", info.Featured.Single().Title);
        Assert.Equal(("Új autó", "Admin", "frissítés"), (info.News[0].Title, info.News[0].Author, info.News[0].Tags[0]));
        Assert.Equal("javítás", info.Changelog.Single().Items.Single());
        Assert.Equal(("https://web.example", "https://shop.example"), (info.Links.Website, info.Premium?.Url));
        Assert.Equal(("1.0.0", "play.example:30120"), (info.MinVersion, info.Connect));

        FakeServer.Serve(_ => (500, "down"));
        // A failing status throws HttpRequestException instead of returning null; App.OnStartup
        // catches this and opens the window with null info.
        await Assert.ThrowsAsync<HttpRequestException>(() => new ApiClient().GetInfoAsync());
    }

    [Fact]
    public async Task Sync_downloads_a_missing_file_once_then_reports_up_to_date()
    {
        // One file in a subfolder with a space in its name; its size of 5 is the length of
        // "hello".
        var manifest = JsonSerializer.Serialize(new { files = new[] { new { path = "stream/fresh car.txt", sha256 = Sha("hello"), size = 5 } } });
        (int, string) Answer(Seen r) => r.Path switch
        {
            "/sync1/manifest.json" => (200, manifest),
            "/sync1/stream/fresh car.txt" => (200, "hello"),
            _ => (404, ""),
        };
        var status = new List<string>();
        var sync = new FileSync();
        // Status messages are collected so the last one can be checked.
        sync.Status += status.Add;

        FakeServer.Serve(Answer);
        await sync.SyncAsync(FakeServer.Url + "/sync1");
        Assert.Contains(FakeServer.Requests, r => r.Path == "/sync1/stream/fresh car.txt");
        Assert.Equal("Fájlok frissítve.", status[^1]);
        Assert.Equal("hello", File.ReadAllText(LocalFiles("fresh car").Single()));

        FakeServer.Serve(Answer);
        // The second run finds a local hash that matches the manifest, and the cleared request
        // list shows that no file was fetched again.
        await sync.SyncAsync(FakeServer.Url + "/sync1");
        Assert.Equal("Minden fájl naprakész.", status[^1]);
        Assert.DoesNotContain(FakeServer.Requests, r => r.Path.EndsWith(".txt"));
    }

    [Fact]
    public async Task Sync_refuses_a_corrupt_download_and_leaves_no_file()
    {
        var manifest = JsonSerializer.Serialize(new { files = new[] { new { path = "corrupt.txt", sha256 = Sha("hello"), size = 5 } } });
        // Every path except the manifest returns "tampered", whose hash does not match.
        FakeServer.Serve(r => r.Path == "/sync2/manifest.json" ? (200, manifest) : (200, "tampered"));

        var ex = await Assert.ThrowsAsync<Exception>(() => new FileSync().SyncAsync(FakeServer.Url + "/sync2"));

        Assert.StartsWith("Sérült letöltés", ex.Message);
        // No file, not even a partial one, is left behind.
        Assert.Empty(LocalFiles("corrupt"));
    }

    [Fact]
    public async Task Sync_skips_a_path_that_climbs_out_of_its_root()
    {
        // "../outside.txt" leads out of the sync root.
        var manifest = JsonSerializer.Serialize(new { files = new[]
        {
            new { path = "../outside.txt", sha256 = Sha("x"), size = 1 },
            new { path = "inside.txt", sha256 = Sha("x"), size = 1 },
        } });
        FakeServer.Serve(r => r.Path == "/sync3/manifest.json" ? (200, manifest) : (200, "x"));

        // The bad entry is skipped rather than aborting the sync, so inside.txt is still
        // downloaded.
        await new FileSync().SyncAsync(FakeServer.Url + "/sync3");

        Assert.Contains(FakeServer.Requests, r => r.Path.EndsWith("inside.txt"));
        Assert.DoesNotContain(FakeServer.Requests, r => r.Path.Contains("outside"));
        Assert.Empty(LocalFiles("outside"));
    }

    /// <summary>Plays the game server: answers ok only to a body signed with the launcher's secret.</summary>
    private static (int, string) SignedAuth(Seen r)
    {
        // The signature is the lowercase hex HMAC-SHA256 of the raw body bytes under the shared
        // secret, compared with X-Vex-Signature; any difference gives 403.
        var sig = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("REPLACE_WITH_LAUNCHER_HMAC_SECRET"),
                                                          Encoding.UTF8.GetBytes(r.Body))).ToLowerInvariant();
        return r.Path == "/api/auth" && r.Headers.GetValueOrDefault("X-Vex-Signature") == sig
            ? (200, """{ "ok": true, "connect": "cfx.re/join/abc" }""")
            : (403, """{ "ok": false, "error": "bad_signature" }""");
    }

    [Fact]
    public async Task Auth_is_signed_and_carries_the_photo_receiver_only_while_it_runs()
    {
        FakeServer.Serve(SignedAuth);
        using var local = new LocalServer("0123456789abcdef0123456789abcdef");
        Assert.True(local.Start());

        // While the receiver runs, the signed body carries its port and key under client.
        var result = await new ApiClient().AuthAsync("hwid-1", local);

        Assert.Equal((true, "cfx.re/join/abc"), (result.Ok, result.Connect));
        var client = JsonDocument.Parse(FakeServer.Requests.Single().Body).RootElement.GetProperty("client");
        Assert.Equal(local.Port, client.GetProperty("port").GetInt32());
        Assert.Equal(local.Key, client.GetProperty("key").GetString());

        local.Dispose();
        FakeServer.Serve(SignedAuth);
        // Single works because Serve cleared the earlier request.
        Assert.True((await new ApiClient().AuthAsync("hwid-1", local)).Ok);
        var body = JsonDocument.Parse(FakeServer.Requests.Single().Body).RootElement;
        Assert.Equal("hwid-1", body.GetProperty("hwid").GetString());
        // After Dispose, client is sent as JSON null.
        Assert.Equal(JsonValueKind.Null, body.GetProperty("client").ValueKind);
    }

    [Fact]
    public async Task Auth_gives_the_status_when_the_reply_is_not_json()
    {
        FakeServer.Serve(_ => (502, "<html>Bad Gateway</html>"));

        var result = await new ApiClient().AuthAsync("hwid-1");

        // A reply that is not JSON gives Ok false with "http_" plus the status instead of
        // throwing.
        Assert.Equal((false, "http_502"), (result.Ok, result.Error));
    }
}
