/*
 * Checks a JSON update manifest and installs a newer launcher build. CheckAsync fetches the
 * manifest and returns it only when its URL is HTTPS and its version is above the built-in one.
 * InstallAsync then downloads that URL into a temp folder, checks the optional SHA-256 and starts
 * the installer silently.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace NorleTro.Services;

public class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")]     public string Url { get; set; } = "";
    [JsonPropertyName("sha256")]  public string? Sha256 { get; set; }
}

public static class Updater
{
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            // The tick-count query gives every request a distinct URL, so a cached copy of the
            // manifest is not returned.
            var json = await ApiClient.Http.GetStringAsync(AppConfig.UpdateUrl+"?t="+DateTime.UtcNow.Ticks);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json); if(info==null||string.IsNullOrWhiteSpace(info.Url)) return null;
            if(!info.Url.StartsWith("https://",StringComparison.OrdinalIgnoreCase)) return null; // update URL vedelem
            // For example, "1.2" parses above 1.1.0, so info is returned, while a version that
            // cannot be parsed counts as 0.0 and gives null.
            return Compare(info.Version,"1.1.0")>0 ? info : null;
        }
        catch{return null;}
    }
    public static async Task<bool> InstallAsync(UpdateInfo info, Action<double>? progress)
    {
        var dir = Path.Combine(Path.GetTempPath(),"dorneVia_update"); Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"dorneVia_Launcher_Setup_{info.Version}.exe");
        using (var res = await ApiClient.Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            res.EnsureSuccessStatusCode();
            // Without a Content-Length header, total stays 0 and no progress is reported;
            // otherwise progress runs from 0 to 1.
            long total = res.Content.Headers.ContentLength ?? 0;
            using var src = await res.Content.ReadAsStreamAsync(); using var dst = File.Create(file);
            var buf = new byte[81920]; long done=0; int r;
            while((r=await src.ReadAsync(buf))>0){await dst.WriteAsync(buf.AsMemory(0,r));done+=r; if(total>0)progress?.Invoke(done/(double)total);}
        }
        if(!string.IsNullOrWhiteSpace(info.Sha256))
        {
            string hash;
            using(var fs=File.OpenRead(file))
                hash=Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
            // The comparison ignores hex case. On a mismatch the file is deleted and the exception
            // goes to the caller, as download errors also do.
            if(!string.Equals(hash,info.Sha256,StringComparison.OrdinalIgnoreCase)){File.Delete(file);throw new Exception("A letöltött frissítés sérült.");}
        }
        // Returns as soon as the installer process starts, without waiting for it to finish.
        Process.Start(new ProcessStartInfo(file,"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS"){UseShellExecute=true});return true;
    }
    static int Compare(string a,string b){Version.TryParse(a,out var va);Version.TryParse(b,out var vb);return (va??new Version(0,0)).CompareTo(vb??new Version(0,0));}
}
