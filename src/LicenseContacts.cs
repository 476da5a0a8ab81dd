using System.Windows;

namespace DALRIRIO.Licensing;

/// <summary>Which License Manager the library talks to, and the rules that depend on it.</summary>
public static class LicenseContacts
{
    /// <summary>Points the client at another License Manager, such as the stand-in on this machine.</summary>
    public const string BaseUrlVariable = "LICENSE_MANAGER_URL";

    private static readonly Dictionary<string, string> EnvironmentUrls = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PROD"] = "https://lm.ridgeline.example",
        ["TEST"] = "https://lm-test.ridgeline.example"
    };

    public static string SelectedEnvironment { get; private set; } = "PROD";

    /// <summary>Selects PROD or TEST; any other name is ignored.</summary>
    public static void SetEnvironment(string? environment)
    {
        if (environment is not null && EnvironmentUrls.ContainsKey(environment.Trim()))
        {
            SelectedEnvironment = environment.Trim().ToUpperInvariant();
        }
    }

    /// <summary>The selected environment's address, unless the LICENSE_MANAGER_URL setting names another.</summary>
    public static string LicenseManagerBaseUrl
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(BaseUrlVariable);
            return (string.IsNullOrWhiteSpace(configured) ? EnvironmentUrls[SelectedEnvironment] : configured.Trim()).TrimEnd('/');
        }
    }

    /// <summary>The kinds that have a price in the window.</summary>
    public static bool IsPaidKind(LicenseKind kind) =>
        kind is LicenseKind.YearFixed or LicenseKind.PerpetualFixed or LicenseKind.PerpetualPack;

    /// <summary>True when the current version is below the published one; versions that don't parse are never older.</summary>
    public static bool IsOlderVersion(string? current, string? published) =>
        Version.TryParse(current?.Split('-', '+')[0], out var mine)
        && Version.TryParse(published?.Split('-', '+')[0], out var theirs)
        && Normalize(mine) < Normalize(theirs);

    // "2.0" and "2.0.0" are the same version.
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    public static string UpdateRequiredMessage(string title) =>
        $"A newer version of {title} is available. Install the update, then request your license.";
}

public static class TestLmKeys
{
    /// <summary>True while the TEST License Manager is selected.</summary>
    public static bool TargetingTestManager =>
        string.Equals(LicenseContacts.SelectedEnvironment, "TEST", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The notice shown when License Manager denies this build's test key.</summary>
public static class TestLmNotice
{
    private const string Message = "Unable to process LM request, contact support@ridgeline.example";
    private static int _shown;

    /// <summary>Shows the notice on the UI thread, whichever thread asks; without an application nothing shows.</summary>
    public static void Show()
    {
        Application.Current?.Dispatcher.BeginInvoke(() => AppNoticeWindow.Show("License Manager", Message));
    }

    /// <summary>Shows the notice at most once a run.</summary>
    public static void ShowOnce()
    {
        if (Interlocked.Exchange(ref _shown, 1) == 0)
        {
            Show();
        }
    }
}
