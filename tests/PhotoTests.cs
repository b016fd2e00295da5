/*
 * Each test starts a real LocalServer with the settings key, whose Enabled delegate reads
 * SavePhotos, and posts photos as JSON data URLs with Origin and X-Vex-Key headers. Saved photos
 * are fetched back through /p/{id}, and each refusal is checked for its status code. Dispose stops
 * the receiver and turns SavePhotos back on for the other tests.
 */
using System.Net;
using System.Text.Json;
using NorleTro.Services;

namespace NorleTro.Tests;

/// <summary>Phone photos: the loopback receiver, started as the window starts it, and PhotoStore.</summary>
public sealed class PhotoTests : IDisposable
{
    /// <summary>
    /// The only origin these tests expect to be accepted.
    /// </summary>
    private const string PhoneOrigin = "https://cfx-nui-dornevia_phone";
    private static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00, 0xFF, 0xD9 };
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Turning SavePhotos off after Start still changes the reply, so the delegate is consulted per
    /// request.
    /// </summary>
    private readonly LocalServer _local = new(Settings.Current.LocalKey) { Enabled = () => Settings.Current.SavePhotos };

    public PhotoTests() => Assert.True(_local.Start());

    public void Dispose()
    {
        _local.Dispose();
        Settings.Current.SavePhotos = true;
    }

    private string Address(string path) => $"http://127.0.0.1:{_local.Port}{path}";

    /// <summary>
    /// By default it sends the receiver's own key and the phone origin, so each refusal test
    /// changes exactly one thing.
    /// </summary>
    private async Task<HttpResponseMessage> Post(string image, string? key = null, string origin = PhoneOrigin)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Address("/photo"))
        {
            Content = new StringContent(JsonSerializer.Serialize(new { image })),
        };
        req.Headers.Add("Origin", origin);
        req.Headers.Add("X-Vex-Key", key ?? _local.Key);
        return await Http.SendAsync(req);
    }

    [Fact]
    public async Task Photo_from_the_phone_is_saved_and_served_back()
    {
        var ping = JsonDocument.Parse(await Http.GetStringAsync(Address("/ping"))).RootElement;
        Assert.True(ping.GetProperty("ok").GetBoolean());

        using var res = await Post("data:image/jpeg;base64," + Convert.ToBase64String(Jpeg));

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var id = JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        // The returned id passes PhotoStore's name rule and serves back the exact bytes that were
        // posted.
        Assert.True(PhotoStore.IsValidName(id));
        Assert.Equal(Jpeg, await Http.GetByteArrayAsync(Address("/p/" + id)));
        // A name that is not a photo id gets 404 from /p/.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(Address("/p/settings.json"))).StatusCode);
    }

    [Fact]
    public async Task Photo_is_refused_for_a_wrong_key_a_foreign_origin_a_non_image_or_when_switched_off()
    {
        var photo = "data:image/jpeg;base64," + Convert.ToBase64String(Jpeg);

        // Per the test's name, a wrong key and a foreign origin both give 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(photo, key: new string('0', 32))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(photo, origin: "https://evil.example")).StatusCode);
        // Both a non-image type and an image type whose payload is not the test picture give 415.
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await Post("data:text/plain;base64,aGVsbG8=")).StatusCode);
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await Post("data:image/jpeg;base64,aGVsbG8=")).StatusCode);

        Settings.Current.SavePhotos = false;
        // With the other checks passing, switching saving off gives 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(photo)).StatusCode);
    }
}
