using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace NorleTro.Services;

/// <summary>
/// Telefonról érkező képek mappája. A játék mellé kerül ({InstallRoot}\phone image),
/// ha az nem írható, az adatmappába.
///
/// Fájlnév: dorneVia_ÉÉÉÉ-HH-NN_HH-MM-SS[_n].ext
/// </summary>
public static class PhotoStore
{
    /// <summary>A képmappa neve.</summary>
    public const string FolderName = "phone image";

    /// <summary>
    /// Guards the free-name search and the write together, so two saves in the same second cannot
    /// pick the same name.
    /// </summary>
    private static readonly object Lock = new();
    private static string? _folder;

    /// <summary>
    /// Raised after the lock is released, on the saving thread, with the file name only.
    /// </summary>
    public static event Action<string>? Saved;

    /// <summary>Telepítési gyökér: ha a launcher egy <c>program</c> almappából fut, eggyel feljebb.</summary>
    public static string InstallRoot
    {
        get
        {
            string dir = AppContext.BaseDirectory.TrimEnd('\\', '/');
            return string.Equals(Path.GetFileName(dir), "program", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(dir) ?? dir
                : dir;
        }
    }

    public static string Folder
    {
        get
        {
            if (_folder is not null)
                return _folder;

            string primary = Path.Combine(InstallRoot, FolderName);
            // Resolved once and cached; a folder that later becomes unwritable is not re-checked.
            _folder = Writable(primary) ? primary : Path.Combine(AppConfig.DataDir, FolderName);
            Directory.CreateDirectory(_folder);
            return _folder;
        }
    }

    private static bool Writable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // Creating a directory can succeed where writing a file fails, so a real file is
            // written and removed.
            string probe = Path.Combine(dir, ".irasproba");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The optional _n suffix allows one to three digits, matching the at most 999 names Save tries
    /// per second.
    /// </summary>
    public static bool IsValidName(string name)
        => Regex.IsMatch(name, @"^dorneVia_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}(_\d{1,3})?\.(jpg|webp|png)$");

    /// <summary>Csak ezzel kapható meg útvonal a fájlukról — a kérés neve felhasználótól jön.</summary>
    public static string? PathOf(string name)
        => IsValidName(name) ? Path.Combine(Folder, name) : null;

    public static int Count()
    {
        // Files matching the wildcard but not the exact pattern are not counted; any IO error
        // counts as zero.
        try { return Directory.EnumerateFiles(Folder, "dorneVia_*.*").Count(f => IsValidName(Path.GetFileName(f))); }
        catch { return 0; }
    }

    /// <summary>A kapott képet dátum szerinti néven menti; a nem JPG formátumot JPG-re alakítja, ha lehet.</summary>
    public static string Save(byte[] bytes, string ext, DateTime when)
    {
        byte[] data = bytes;
        if (ext != "jpg")
        {
            // Minden képet JPG-re hozunk, akkor is, ha a fotón még egy átlátszó kép volt.
            byte[]? jpg = ToJpeg(bytes);
            // If decoding fails the original bytes are kept under their own extension.
            if (jpg is not null) { data = jpg; ext = "jpg"; }
        }

        string name;
        lock (Lock)
        {
            string baseName = $"dorneVia_{when:yyyy-MM-dd_HH-mm-ss}";
            name = baseName + "." + ext;
            // The suffix starts at _2, so the first copy keeps the bare name; after _999 the loop
            // stops and the write overwrites that last name.
            for (int n = 2; File.Exists(Path.Combine(Folder, name)) && n < 1000; n++)
                name = $"{baseName}_{n}.{ext}";

            File.WriteAllBytes(Path.Combine(Folder, name), data);
        }
        Saved?.Invoke(name);
        return name;
    }

    private static byte[]? ToJpeg(byte[] bytes)
    {
        try
        {
            using var src = new MemoryStream(bytes);
            BitmapSource bmp = BitmapDecoder.Create(src, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            // Four-channel or 32-bit formats are flattened to Bgr24 before encoding to JPG, since
            // JPG holds no alpha.
            if (bmp.Format.Masks.Count == 4 || bmp.Format.BitsPerPixel == 32)
                bmp = new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Bgr24, null, 0);

            var enc = new JpegBitmapEncoder { QualityLevel = 92 };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var dst = new MemoryStream();
            enc.Save(dst);
            return dst.ToArray();
        }
        catch { return null; }
    }
}
