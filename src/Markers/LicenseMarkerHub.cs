using Microsoft.Win32;

namespace DALRIRIO.Licensing.Markers;

/// <summary>
/// The backup copies of the licence blob that older versions kept as values beside the registry
/// entry. The registry entry is now the only stored copy, so these are only ever cleared.
/// </summary>
internal sealed class LicenseMarkerHub
{
    private static readonly string[] BackupValueNames = { "License.bak", "LicenseBackup" };

    private readonly string _keyPath;

    /// <param name="keyPath">The HKCU key that holds the backups; null for the licence key itself.</param>
    public LicenseMarkerHub(string? keyPath)
    {
        _keyPath = keyPath ?? LicenseInstall.RegistryKeyPath;
    }

    /// <summary>Deletes every backup value; a missing key or value, or no registry at all, is no error.</summary>
    public void ClearAll()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath, writable: true);
            foreach (var name in BackupValueNames)
            {
                key?.DeleteValue(name, false);
            }
        }
        catch
        {
        }
    }
}
