/*
 * Fetches server information and sends a signed login request to the API at AppConfig.ApiUrl, and
 * maps the JSON replies onto the plain data classes declared here. GetInfoAsync reads /info into a
 * ServerInfo, which nests the featured, news, changelog, premium, hero and links records.
 * AuthAsync builds a JSON body and signs those exact bytes with HMAC-SHA256. It posts the body
 * with the hex signature in a header and turns the reply, or a non-JSON failure, into an
 * AuthResult. Both calls use the one static HttpClient, which FileSync also uses for its
 * downloads.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorleTro.Services;

public class ChangelogInfo
{
    [JsonPropertyName("tags")]   public List<string> Tags { get; set; } = new();
    [JsonPropertyName("title")]  public string? Title { get; set; }
    [JsonPropertyName("text")]   public string? Text { get; set; }
    [JsonPropertyName("items")]  public List<string> Items { get; set; } = new();
    [JsonPropertyName("version")]public string Version { get; set; } = "";
    [JsonPropertyName("date")]   public string Date { get; set; } = "";
}

public class PremiumInfo
{
    [JsonPropertyName("url")]   public string? Url { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("text")]  public string Text { get; set; } = "";
    [JsonPropertyName("perks")] public List<string> Perks { get; set; } = new();
}

public class HeroInfo
{
    [JsonPropertyName("image")] public string? Image { get; set; }
}

public class FeaturedInfo
{
    [JsonPropertyName("tag")]   public string Tag { get; set; } = "";
    [JsonPropertyName("icon")]  public string? Icon { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("text")]  public string Text { get; set; } = "";
    [JsonPropertyName("url")]   public string Url { get; set; } = "";
    [JsonPropertyName("image")] public string? Image { get; set; }
}

public class NewsInfo
{
    [JsonPropertyName("title")]  public string Title { get; set; } = "";
    [JsonPropertyName("date")]   public string? Date { get; set; }
    [JsonPropertyName("author")] public string? Author { get; set; }
    [JsonPropertyName("tags")]   public List<string> Tags { get; set; } = new();
    [JsonPropertyName("text")]   public string? Text { get; set; }
    [JsonPropertyName("image")]  public string? Image { get; set; }
}

public class LinksInfo
{
    [JsonPropertyName("website")] public string? Website { get; set; }
    [JsonPropertyName("terms")]   public string? Terms { get; set; }
    [JsonPropertyName("rules")]   public string? Rules { get; set; }
}

/// <summary>
/// Top-level shape of the /info reply. When a key is missing, the list and Links properties start
/// as empty instances and the int counts stay 0.
/// </summary>
public class ServerInfo
{
    [JsonPropertyName("name")]         public string? Name { get; set; }
    [JsonPropertyName("tagline")]      public string? Tagline { get; set; }
    [JsonPropertyName("players")]      public int Players { get; set; }
    [JsonPropertyName("maxPlayers")]   public int MaxPlayers { get; set; }
    [JsonPropertyName("hero")]         public HeroInfo? Hero { get; set; }
    [JsonPropertyName("featured")]     public List<FeaturedInfo> Featured { get; set; } = new();
    [JsonPropertyName("news")]         public List<NewsInfo> News { get; set; } = new();
    [JsonPropertyName("changelog")]    public List<ChangelogInfo> Changelog { get; set; } = new();
    [JsonPropertyName("newsSource")]   public string? NewsSource { get; set; }
    [JsonPropertyName("premiumUrl")]   public string? PremiumUrl { get; set; }
    [JsonPropertyName("premium")]      public PremiumInfo? Premium { get; set; }
    [JsonPropertyName("minVersion")]   public string MinVersion { get; set; } = "";
    [JsonPropertyName("filesBaseUrl")] public string? FilesBaseUrl { get; set; }
    [JsonPropertyName("connect")]      public string Connect { get; set; } = "";
    [JsonPropertyName("discord")]      public string? Discord { get; set; }
    [JsonPropertyName("links")]        public LinksInfo Links { get; set; } = new();
}

/// <summary>
/// Reply of /auth. Ok is false unless the server sends true, and Error is also filled locally for
/// empty or non-JSON replies.
/// </summary>
public class AuthResult
{
    [JsonPropertyName("ok")]      public bool Ok { get; set; }
    [JsonPropertyName("error")]   public string? Error { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("connect")] public string? Connect { get; set; }
}

public class ApiClient
{
    /// <summary>
    /// Shared by every request in this program that goes through ApiClient.Http, so the 15-second
    /// timeout applies to all of them.
    /// </summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<ServerInfo> GetInfoAsync()
    {
        var json = await Http.GetStringAsync(AppConfig.ApiUrl + "/info");
        // A non-success status throws from GetStringAsync and malformed JSON throws JsonException
        // to the caller; only a literal JSON null becomes an empty ServerInfo.
        return JsonSerializer.Deserialize<ServerInfo>(json) ?? new ServerInfo();
    }

    /// <summary>HWID-alapú belépési kérés, HMAC-kal aláírt törzzsel.</summary>
    public async Task<AuthResult> AuthAsync(string hwid, LocalServer? local = null)
    {
        // A helyi szerver adatait csak akkor küldjük, ha tényleg elindult.
        object? client = local is { Running: true }
            ? new { port = local.Port, key = local.Key } : null;
        // When no running LocalServer is given, client is still written, as "client": null,
        // because anonymous-object properties are serialized even when null; ts is the current
        // Unix time in seconds.
        var body = JsonSerializer.Serialize(new
        {
            hwid,
            ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            version = "1.1.0",
            client,
        });
        // Az aláírt buffer a küldött buffer: küldéshez sosem sorosítunk újra,
        // mert a JSON-nak nincs kanonikus sorrendje.
        var sig = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("REPLACE_WITH_LAUNCHER_HMAC_SECRET"),
                                                          Encoding.UTF8.GetBytes(body))).ToLowerInvariant();

        // The body is sent as the same string that was hashed, so the server can recompute the
        // HMAC over the raw bytes it receives.
        using var req = new HttpRequestMessage(HttpMethod.Post,
            AppConfig.ApiUrl + "/auth");

        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.Add("X-Vex-Signature", sig);
        // The status code is not checked, so an error status that carries a JSON body still
        // deserializes into an AuthResult with the server's error and message.
        using var res = await Http.SendAsync(req);
        var raw = await res.Content.ReadAsStringAsync();
        // A body of JSON null yields Error "empty". Any parse failure, including an empty body,
        // lands in the catch, so an HTML 502 page gives Error "http_502".
        try { return JsonSerializer.Deserialize<AuthResult>(raw) ?? new AuthResult { Error = "empty" }; }
        // Nem JSON válasz: a státuszkódot adjuk vissza hibaként.
        catch { return new AuthResult { Error = "http_" + (int)res.StatusCode }; }
    }
}
