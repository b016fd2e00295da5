/*
 * Talks to the server at AppConfig.UcpUrl through the shared ApiClient.Http and maps its JSON
 * replies onto the Ucp* classes by their JsonPropertyName attributes. UcpClient keeps one bearer
 * token, cached in memory and stored in account.dat encrypted with Windows DPAPI. LoginAsync and
 * VerifyAsync store the token they receive. LogoutAsync, Forget and a 401 reply to any
 * authenticated request clear it. Send turns network failures and error replies into UcpException,
 * carrying the HTTP status and a message that can be shown to the user. The global using makes the
 * imaging namespace available in every file of the project.
 */
global using System.Windows.Media.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorleTro.Services;

/// <summary>
/// Reply of /me. The nested objects and lists start out non-null, so properties the server leaves
/// out do not turn into nulls.
/// </summary>
public class UcpMe
{
    [JsonPropertyName("account")]   public UcpAccount Account { get; set; } = new();
    [JsonPropertyName("character")] public UcpCharacter Character { get; set; } = new();
    [JsonPropertyName("characters")] public List<UcpCharacter> Characters { get; set; } = new();
    [JsonPropertyName("devices")]   public List<UcpDevice> Devices { get; set; } = new();
    [JsonPropertyName("links")]     public UcpLinks Links { get; set; } = new();
}

public class UcpAccount
{
    [JsonPropertyName("username")]   public string Username { get; set; } = "";
    [JsonPropertyName("adminLevel")] public int AdminLevel { get; set; }
    /// <summary>
    /// Unlike the other nested objects it has no default, so it stays null when the server leaves
    /// it out.
    /// </summary>
    [JsonPropertyName("adminRank")]  public UcpRank AdminRank { get; set; }
    [JsonPropertyName("accountId")]  public int AccountId { get; set; }
    [JsonPropertyName("pp")]         public long Pp { get; set; }
    [JsonPropertyName("club")]       public UcpClub? Club { get; set; }
}

public class UcpCharacter
{
    [JsonPropertyName("accountId")]  public int? AccountId { get; set; }
    [JsonPropertyName("name")]       public string Name { get; set; } = "";
    [JsonPropertyName("level")]      public UcpLevel Level { get; set; } = new();
    [JsonPropertyName("playtime")]   public long Playtime { get; set; }
    [JsonPropertyName("money")]      public UcpMoney Money { get; set; } = new();
    /// <summary>
    /// Kept as raw JSON because the server may send either an object or a plain string; JobLabel
    /// reads both shapes.
    /// </summary>
    [JsonPropertyName("job")]        public JsonElement Job { get; set; }
    [JsonPropertyName("portraitAt")] public long? PortraitAt { get; set; }

    /// <summary>
    /// Example: {"label":"Taxi"} and "Taxi" both give "Taxi". An object without label gives "-",
    /// and so do null and a missing property, whose default JsonElement kind is Undefined.
    /// </summary>
    public string JobLabel => Job.ValueKind switch
    {
        JsonValueKind.Object => Job.TryGetProperty("label", out var l) ? l.GetString() ?? "-" : "-",
        JsonValueKind.String => Job.GetString() ?? "-",
        _ => "-",
    };
}

public class UcpRank
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

public class UcpClub
{
    [JsonPropertyName("label")]   public string Label { get; set; } = "";
    [JsonPropertyName("color")]   public string Color { get; set; } = "";
    [JsonPropertyName("expires")] public long Expires { get; set; }
}

public class UcpLevel
{
    [JsonPropertyName("level")]       public int Level { get; set; }
    [JsonPropertyName("minutes")]     public long Minutes { get; set; }
    [JsonPropertyName("nextMinutes")] public long? NextMinutes { get; set; }
    [JsonPropertyName("progress")]    public double Progress { get; set; }
}

public class UcpMoney
{
    [JsonPropertyName("cash")] public long Cash { get; set; }
    [JsonPropertyName("bank")] public long Bank { get; set; }
}

public class UcpLinks
{
    [JsonPropertyName("profile")] public string? Profile { get; set; }
}

public class UcpDevice
{
    [JsonPropertyName("serial")]  public string? Serial { get; set; }
    [JsonPropertyName("device")]  public string? Device { get; set; }
    [JsonPropertyName("current")] public bool? Current { get; set; }
    [JsonPropertyName("last")]    public long? Last { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
}

/// <summary>
/// Reply of /login, /verify and /resend; each endpoint fills only some of these fields.
/// </summary>
public class UcpLoginResult
{
    [JsonPropertyName("token")]     public string? Token { get; set; }
    [JsonPropertyName("twoFactor")] public bool TwoFactor { get; set; }
    [JsonPropertyName("code")]      public string? Code { get; set; }
    [JsonPropertyName("email")]     public string? Email { get; set; }
    [JsonPropertyName("message")]   public string? Message { get; set; }
}

/// <summary>
/// Statuses are not only the server's own: a network failure becomes ServiceUnavailable, a missing
/// local token becomes Unauthorized, and a verify reply without a token becomes BadRequest.
/// </summary>
public class UcpException : Exception
{
    public HttpStatusCode Status { get; }
    public UcpException(HttpStatusCode status, string message) : base(message) => Status = status;
}

public static class UcpClient
{
    /// <summary>
    /// Null means either not loaded yet or no token, so while no token exists each read checks the
    /// file again.
    /// </summary>
    private static string? _token;

    private static string TokenFile => Path.Combine(AppConfig.DataDir, "account.dat");

    /// <summary>
    /// Reading Token can trigger a file read and a DPAPI decryption on first use.
    /// </summary>
    public static bool HasToken => !string.IsNullOrEmpty(Token);

    private static string? Token
    {
        get
        {
            if (_token is not null)
                return _token;
            try
            {
                if (File.Exists(TokenFile))
                {
                    // Unprotect gives null when decryption fails, for example when another Windows
                    // user wrote the file; the token then counts as absent.
                    byte[]? plain = Dpapi.Unprotect(File.ReadAllBytes(TokenFile));
                    _token = plain is null ? null : Encoding.UTF8.GetString(plain);
                }
            }
            catch { _token = null; }
            return _token;
        }
        set
        {
            // The memory copy is set first, so a failed file write still leaves the token usable
            // for this process.
            _token = value;
            try
            {
                // Null or empty deletes the stored file; Forget uses this path.
                if (string.IsNullOrEmpty(value))
                {
                    if (File.Exists(TokenFile)) File.Delete(TokenFile);
                    return;
                }
                Directory.CreateDirectory(AppConfig.DataDir);
                // Protect throws when DPAPI fails; the catch below swallows it, so the token is
                // then kept only in memory.
                File.WriteAllBytes(TokenFile, Dpapi.Protect(Encoding.UTF8.GetBytes(value)));
            }
            catch { }
        }
    }

    /// <summary>Csak a helyben tárolt tokent dobja el.</summary>
    public static void Forget() => Token = null;

    /// <summary>
    /// Builds the request with the version header, the bearer token when auth is set, and an
    /// optional JSON body. Error replies become UcpException, and a successful body is deserialized
    /// into T.
    /// </summary>
    private static async Task<T> Send<T>(HttpMethod method, string path, object? body = null, bool auth = false)
    {
        var req = new HttpRequestMessage(method, AppConfig.UcpUrl + path);
        HttpResponseMessage res;
        try
        {
            req.Headers.Add("X-Vex-Version", "1.1.0");
            if (auth)
            {
                // Checked before anything is sent, and reported as 401 like a server rejection;
                // nothing is cleared here because there is no token.
                if (!HasToken)
                    throw new UcpException(HttpStatusCode.Unauthorized, "Nem vagy bejelentkezve.");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            }
            if (body is not null)
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            try
            {
                res = await ApiClient.Http.SendAsync(req);
            }
            catch (Exception)
            {
                // Any send failure, such as DNS, connection or timeout, is reported as this one
                // message; the original exception is dropped.
                throw new UcpException(HttpStatusCode.ServiceUnavailable, "Nem érem el a UCP-t. Próbáld újra később.");
            }

            using (res)
            {
                string text = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                {
                    // Example: a 500 reply gives "Hiba (500)." unless the body is JSON with a
                    // string message property, which replaces it; bodies that are not JSON keep
                    // the default.
                    string message = $"Hiba ({(int)res.StatusCode}).";
                    try
                    {
                        using var doc = JsonDocument.Parse(text);
                        if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                            message = m.GetString() ?? message;
                    }
                    catch { }

                    // A szerver mondta, hogy érvénytelen a token — a helyieket is el kell dobni.
                    if (res.StatusCode == HttpStatusCode.Unauthorized && auth)
                        Forget();

                    throw new UcpException(res.StatusCode, message);
                }
                // Errors while deserializing are not wrapped, so they reach the caller as
                // JsonException.
                return JsonSerializer.Deserialize<T>(text)!;
            }
        }
        finally
        {
            // Disposed in finally, so the request is released on success, on an error reply and on
            // the early 401 throw alike.
            req.Dispose();
        }
    }

    public static async Task<UcpLoginResult> LoginAsync(string username, string password, string hwid)
    {
        var result = await Send<UcpLoginResult>(HttpMethod.Post, "/login",
            new { username, password, hwid, device = Environment.MachineName, version = "1.1.0" });
        // A reply without a token, such as a two-factor step, is returned unchanged so the caller
        // can go on with VerifyAsync.
        if (!string.IsNullOrEmpty(result.Token))
            Token = result.Token;
        return result;
    }

    public static async Task VerifyAsync(string codeToken, string code)
    {
        var result = await Send<UcpLoginResult>(HttpMethod.Post, "/verify", new { codeToken, code });
        // A successful reply without a token is treated the same as a wrong code.
        if (string.IsNullOrEmpty(result.Token))
            throw new UcpException(HttpStatusCode.BadRequest, "A kód nem jó.");
        Token = result.Token;
    }

    public static async Task<string> ResendAsync(string codeToken)
    {
        var result = await Send<UcpLoginResult>(HttpMethod.Post, "/resend", new { codeToken });
        return result.Message ?? "Új kódot küldtünk.";
    }

    public static Task<UcpMe> MeAsync()
        => Send<UcpMe>(HttpMethod.Get, "/me", auth: true);

    public static async Task LogoutAsync()
    {
        // Server errors are ignored, so the local token is cleared even when offline or already
        // expired.
        try { await Send<JsonElement>(HttpMethod.Post, "/logout", new { }, auth: true); }
        catch { }
        Forget();
    }

    public static async Task<string?> ProfileLinkAsync()
    {
        using JsonDocument doc = await Send<JsonDocument>(HttpMethod.Post, "/sso", new { to = "profil" }, auth: true);
        // The document is disposed at the end of the method, so the url string is read out before
        // returning; without a url property the result is null.
        return doc.RootElement.TryGetProperty("url", out JsonElement u) ? u.GetString() : null;
    }

    /// <summary>
    /// Does not go through Send, so it sends no version header and a 401 reply does not clear the
    /// token; any failure gives null.
    /// </summary>
    public static async Task<BitmapImage?> PortraitAsync()
    {
        if (!HasToken) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, AppConfig.UcpUrl + "/portrait");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            using HttpResponseMessage res = await ApiClient.Http.SendAsync(req);
            if (!res.IsSuccessStatusCode) return null;

            byte[] bytes = await res.Content.ReadAsByteArrayAsync();
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = new MemoryStream(bytes);
            // With OnLoad the whole stream is decoded during EndInit, and Freeze then lets the
            // image be used from other threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <remarks>
    /// Csak ugyanazon a gépen, ugyanazzal a felhasználóval olvasható vissza.
    /// </remarks>
    private static class Dpapi
    {
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn, string? szDataDescr, IntPtr pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Same layout as the Win32 DATA_BLOB: a byte count followed by a pointer to the bytes.
        /// </summary>
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// The CRYPTPROTECT_UI_FORBIDDEN flag: the call fails rather than show any prompt.
        /// </summary>
        private const int UiForbidden = 0x1;

        public static byte[] Protect(byte[] data)
            => Run(data, encrypt: true) ?? throw new InvalidOperationException("DPAPI");

        public static byte[]? Unprotect(byte[] data) => Run(data, encrypt: false);

        /// <summary>
        /// Copies the bytes into an unmanaged buffer, runs the DPAPI call and copies the result
        /// back. The input buffer is freed with FreeHGlobal; the output buffer is allocated by the
        /// API and must be freed with LocalFree.
        /// </summary>
        private static byte[]? Run(byte[] data, bool encrypt)
        {
            var input = new DataBlob { cbData = data.Length, pbData = Marshal.AllocHGlobal(data.Length) };
            var output = new DataBlob();
            try
            {
                Marshal.Copy(data, 0, input.pbData, data.Length);
                bool ok = encrypt
                    ? CryptProtectData(ref input, "dorneVia", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);
                // A failed call gives null: Protect turns it into an exception, and Unprotect
                // passes it to the Token getter.
                if (!ok)
                    return null;

                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(input.pbData);
                if (output.pbData != IntPtr.Zero)
                    LocalFree(output.pbData);
            }
        }
    }
}
