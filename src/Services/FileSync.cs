/*
 * Brings local files in line with a server manifest. SyncAsync reads manifest.json from the files
 * base URL and maps each entry to a path under a per-target root, skipping entries it cannot map.
 * It hashes files that already exist and queues only missing or mismatched ones. Each queued file
 * is streamed to a temporary file while byte-based Progress and per-file Status events fire, then
 * checked against its SHA-256 and moved over the old file. The first bad hash or HTTP failure
 * stops the run, and files already replaced stay replaced.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorleTro.Services;

public class ManifestFile
{
    [JsonPropertyName("path")]   public string Path { get; set; } = "";
    [JsonPropertyName("dest")]   public string? Dest { get; set; }
    /// <summary>
    /// Only "fivem" and "launcher" map to a local root; any other target makes ResolveLocalPath
    /// return null and the entry is skipped.
    /// </summary>
    [JsonPropertyName("target")] public string Target { get; set; } = "fivem";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")]   public long Size { get; set; }
}

public class Manifest
{
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = new();
}

/// <summary>
/// A szerver fájl-manifestje alapján letölti, ami hiányzik vagy eltér.
/// Minden letöltést SHA-256 hash-sel ellenőriz.
/// </summary>
public class FileSync
{
    public event Action<string>? Status;
    public event Action<double>? Progress;   // 0..1

    public async Task SyncAsync(string? filesBaseUrl, CancellationToken ct = default)
    {
        var baseUrl = BaseUrl(filesBaseUrl);

        Status?.Invoke("Fájlok ellenőrzése...");
        var manifest = JsonSerializer.Deserialize<Manifest>(
            await ApiClient.Http.GetStringAsync(baseUrl + "manifest.json", ct)) ?? new Manifest();

        var todo = new List<(ManifestFile f, string local)>();
        foreach (var f in manifest.Files)
        {
            var local = ResolveLocalPath(f);
            // Entries whose target is unknown or whose path is absolute or would leave the target
            // root are skipped silently, not reported.
            if (local == null) continue;
            // The comparison ignores case, so the manifest may give its hash in upper- or
            // lower-case hex.
            if (File.Exists(local) && string.Equals(await HashFileAsync(local, ct), f.Sha256,
                                                    StringComparison.OrdinalIgnoreCase)) continue;
            todo.Add((f, local));
        }

        if (todo.Count == 0) { Status?.Invoke("Minden fájl naprakész."); Progress?.Invoke(1); return; }

        // Progress is measured against the manifest's declared sizes. Max(1) avoids dividing by
        // zero when all sizes are 0, and Min(1) caps the fraction if more bytes arrive than
        // declared. Example: queued files of 100 and 300 bytes report 0.25 once the first is fully
        // written.
        var total = Math.Max(1L, todo.Sum(t => t.f.Size));
        long done = 0;
        var index = 0;
        foreach (var (f, local) in todo)
        {
            Status?.Invoke($"Letöltés ({++index}/{todo.Count}): {System.IO.Path.GetFileName(local)}");
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(local)!);

            // Writing to a side file means a partial or corrupt download never replaces the
            // existing file at local.
            var tmp = local + ".vexdl";
            // A path-ban sima "/" kell, az EscapeDataString a "/"-t %2F-re cseréli ⇒ 404.
            // Szegmensenként enkódolunk (szóközre is szükség van: "Vex - Icon.png").
            var url = baseUrl + string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString));
            using (var res = await ApiClient.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                res.EnsureSuccessStatusCode();
                using var src = await res.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(tmp);
                var buf = new byte[81920];
                int read;
                while ((read = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, read), ct);
                    done += read;
                    Progress?.Invoke(Math.Min(1, (double)done / total));
                }
            }
            // A hash mismatch deletes the temporary file and throws, which abandons the remaining
            // queue.
            if (!string.Equals(await HashFileAsync(tmp, ct), f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                throw new Exception($"Sérült letöltés: {f.Path}. Próbáld újra.");
            }
            // Overwrite replaces the outdated copy in one move once the new bytes are verified.
            File.Move(tmp, local, overwrite: true);
        }
        Status?.Invoke("Fájlok frissítve.");
        Progress?.Invoke(1);
    }

    /// <summary>A fájlok címe "/"-re végződve; ha a szerver nem adott, az AppConfig.FilesUrl.</summary>
    public static string BaseUrl(string? filesBaseUrl)
        => string.IsNullOrWhiteSpace(filesBaseUrl)
            ? AppConfig.FilesUrl
            : filesBaseUrl.TrimEnd('/') + "/";

    /// <summary>
    /// Célpont → helyi gyökér. A "dest" elsődleges a "path"-szal szemben; az
    /// eredménynek a célpont gyökere alatt kell maradnia.
    /// </summary>
    private static string? ResolveLocalPath(ManifestFile f)
    {
        // Dest takes priority over Path. Forward slashes become the platform separator, and the
        // result must stay inside the chosen root.
        string? baseDir = f.Target switch
        {
            "fivem"    => AppConfig.FiveMAppDir,
            "launcher" => AppConfig.DataDir,
            _          => null,
        };
        if (baseDir == null) return null;

        var rel = (string.IsNullOrWhiteSpace(f.Dest) ? f.Path : f.Dest).Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(rel)) return null;          // abszolút útvonal nem engedett
        var root = System.IO.Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, rel));
        // Root always ends in a separator, so a sibling folder whose name only starts with the
        // root's name does not pass. A Dest such as "../x" resolves outside the root and returns
        // null.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
        return full;
    }

    /// <summary>
    /// Returns lower-case hex of the file's SHA-256, read asynchronously so large files do not
    /// block.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
