using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace NorleTro.Services;

/// <summary>
/// Stabil hardver-azonosító: az alaplap, a CPU, a BIOS és a rendszerlemez
/// sorozatszámából képzett SHA-256 hash.
/// </summary>
public static class HardwareId
{
    /// <summary>
    /// Computed once per process. Concurrent first calls may each compute it, but they produce the
    /// same value.
    /// </summary>
    private static string? _cached;

    public static string Get()
    {
        if (_cached != null) return _cached;

        // Az üres/placeholder értékeket a Wmi() és az IsUseful() kiszűri.
        string[] parts =
        {
            "MB:"   + Wmi("Win32_BaseBoard",  "SerialNumber"),
            "CPU:"  + Wmi("Win32_Processor",  "ProcessorId"),
            "BIOS:" + Wmi("Win32_BIOS",       "SerialNumber"),
            "DISK:" + SystemDiskSerial(),
        };

        // The prefixes, their order and the "|" separator are all part of the hashed input, so
        // changing any of them changes the ID on every machine. An empty part still contributes
        // its prefix, for example "MB:".
        var raw = string.Join("|", parts);
        _cached = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
        return _cached;
    }

    /// <summary>Egyetlen WMI lekérdezés; a gyári/placeholder értékeket üresnek véve.</summary>
    private static string Wmi(string cls, string prop)
    {
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            // Returns the first useful value among all instances, such as on machines with several
            // processors.
            foreach (ManagementObject o in s.Get())
            {
                var v = o[prop]?.ToString()?.Trim();
                if (IsUseful(v)) return v!;
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// A rendszerkötetet tartalmazó fizikai lemez sorozatszáma. Ha nem található
    /// használható érték, az első használható Win32_DiskDrive sorozatszám.
    /// </summary>
    private static string SystemDiskSerial()
    {
        try
        {
            // The trailing backslash is trimmed so that "C:\" becomes "C:", the form
            // Win32_LogicalDisk.DeviceID uses.
            var root = System.IO.Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\');
            using var q = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{root}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (ManagementObject part in q.Get())
            {
                using var q2 = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{part["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                foreach (ManagementObject dd in q2.Get())   // Win32_DiskDrive: .SerialNumber
                {
                    var v = dd["SerialNumber"]?.ToString()?.Trim();
                    if (IsUseful(v)) return v!;
                }
            }
        }
        catch { }
        return Wmi("Win32_DiskDrive", "SerialNumber");   // VM-en üres lehet
    }

    private static bool IsUseful(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return false;
        var u = v.ToUpperInvariant();
        // Values are compared uppercased. A value made only of zeros, spaces and dashes, such as
        // "0000-0000", also counts as empty.
        return u != "DEFAULT STRING" && u != "TO BE FILLED BY O.E.M." && u != "NONE"
            && u != "0" && u != "SYSTEM SERIAL NUMBER" && u != "BASE BOARD SERIAL NUMBER"
            && !u.All(c => c == '0' || c == ' ' || c == '-');
    }
}
