using System.Windows.Media;
using NorleTro.Services;

namespace NorleTro;

/// <summary>A szerver adta képek betöltése; a relatív cím a fájlok címéhez képest értendő.</summary>
public static class Images
{
    public static ImageSource? Load(string? src, ServerInfo info)
    {
        if (string.IsNullOrWhiteSpace(src)) return null;
        try
        {
            // Abszolút src esetén a base figyelmen kívül marad.
            var uri = new Uri(new Uri(FileSync.BaseUrl(info.FilesBaseUrl)), src);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            return new BitmapImage(uri);
        }
        catch { return null; }
    }
}
