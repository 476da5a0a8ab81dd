using Microsoft.Win32;

namespace DALRIRIO.Licensing;

/// <summary>
/// Stores the encrypted WPF license blob under CurrentUser.
/// </summary>
internal sealed class HkcuLicenseStore
{
    public const string ValueName = "License";

    private static string KeyPath => LicenseInstall.RegistryKeyPath;

    /// <summary>Opens HKCU at read-only mode and returns the stored blob.</summary>
    public string? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, false) as RegistryKey;
            string? value = key?.GetValue(ValueName) as string;
            // Whitespace-only values are treated as absent, so Exists agrees with Read.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            // Any registry failure, such as denied access, reads as no licence stored.
            return null;
        }
    }

    /// <summary>Writes the encrypted blob to HKCU.</summary>
    public void Write(string encryptedBlob)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)!;
        // A null blob is written as an empty string, which Read then reports as null.
        key.SetValue(ValueName, encryptedBlob ?? string.Empty, RegistryValueKind.String);
    }

    /// <summary>Deletes the stored license blob if present.</summary>
    public void Clear()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true) as RegistryKey;
            // Passing false makes a missing value a no-op rather than an exception.
            key?.DeleteValue(ValueName, false);
        }
        catch { }
    }

    /// <summary>True if a non-empty license blob is stored.</summary>
    public bool Exists() => !string.IsNullOrWhiteSpace(Read());
}
