/*
 * Sends each License Manager call as one JSON POST through a single shared HttpClient. It turns
 * every outcome into a result object of the call's type instead of an exception, including no
 * answer at all and an answer that cannot be read. Each public call method builds an anonymous
 * body and hands it to Post, which sets the Maintenance and TestKeyDenied flags from the answer's
 * code and adds an entry to a bounded call log. Calls that carry no application name of their own
 * send the name last given to UseApplication, so until it runs they send an empty name. The log is
 * shared across threads and guarded by a lock on the list itself.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALRIRIO.Licensing;

/// <summary>
/// The License Manager (LM) client: one JSON POST to {base}/api/{call} a call, synchronous, as the
/// callers run it on the UI thread or in Task.Run.
/// </summary>
public static class LicenseManagerClient
{
    /// <summary>
    /// The log never holds more than this many entries; Record drops the oldest entry as each new
    /// one pushes the count past it.
    /// </summary>
    private const int CallLogSize = 200;
    /// <summary>
    /// A call that gets no answer within 15 seconds ends in a TaskCanceledException, which Post
    /// reports as unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Sharing the codec's options means kinds in bodies and answers are written and read by name,
    /// just as in licence keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = LicenseCodec.Json;
    private static readonly List<LmCallLogEntry> Log = new();
    private static string _applicationName = string.Empty;

    /// <summary>The recent calls, oldest first, for the call-log window.</summary>
    public static IReadOnlyList<LmCallLogEntry> CallLog
    {
        get
        {
            lock (Log)
            {
                // A copy is returned so the caller can enumerate it while other threads keep
                // recording calls.
                return Log.ToArray();
            }
        }
    }

    /// <summary>Names the application that calls carrying no application of their own speak for.</summary>
    public static void UseApplication(string applicationName) => _applicationName = applicationName;

    public static LicenseValidateResult Validate(string applicationName, string machineId, string? licenseKey) =>
        Post<LicenseValidateResult>("validate", new { Application = applicationName, MachineId = machineId, LicenseKey = licenseKey });

    public static LicenseSubmitResult SubmitRequest(string requestCode, string email, string? message, string? fullName) =>
        Post<LicenseSubmitResult>("submit", new { Application = _applicationName, RequestCode = requestCode, Email = email, Message = message, FullName = fullName });

    public static AppLicenseSettings GetAppSettings(string applicationName) =>
        Post<AppLicenseSettings>("settings", new { Application = applicationName });

    public static LmProbeResult Probe() => Post<LmProbeResult>("probe", new { Application = _applicationName });

    public static LicenseTaxResult CalculateTax(LicenseCustomerInfo customer) =>
        Post<LicenseTaxResult>("tax", new { Application = _applicationName, Customer = customer });

    public static LicenseDiscountResult QuoteDiscount(string applicationName, LicenseKind kind, string code) =>
        Post<LicenseDiscountResult>("discount", new { Application = applicationName, Kind = kind, Code = code });

    public static LicenseCheckoutResult CreateCheckout(LicenseKind kind, string email, string requestCode, string? discountCode) =>
        Post<LicenseCheckoutResult>("checkout", new { Application = _applicationName, Kind = kind, Email = email, RequestCode = requestCode, DiscountCode = discountCode });

    public static LicenseCheckoutStatus GetCheckoutStatus(string requestId) =>
        Post<LicenseCheckoutStatus>("checkout-status", new { Application = _applicationName, RequestId = requestId });

    /// <summary>The build that LM publishes for an application; null when it publishes none or can't be asked.</summary>
    public static PublishedApplication? FindPublishedApplication(string applicationName)
    {
        var published = Post<PublishedApplication>("published", new { Application = applicationName });
        // An answer that is not Ok, or that has a blank version, counts as nothing published, the
        // same as no answer.
        return published.Ok && !string.IsNullOrWhiteSpace(published.Version) ? published : null;
    }

    /// <summary>The installer's address: as given when absolute, else under the LM address.</summary>
    public static string? InstallerUrl(string? installer)
    {
        if (string.IsNullOrWhiteSpace(installer))
        {
            return null;
        }

        // Only an absolute http or https address is kept as it is; with a base of {base},
        // "/files/setup.exe" becomes "{base}/files/setup.exe".
        return Uri.TryCreate(installer, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? absolute.ToString()
            : $"{LicenseContacts.LicenseManagerBaseUrl}/{installer.TrimStart('/')}";
    }

    /// <summary>
    /// Only HttpRequestException, TaskCanceledException and IOException are caught, so any other
    /// failure propagates to the caller.
    /// </summary>
    private static T Post<T>(string call, object body) where T : LicenseManagerResult, new()
    {
        T result;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{LicenseContacts.LicenseManagerBaseUrl}/api/{call}")
            {
                Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json")
            };
            using var response = Http.Send(request);
            using var reader = new StreamReader(response.Content.ReadAsStream());
            var text = reader.ReadToEnd();
            try
            {
                // The HTTP status is not checked, so an error status with readable JSON is taken
                // as the answer; a JSON null body gives a default T, which has Ok false and no
                // code.
                result = JsonSerializer.Deserialize<T>(text, Json) ?? new T();
            }
            catch (JsonException)
            {
                // For example, a 502 answer with an HTML page or an empty body gives Code
                // "http_502".
                result = new T { Code = $"http_{(int)response.StatusCode}", Message = "License Manager sent an answer that could not be read." };
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // No answer at all: refused, unresolved or timed out.
            result = new T { Code = "unreachable", Message = "License Manager could not be reached." };
            // Unreachable is set after construction because its setter is internal rather than
            // init.
            result.Unreachable = true;
        }

        // Both flags are derived from Code whatever produced it, so an unreachable result, whose
        // code is "unreachable", leaves both false.
        result.Maintenance = string.Equals(result.Code, "maintenance", StringComparison.OrdinalIgnoreCase);
        result.TestKeyDenied = string.Equals(result.Code, "test_key", StringComparison.OrdinalIgnoreCase);
        // The logged outcome is "ok" when Ok is true, otherwise the answer's code, or "refused"
        // when License Manager sent no code.
        Record(call, result.Ok ? "ok" : string.IsNullOrEmpty(result.Code) ? "refused" : result.Code);
        return result;
    }

    private static void Record(string call, string outcome)
    {
        lock (Log)
        {
            Log.Add(new LmCallLogEntry(DateTimeOffset.Now, call, outcome));
            // Each Record adds exactly one entry, so removing at most one keeps the count at or
            // below CallLogSize.
            if (Log.Count > CallLogSize)
            {
                Log.RemoveAt(0);
            }
        }
    }
}

public sealed record LmCallLogEntry(DateTimeOffset Time, string Call, string Outcome);

/// <summary>What every LM answer carries.</summary>
public abstract class LicenseManagerResult
{
    /// <summary>
    /// Ok defaults to false, so an answer without it counts as a failure and is logged under its
    /// code or as refused.
    /// </summary>
    public bool Ok { get; init; }
    public string? Code { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>No answer came: refused connection, DNS failure or time-out.</summary>
    [JsonIgnore] public bool Unreachable { get; internal set; }
    /// <summary>
    /// The inverse of Unreachable: true whenever some answer arrived, even one that could not be
    /// read.
    /// </summary>
    [JsonIgnore] public bool Reachable => !Unreachable;
    /// <summary>LM answered that it is in maintenance.</summary>
    [JsonIgnore] public bool Maintenance { get; internal set; }
    /// <summary>LM denied this build's test key ("test_key").</summary>
    [JsonIgnore] public bool TestKeyDenied { get; internal set; }
}

public sealed class LicenseValidateResult : LicenseManagerResult
{
    public string? LicenseKey { get; init; }
    public string? RequestId { get; init; }
    public bool ForceExpired { get; init; }
    public int SeatCount { get; init; }
    public int MaxSeats { get; init; }
    public int UsedSeats { get; init; }
    public bool SeatsExceeded { get; init; }
}

public sealed class LicenseSubmitResult : LicenseManagerResult
{
    public string? LicenseKey { get; init; }
    public bool SeatsExceeded { get; init; }
    public bool TrialRequiresReview { get; init; }
}

public sealed class AppLicenseSettings : LicenseManagerResult
{
    public bool YearEnabled { get; init; }
    public bool PerpetualEnabled { get; init; }
    public bool PackEnabled { get; init; }
    public decimal YearPrice { get; init; }
    public decimal PerpetualPrice { get; init; }
    public decimal PackPrice { get; init; }
    public bool DiscountCodeEnabled { get; init; }
    public int TrialDurationDays { get; init; }
}

public sealed class LmProbeResult : LicenseManagerResult
{
}

public sealed class LicenseTaxResult : LicenseManagerResult
{
    public decimal Tax { get; init; }
    public decimal Rate { get; init; }
}

public sealed class LicenseDiscountResult : LicenseManagerResult
{
    public bool Matched { get; init; }
    public decimal DiscountAmount { get; init; }
}

public sealed class LicenseCheckoutResult : LicenseManagerResult
{
    public string? RequestId { get; init; }
    public string? Url { get; init; }
    public string? LicenseKey { get; init; }
}

public sealed class LicenseCheckoutStatus : LicenseManagerResult
{
    public bool Cancelled { get; init; }
    public string? LicenseKey { get; init; }
}

public sealed class PublishedApplication : LicenseManagerResult
{
    public string Version { get; init; } = string.Empty;
    public string? Installer { get; init; }
}
