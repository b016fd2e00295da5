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

public class AuthResult
{
    [JsonPropertyName("ok")]      public bool Ok { get; set; }
    [JsonPropertyName("error")]   public string? Error { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("connect")] public string? Connect { get; set; }
}

public class ApiClient
{
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<ServerInfo> GetInfoAsync()
    {
        var json = await Http.GetStringAsync("http://game-server.example:30120/dornevia_core/launcher/info");
        return JsonSerializer.Deserialize<ServerInfo>(json) ?? new ServerInfo();
    }

    /// <summary>HWID-alapú belépési kérés, HMAC-kal aláírt törzzsel.</summary>
    public async Task<AuthResult> AuthAsync(string hwid, LocalServer? local = null)
    {
        // A helyi szerver adatait csak akkor küldjük, ha tényleg elindult.
        object? client = local is { Running: true }
            ? new { port = local.Port, key = local.Key } : null;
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

        using var req = new HttpRequestMessage(HttpMethod.Post,
            "http://game-server.example:30120/dornevia_core/launcher/auth");

        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.Add("X-Vex-Signature", sig);
        using var res = await Http.SendAsync(req);
        var raw = await res.Content.ReadAsStringAsync();
        try { return JsonSerializer.Deserialize<AuthResult>(raw) ?? new AuthResult { Error = "empty" }; }
        // Nem JSON válasz: a státuszkódot adjuk vissza hibaként.
        catch { return new AuthResult { Error = "http_" + (int)res.StatusCode }; }
    }
}
