using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using LmStandIn;

// The tests share the LM address setting and the library's data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DALRIRIO.Licensing.Tests;

internal static class TestEnvironment
{
    /// <summary>Keeps the library's data folder in a fresh temporary folder, away from the user's own.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "dalririo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    /// <summary>Starts the License Manager stand-in on a free loopback port and points the library at it.</summary>
    internal static LicenseManagerStandIn StartLicenseManager(bool maintenance = false)
    {
        var server = new LicenseManagerStandIn(FreePort(), maintenance);
        Environment.SetEnvironmentVariable(LicenseContacts.BaseUrlVariable, server.BaseUrl);
        return server;
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
