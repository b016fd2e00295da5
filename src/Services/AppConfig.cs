namespace NorleTro.Services;

/// <summary>
/// A launcher mappái és a szolgáltatások címei. Az alapértékek az élő címek; a tesztek
/// egy helyi szerverre és egy ideiglenes mappára állítják át őket.
/// </summary>
public static class AppConfig
{
    /// <summary>A launcher saját adatmappája (settings.json, account.dat, "launcher" fájlok).</summary>
    public static string DataDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dorneVia Launcher");

    /// <summary>A FiveM adatmappája; a szülőmappájában van a FiveM.exe.</summary>
    public static string FiveMAppDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.app");

    /// <summary>A játékszerver launcher API-ja (/info, /auth).</summary>
    public static string ApiUrl { get; set; } = "http://game-server.example:30120/dornevia_core/launcher";

    /// <summary>Alapértelmezett fájlcím, ha a szerver nem ad filesBaseUrl-t.</summary>
    public static string FilesUrl { get; set; } = "http://game-server.example:30120/dornevia_core/launcher/files/";

    /// <summary>A UCP launcher API-ja.</summary>
    public static string UcpUrl { get; set; } = "https://ucp.example/api/launcher";

    /// <summary>A frissítés leírója.</summary>
    public static string UpdateUrl { get; set; } = "https://game-updates.example/download/version.json";
}
