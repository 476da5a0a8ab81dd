using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALRIRIO.Licensing;

/// <summary>Licence keys, their sealed storage form, their status, and request codes.</summary>
public static class LicenseCodec
{
    /// <summary>
    /// The public half of the key that License Manager signs licence keys with. The private half
    /// is License Manager's alone, so only keys that it issued verify here.
    /// </summary>
    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQZ2aH2JIaEnNk3QDP9g9dUNVC6ZPNN7MfZa+qlTUGvU0RCEuw0lPDPkrYhrDdi/t1tHaLC1RIL3PQlt6KtiO5g==";

    private const string BlobPrefix = "DLB1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string SupportEmail = "support@ridgeline.example";

    /// <summary>The JSON form of keys, request codes and License Manager calls: camel case, kinds by name.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Reads a key of the form base64url(JSON payload) "." base64url(ECDSA P-256 signature of the
    /// payload bytes); only a signature that verifies against the vendor key is accepted.
    /// </summary>
    public static bool TryParseToken(string? token, [NotNullWhen(true)] out LicensePayload? payload, out string? error)
    {
        payload = null;
        error = "License key is invalid.";
        var parts = (token ?? string.Empty).Trim().Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            return false;
        }

        try
        {
            var body = Base64Url.DecodeFromChars(parts[0]);
            var signature = Base64Url.DecodeFromChars(parts[1]);
            using var vendor = ECDsa.Create();
            vendor.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
            if (!vendor.VerifyData(body, signature, HashAlgorithmName.SHA256))
            {
                error = "License key signature is not valid.";
                return false;
            }

            payload = JsonSerializer.Deserialize<LicensePayload>(body, Json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return false;
        }

        if (payload is null)
        {
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Seals a key for one machine with AES-GCM under a key derived from the machine id. The nonce
    /// is derived from the token, so the same token and machine always give the same blob.
    /// </summary>
    public static string EncryptForStorage(string token, string machineId)
    {
        var key = StorageKey(machineId);
        var plain = Encoding.UTF8.GetBytes(token);
        var blob = new byte[NonceSize + TagSize + plain.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        HMACSHA256.HashData(key, plain).AsSpan(0, NonceSize).CopyTo(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return BlobPrefix + Convert.ToBase64String(blob);
    }

    /// <summary>Opens a blob sealed for this machine; anything else, a raw token included, gives false.</summary>
    public static bool TryDecryptFromStorage(string? blob, string machineId, [NotNullWhen(true)] out string? token)
    {
        token = null;
        if (blob is null || !blob.StartsWith(BlobPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var bytes = Convert.FromBase64String(blob[BlobPrefix.Length..]);
            if (bytes.Length < NonceSize + TagSize)
            {
                return false;
            }

            var plain = new byte[bytes.Length - NonceSize - TagSize];
            using var aes = new AesGcm(StorageKey(machineId), TagSize);
            aes.Decrypt(bytes.AsSpan(0, NonceSize), bytes.AsSpan(NonceSize + TagSize), bytes.AsSpan(NonceSize, TagSize), plain);
            token = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static byte[] StorageKey(string machineId) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("DALRIRIO.Licensing storage|" + machineId.Trim().ToUpperInvariant()));

    /// <summary>The status of a parsed key on this machine at this time.</summary>
    public static LicenseStatusInfo Evaluate(LicensePayload payload, string machineId, DateTimeOffset now, string applicationName)
    {
        if (!string.IsNullOrWhiteSpace(payload.ApplicationName)
            && !payload.ApplicationName.Equals(applicationName, StringComparison.OrdinalIgnoreCase))
        {
            return NotLicensed(payload, $"This license key is for {payload.ApplicationName}, not {applicationName}.");
        }

        // Only a seated key without a machine id may run on any computer.
        if ((!payload.Kind.IsSeatedLicense() || !string.IsNullOrWhiteSpace(payload.MachineId))
            && !string.Equals(payload.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
        {
            return NotLicensed(payload, "This license key was issued for a different machine.");
        }

        var trial = payload.Kind is LicenseKind.TrialNone or LicenseKind.TrialSingle or LicenseKind.PlaceholderTrial;
        if (payload.IsExpired(now))
        {
            return new LicenseStatusInfo
            {
                UiKind = LicenseUiKind.LicenseOver,
                Kind = payload.Kind,
                Caption = trial ? "Trial expired" : "License expired",
                Detail = trial
                    ? "The trial period is over. A paid license is required to use this application."
                    : "This license has expired. A new license is required to use this application.",
                Payload = payload,
                Remaining = TimeSpan.Zero
            };
        }

        var remaining = payload.Remaining(now);
        return new LicenseStatusInfo
        {
            UiKind = trial ? LicenseUiKind.Trial : LicenseUiKind.Licensed,
            Kind = payload.Kind,
            Caption = FormatRequestKindLabel(payload.Kind),
            Detail = payload.ExpiresUtc is { } expires
                ? $"Valid until {expires.ToLocalTime():d MMM yyyy h:mm tt}."
                : "Licensed with no expiration date.",
            IsKeyGreen = true,
            AllowsAppUse = true,
            Payload = payload,
            Remaining = remaining
        };
    }

    private static LicenseStatusInfo NotLicensed(LicensePayload payload, string detail) => new()
    {
        UiKind = LicenseUiKind.NoLicense,
        Kind = payload.Kind,
        Caption = "Not licensed",
        Detail = detail,
        Payload = payload
    };

    /// <summary>A request code for License Manager: base64 of a JSON document.</summary>
    public static string BuildRequestCode(
        LicenseKind kind,
        MachineHardwareProfile hardware,
        string applicationName,
        DateTimeOffset now,
        string? countdown,
        string applicationVersion,
        string? customerEmail,
        LicenseCustomerInfo? customer,
        int seatCount)
    {
        var request = new
        {
            Kind = kind,
            Seats = seatCount,
            Application = applicationName,
            Version = applicationVersion,
            RequestedUtc = now,
            Countdown = countdown,
            Hardware = hardware,
            Email = customerEmail ?? customer?.Email ?? string.Empty,
            Customer = customer
        };
        return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request, Json));
    }

    /// <summary>"3d 04:05:06" for time left, "expired" for none, "none" for a key that never expires.</summary>
    public static string FormatCountdown(TimeSpan? remaining) => remaining switch
    {
        null => "none",
        { } left when left <= TimeSpan.Zero => "expired",
        { } left => $"{(int)left.TotalDays}d {left:hh\\:mm\\:ss}"
    };

    /// <summary>The request e-mail to support, laid out as the window's site-request e-mail.</summary>
    public static string BuildMailtoUri(string applicationName, LicenseKind kind, string requestCode, string applicationVersion, int seatCount)
    {
        var subject = $"License request ({applicationName})";
        var body =
            $"Application: {applicationName}\r\n" +
            $"Application version: {applicationVersion}\r\n" +
            $"License type: {FormatRequestKindLabel(kind)}\r\n" +
            $"Seat count: {seatCount}\r\n\r\n" +
            $"License request code:\r\n{requestCode}";
        return $"mailto:{SupportEmail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
    }

    public static string FormatRequestKindLabel(LicenseKind kind) => kind switch
    {
        LicenseKind.TrialNone => "7-day Trial",
        LicenseKind.TrialSingle => "Single PC Trial",
        LicenseKind.YearFixed => "Single PC 1-year",
        LicenseKind.PerpetualFixed => "Single PC Perpetual",
        LicenseKind.PerpetualPack => "Site 10-Pack License",
        LicenseKind.YearSite => "Site License (1 year)",
        LicenseKind.PerpetualSite => "Site License",
        LicenseKind.GeneralQuestion => "General question",
        _ => "Trial"
    };
}
