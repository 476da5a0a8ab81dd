using System.IO;

namespace DALRIRIO.Licensing;

/// <summary>Where this library keeps its licence state for the current user.</summary>
public static class LicenseInstall
{
    /// <summary>Marker files and the heartbeat live here.</summary>
    public static string DataDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DALRIRIO",
            "Licensing");

    /// <summary>The HKCU key that holds the sealed licence blob.</summary>
    public const string RegistryKeyPath = @"Software\DALRIRIO\Licensing";
}

/// <summary>
/// Records the last time License Manager confirmed a seat for this machine, so a seated key keeps
/// working on a machine that has checked in before while the server is down.
/// </summary>
public static class LicenseHeartbeatStore
{
    private static string FilePath => Path.Combine(LicenseInstall.DataDirectory, "license-heartbeat.txt");

    /// <summary>Writes one line: the time, the machine id and the application name, tab-separated.</summary>
    public static void RememberSuccess(string applicationName, string machineId)
    {
        try
        {
            Directory.CreateDirectory(LicenseInstall.DataDirectory);
            File.WriteAllText(FilePath, $"{DateTimeOffset.UtcNow:O}\t{machineId}\t{applicationName}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public static bool HasCheckedIn(string machineId)
    {
        try
        {
            var fields = File.ReadAllText(FilePath).Split('\t');
            return fields.Length >= 2 && string.Equals(fields[1], machineId, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool Exists() => File.Exists(FilePath);

    public static void Clear()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
