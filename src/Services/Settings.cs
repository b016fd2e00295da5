/*
 * Loads the launcher settings from settings.json in the data folder into one shared instance the
 * first time the class is used, and Save writes that same instance back. A missing, unreadable or
 * corrupt file gives default values and does not stop the launcher. Before the instance is handed
 * out, LocalKey is checked to be 32 lowercase hex characters; if it is not, a new random key is
 * made and written to disk right away.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace NorleTro.Services;

public class Settings
{
    private static string FilePath => Path.Combine(AppConfig.DataDir, "settings.json");
    private static readonly object SaveLock = new();

    /// <summary>
    /// Set by the static initializer, so the file is read once per process and later Save calls
    /// write this same object.
    /// </summary>
    public static Settings Current { get; private set; } = Load();

    public bool KeepInTray { get; set; } = true;
    public bool HideAfterConnect { get; set; } = true;
    public bool SavePhotos { get; set; } = true;
    public int NewPhotos { get; set; }
    public string? LastPhoto { get; set; }
    public bool TrayHintShown { get; set; }

    /// <summary>Véletlen helyi kulcs (32 hex karakter), az első indításkor készül.</summary>
    public string LocalKey { get; set; } = "";

    private static Settings Load()
    {
        Settings settings;
        try
        {
            // A file that holds only the JSON literal null also gets defaults, through the ??
            // branch; malformed JSON goes to the catch instead.
            settings = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings()
                : new Settings();
        }
        catch { settings = new Settings(); }

        // Uppercase hex or a wrong length also fails the pattern, so such a key is replaced. The
        // replacement is 16 random bytes, which make 32 hex characters, lowercased to match the
        // pattern.
        if (!Regex.IsMatch(settings.LocalKey ?? "", "^[0-9a-f]{32}$"))
        {
            settings.LocalKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // Save swallows write errors, so if this write fails the key lasts only for this run
            // and a new one is made at the next start.
            settings.Save();
        }

        return settings;
    }

    public void Save()
    {
        // Több szálról is hívható egyszerre.
        lock (SaveLock)
            SaveCore();
    }

    private void SaveCore()
    {
        try
        {
            Directory.CreateDirectory(AppConfig.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Beállítás mentésének sikertelensége nem állítja le a launchert.
        }
    }
}
