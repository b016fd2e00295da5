using System.Diagnostics;
using System.Text;

namespace NorleTro.Services;

/// <summary>
/// FiveM indítása / csatlakoztatás a fivem:// protokollon keresztül.
/// </summary>
public static class FiveMStarter
{
    /// <summary>
    /// True when FiveM.exe sits in the parent folder of FiveMAppDir, or when FiveMAppDir itself
    /// exists.
    /// </summary>
    public static bool IsInstalled()
    {
        // A FiveM adatmappa mellett a szülőmappában lévő exe-t is nézzük.
        var parent = System.IO.Path.GetDirectoryName(AppConfig.FiveMAppDir)!;
        return File.Exists(System.IO.Path.Combine(parent, "FiveM.exe"))
            || Directory.Exists(AppConfig.FiveMAppDir);
    }

    /// <summary>
    /// Matches any process whose name starts with "FiveM", ignoring case; reading ProcessName can
    /// throw for a process that has just exited, and that case counts as no match.
    /// </summary>
    public static bool IsRunning()
        => Process.GetProcesses().Any(p =>
        {
            try { return p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        });

    /// <summary>fivem:// — a FiveM regisztrált protokollja. Nem exe-t indítunk, hanem URL-t.</summary>
    public static void Connect(string address)
    {
        var url = "fivem://connect/" + address?.Replace("\"", "");
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{url}\"") { UseShellExecute = false });
        }
        catch
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    /// <summary>Böngészőben megnyitás, csak http(s) URL-re.</summary>
    public static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!url.StartsWith("http://")
         && !url.StartsWith("https://")) return;
        if (url.Contains('"')) return;
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{url}\"")
            { UseShellExecute = false }); }
        catch { }
    }
}

public sealed class LocalServer : IDisposable
{
    /// <summary>
    /// Base64 inflates data by 4/3, so an 8 MiB image becomes about 10.7 MiB of text, which still
    /// fits under 12 MiB with the JSON around it.
    /// </summary>
    private const int MaxBody = 12 * 1024 * 1024;    // base64-es kép + JSON keret
    private const int MaxImage = 8 * 1024 * 1024;
    /// <summary>
    /// The whole Origin value must equal one of the two alternatives, ignoring case; any other
    /// origin gets no CORS headers and is refused by Photo.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AllowedOrigin =
        new("^(https://cfx-nui-dornevia_phone|nui://dornevia_phone)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private System.Net.Sockets.TcpListener? _listener;
    private CancellationTokenSource? _cts;
    public int Port { get; private set; }
    public string Key { get; }
    /// <summary>
    /// Set by a successful Start and cleared by Dispose; AuthAsync only forwards Port and Key while
    /// this is true.
    /// </summary>
    public bool Running => _listener != null;
    /// <summary>Engedélyezés-kapu a fotó-feltöltéshez (a /ping is jelenti); alapból igaz.</summary>
    public Func<bool> Enabled { get; set; } = () => true;

    public LocalServer(string key) => Key = key;

    /// <summary>127.0.0.1:41230-tól keres szabad portot. false = nem sikerült elindítani.</summary>
    public bool Start()
    {
        // Tries five ports, 41230 to 41234; a SocketException from Start marks the port as taken
        // and moves on.
        for (var p = 41230; p < 41235; p++)
        {
            try
            {
                var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, p);
                l.Server.ExclusiveAddressUse = true;   // más ne köthessen ugyanerre a portra
                l.Start();
                _listener = l; Port = p;
                _cts = new();
                // The accept loop runs detached and owns the listener until Dispose cancels the
                // token and stops it.
                _ = Task.Run(() => AcceptLoop(l, _cts.Token));
                return true;
            }
            catch (System.Net.Sockets.SocketException) { /* foglalt, próbáljuk a következőt */ }
        }
        // Reached only when all five ports failed; Port and the listener are left unset.
        return false;
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
    }

    private async Task AcceptLoop(System.Net.Sockets.TcpListener l, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            System.Net.Sockets.TcpClient client;
            // Cancellation or a stopped listener makes the accept throw, which ends the loop.
            try { client = await l.AcceptTcpClientAsync(ct); }
            catch { break; }                      // listener leállt
            // Each connection is served concurrently on its own task, so a slow client does not
            // hold up the accept loop.
            _ = Task.Run(() => Handle(client));
        }
    }

    private async Task Handle(System.Net.Sockets.TcpClient client)
    {
        using var _ = client;
        client.ReceiveTimeout = 15000; client.SendTimeout = 15000;
        try
        {
            var stream = client.GetStream();
            var req = await Read(stream);
            if (req == null) return;
            // Only one request is read per connection, and every reply sends Connection: close.
            await Route(stream, req);
        }
        catch { /* kapcsolat szakadt */ }
    }

    // ── olvasás ────────────────────────────────────────────

    private sealed class Req
    {
        public string Method = "";
        public string Path = "";
        public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = Array.Empty<byte>();
    }

    /// <summary>
    /// Egy kérés teljes beolvasása. A fejléc legfeljebb 64 KB lehet. A Content-Length
    /// szerinti testet MaxBody-ig beolvassa; e fölött (48 MB-ig) kiolvassa és eldobja,
    /// és X-Too-Large jelzést tesz a kérésre.
    /// </summary>
    private static async Task<Req?> Read(System.Net.Sockets.NetworkStream s)
    {
        // Reads in 16 KiB chunks until the blank line that ends the headers shows up anywhere in
        // the accumulated bytes, so a terminator split across two reads is still found.
        var buf = new byte[16384];
        var head = new MemoryStream();
        int hdrEnd = -1;
        while (hdrEnd < 0)
        {
            var n = await s.ReadAsync(buf);
            if (n <= 0) return null;
            head.Write(buf, 0, n);
            // Headers over 64 KiB, or a connection that closes first, make Read return null, and
            // the connection is dropped without a reply.
            if (head.Length > 64 * 1024) return null;          // túl nagy fejléc
            // GetBuffer can be larger than the data written, so the search is limited to
            // head.Length.
            hdrEnd = IndexOf(head.GetBuffer(), (int)head.Length, "\r\n\r\n"u8);
        }

        // Pre can already hold the start of the body that arrived in the same reads as the
        // headers; the body section below reuses those bytes.
        var pre = head.ToArray();
        var lines = Encoding.ASCII.GetString(pre, 0, hdrEnd).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length < 2) return null;

        // Method is upper-cased and the query string is dropped, so "/ping?x=1" routes like
        // "/ping".
        var req = new Req { Method = first[0].ToUpperInvariant(), Path = first[1].Split('?')[0] };
        foreach (var l in lines.Skip(1))
        {
            var i = l.IndexOf(':');
            // Lines without a colon, or starting with one, are ignored; a repeated header keeps
            // its last value.
            if (i > 0) req.Headers[l[..i].Trim()] = l[(i + 1)..].Trim();
        }

        // A missing, non-numeric, zero or negative Content-Length means an empty body.
        if (req.Headers.TryGetValue("Content-Length", out var cl)
            && int.TryParse(cl, out var len) && len > 0)
        {
            if (len > MaxBody)
            {
                // Túl nagy test: kiolvassuk és eldobjuk, a válasz 413 lesz.
                if (len > 48 * 1024 * 1024) return null;
                // Left counts only the body bytes not yet read. Example: a length of 20,000,000
                // with 1,000 body bytes already in pre drains 19,999,000 more.
                long left = len - (pre.Length - (hdrEnd + 4));
                while (left > 0)
                {
                    var n = await s.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)));
                    if (n <= 0) return null;
                    left -= n;
                }
                req.Body = Array.Empty<byte>();
                // Photo sees this marker and answers 413; no body is kept.
                req.Headers["X-Too-Large"] = "1";
                return req;
            }
            var body = new byte[len];
            // Min matters when pre holds more bytes than the declared length; the extra bytes are
            // ignored.
            int have = Math.Min(len, pre.Length - (hdrEnd + 4));
            Array.Copy(pre, hdrEnd + 4, body, 0, have);
            while (have < len)
            {
                var n = await s.ReadAsync(body.AsMemory(have, len - have));
                if (n <= 0) return null;
                have += n;
            }
            req.Body = body;
        }
        return req;
    }

    private static int IndexOf(byte[] hay, int length, ReadOnlySpan<byte> needle)
    {
        return hay.AsSpan(0, length).IndexOf(needle);
    }

    // ── útválasztás ────────────────────────────────────────

    private string? CorsOrigin(Req r)
    {
        // Returns the Origin only when it is allowlisted; null means no CORS headers and, for
        // uploads, a 401.
        if (!r.Headers.TryGetValue("Origin", out var o) || !AllowedOrigin.IsMatch(o)) return null;
        return o;
    }

    private async Task Route(System.Net.Sockets.NetworkStream s, Req r)
    {
        var origin = CorsOrigin(r);

        // Any OPTIONS request, whatever its path, gets 204; the preflight permissions are added
        // only for an allowed origin.
        if (r.Method == "OPTIONS")
        {
            await Send(s, 204, origin, null, null, preflight: true);
            return;
        }

        if (r.Method == "GET" && r.Path == "/ping")
        {
            // Answers without key checks; engine reports the current Enabled() value.
            await Json(s, 200, origin, new { ok = true, client = "dorneVia Launcher",
                                             version = "1.1.0", engine = Enabled() });
            return;
        }

        if ((r.Method is "GET" or "HEAD") && r.Path.StartsWith("/p/"))
        {
            // The id after "/p/" is URL-decoded and resolved by PhotoStore.PathOf; a null result
            // or a missing file gives 404.
            var id = Uri.UnescapeDataString(r.Path[3..]);
            var path = PhotoStore.PathOf(id);
            if (path == null || !File.Exists(path))
            { await Json(s, 404, origin, new { ok = false, error = "not_found" }); return; }
            var body = r.Method == "HEAD" ? Array.Empty<byte>() : await File.ReadAllBytesAsync(path);
            // The content type comes from the file extension, and anything not .png or .webp is
            // served as JPEG.
            var type = path.EndsWith(".png") ? "image/png"
                     : path.EndsWith(".webp") ? "image/webp" : "image/jpeg";
            await Send(s, 200, origin, type, body, cache: true);
            return;
        }

        if (r.Method == "POST" && r.Path == "/photo")
        {
            await Photo(s, r, origin);
            return;
        }

        await Json(s, 404, origin, new { ok = false, error = "not_found" });
    }

    private async Task Photo(System.Net.Sockets.NetworkStream s, Req r, string? origin)
    {
        var key = r.Headers.TryGetValue("X-Vex-Key", out var k) ? k : "";
        // Both an allowed Origin and an exact key match are required; a request without X-Vex-Key
        // compares an empty string.
        if (origin == null || !FixedEquals(key, Key))
        { await Json(s, 401, origin, new { ok = false, error = "key" }); return; }

        // Checked after the key, so only callers that pass the key check can get 403 instead of
        // 401.
        if (!Enabled())
        { await Json(s, 403, origin, new { ok = false, error = "disabled" }); return; }

        // Túl nagy test: a Read már kiolvasta és eldobta.
        if (r.Headers.ContainsKey("X-Too-Large"))
        { await Json(s, 413, origin, new { ok = false, error = "too_large" }); return; }

        string? img = null;
        // Invalid JSON, or an "image" property that is missing or not a string, leaves img null
        // and yields 415.
        try { using var d = System.Text.Json.JsonDocument.Parse(r.Body);
              if (d.RootElement.TryGetProperty("image", out var e)
                  && e.ValueKind == System.Text.Json.JsonValueKind.String) img = e.GetString(); }
        catch { }
        // Accepts only a data URL of jpeg, jpg, webp or png whose payload is base64 characters and
        // whitespace; group 1 is the type and group 2 the payload.
        var m = img == null ? null : System.Text.RegularExpressions.Regex.Match(
            img, @"^data:image/(jpeg|jpg|webp|png);base64,([A-Za-z0-9+/=\s]+)$");
        if (m is null or not { Success: true })
        { await Json(s, 415, origin, new { ok = false, error = "bad_image" }); return; }

        byte[] bytes;
        try { bytes = Convert.FromBase64String(m.Groups[2].Value); }
        catch { await Json(s, 415, origin, new { ok = false, error = "bad_image" }); return; }

        if (bytes.Length > MaxImage)
        { await Json(s, 413, origin, new { ok = false, error = "too_large" }); return; }

        // "jpeg" is normalized to "jpg" so Magic and the saved extension use one spelling.
        var ext = m.Groups[1].Value == "jpeg" ? "jpg" : m.Groups[1].Value;
        if (!Magic(bytes, ext))
        { await Json(s, 415, origin, new { ok = false, error = "bad_image" }); return; }

        try
        {
            var id = PhotoStore.Save(bytes, ext, DateTime.Now);
            // The returned URL points back at this server's /p/ route on the current port.
            await Json(s, 200, origin, new { ok = true, id, url = $"http://127.0.0.1:{Port}/p/{id}" });
        }
        catch { await Json(s, 500, origin, new { ok = false, error = "write" }); }
    }

    /// <summary>
    /// Checks the format's leading signature bytes: FF D8 FF for JPEG, 0x89 followed by "PNG", and
    /// "RIFF" at offset 0 with "WEBP" at offset 8.
    /// </summary>
    private static bool Magic(byte[] b, string ext) => ext switch
    {
        "jpg"  => b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF,
        "png"  => b.Length > 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G',
        "webp" => b.Length > 12 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF"
                  && Encoding.ASCII.GetString(b, 8, 4) == "WEBP",
        _ => false,
    };

    /// <summary>
    /// The byte lengths are compared first; FixedTimeEquals then compares equal-length keys in time
    /// that does not depend on where they differ.
    /// </summary>
    private static bool FixedEquals(string a, string b)
    {
        var x = Encoding.UTF8.GetBytes(a); var y = Encoding.UTF8.GetBytes(b);
        return x.Length == y.Length
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(x, y);
    }

    private static Task Json(System.Net.Sockets.NetworkStream s, int status, string? origin, object body)
        => Send(s, status, origin, "application/json; charset=utf-8",
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(body));

    private static async Task Send(System.Net.Sockets.NetworkStream s, int status, string? origin,
                                   string? type, byte[]? body, bool preflight = false, bool cache = false)
    {
        // Any status without a listed phrase, such as 500, is sent with the phrase "Error".
        var reason = status switch { 200 => "OK", 204 => "No Content", 401 => "Unauthorized",
            403 => "Forbidden", 404 => "Not Found", 413 => "Payload Too Large",
            415 => "Unsupported Media Type", _ => "Error" };
        var sb = new StringBuilder();
        sb.Append($"HTTP/1.1 {status} {reason}\r\n");
        if (origin != null)
        {
            // Visszatükrözött konkrét Origin, sosem '*'.
            sb.Append($"Access-Control-Allow-Origin: {origin}\r\nVary: Origin\r\n");
            if (preflight)
            {
                sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                sb.Append("Access-Control-Allow-Headers: Content-Type, X-Vex-Key\r\n");
                sb.Append("Access-Control-Allow-Private-Network: true\r\n");  // CEF/Chromium preflight
                sb.Append("Access-Control-Max-Age: 600\r\n");
            }
        }
        if (type != null) sb.Append($"Content-Type: {type}\r\n");
        // Only photo responses may be cached, privately for one day; every other reply is
        // no-store.
        sb.Append(cache ? "Cache-Control: private, max-age=86400\r\n" : "Cache-Control: no-store\r\n");
        sb.Append("X-Content-Type-Options: nosniff\r\n");
        // A null body is sent as Content-Length 0, which is how HEAD and 204 replies carry no
        // body.
        sb.Append($"Content-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n");
        var head = Encoding.ASCII.GetBytes(sb.ToString());
        await s.WriteAsync(head);
        if (body is { Length: > 0 }) await s.WriteAsync(body);
        await s.FlushAsync();
    }
}
