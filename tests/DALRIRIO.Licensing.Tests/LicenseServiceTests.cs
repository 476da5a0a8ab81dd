using System.Net;
using System.Text;
using System.Text.Json;

namespace DALRIRIO.Licensing.Tests;

/// <summary>LicenseService's jobs against the License Manager stand-in, which always refuses.</summary>
public sealed class LicenseServiceTests : IDisposable
{
    private readonly LmStandIn.LicenseManagerStandIn _lm = TestEnvironment.StartLicenseManager();
    private readonly LicenseService _service = new("Retirement Planner");

    public void Dispose()
    {
        // Removing the stored licence first clears the licence and heartbeat traces a test leaves
        // behind, as the residue test shows.
        _service.RemoveStoredLicense();
        _service.Dispose();
        _lm.Dispose();
    }

    [Fact]
    public void StartUpCheckWithNoStoredLicenseNeedsALicense()
    {
        // With nothing stored, the start-up check gives NoLicense with the License Needed caption
        // and no active token.
        var status = _service.CheckAndSynchronize();

        Assert.Equal(LicenseUiKind.NoLicense, status.UiKind);
        Assert.False(status.AllowsAppUse);
        Assert.Equal("License Needed", status.Caption);
        Assert.Null(_service.ActiveToken);
    }

    [Fact]
    public void AnInvalidKeyIsNotApplied()
    {
        // The padded text fails with the same message the codec gives for a key with no signature
        // part, and nothing is stored.
        Assert.False(_service.TryApplyLicenseKey("  not-a-license-key  ", out var message));
        Assert.Equal("License key is invalid.", message);
        Assert.False(_service.Status.AllowsAppUse);
        Assert.False(_service.HasStoredLicense);
    }

    [Fact]
    public void TrialRequestCodeCarriesTheRequestAndTheAutomaticTrialHasNone()
    {
        var code = _service.CreateRequestCode(LicenseKind.TrialSingle, 1, "ann@example.com",
            new LicenseCustomerInfo { Email = "ann@example.com", FullName = "Ann Lee" });

        // The request code is Base64 over a JSON document holding the kind by name, the
        // application, a hardware object with the machine id, the email and a customer object.
        var request = JsonDocument.Parse(Convert.FromBase64String(code)).RootElement;
        Assert.Equal("TrialSingle", request.GetProperty("kind").GetString());
        Assert.Equal("Retirement Planner", request.GetProperty("application").GetString());
        Assert.Equal(_service.MachineId, request.GetProperty("hardware").GetProperty("machineId").GetString());
        Assert.Equal("ann@example.com", request.GetProperty("email").GetString());
        Assert.Equal("Ann Lee", request.GetProperty("customer").GetProperty("fullName").GetString());
        // The automatic Trial kind has no request code and throws instead.
        Assert.Throws<ArgumentException>(() => _service.CreateRequestCode(LicenseKind.Trial));
    }

    [Fact]
    public void ASubmittedRequestIsRefusedWithNoKey()
    {
        var result = _service.SubmitCurrentRequest(LicenseKind.PerpetualFixed, 1,
            new LicenseCustomerInfo { Email = "ann@example.com", FullName = "Ann Lee" });

        Assert.False(result.Ok);
        Assert.Null(result.LicenseKey);
        Assert.False(_service.Status.AllowsAppUse);
    }

    [Fact]
    public void KeyIconRecheckOfAnEndedTrialStaysUnlicensed()
    {
        // Recording a denied trial shows the trial as over, and the key-icon recheck then drops to
        // NoLicense with the placeholder trial kind and a Not licensed caption.
        _service.RememberTrialDenied();
        Assert.Equal(LicenseUiKind.LicenseOver, _service.Status.UiKind);
        Assert.Equal("Trial expired", _service.Status.Caption);

        _service.CheckOnKeyClick();

        Assert.Equal(LicenseUiKind.NoLicense, _service.Status.UiKind);
        Assert.Equal(LicenseKind.PlaceholderTrial, _service.Status.Kind);
        Assert.Equal("Not licensed", _service.Status.Caption);
        Assert.False(_service.Status.AllowsAppUse);
    }

    [Fact]
    public void RemovingTheLicenseClearsEveryLocalTrace()
    {
        // A heartbeat entry alone counts as local licence residue.
        LicenseHeartbeatStore.RememberSuccess(_service.ApplicationName, _service.MachineId);
        Assert.True(_service.HasLocalLicenseResidue);

        _service.RemoveStoredLicense();

        Assert.False(_service.HasLocalLicenseResidue);
        Assert.Equal("License Needed", _service.Status.Caption);
    }

    [Fact]
    public void TrialMaintenanceGraceIsGrantedOnceThenStartUpIsBlocked()
    {
        // With License Manager in maintenance, the first grace request lets the trial run and a
        // second request is refused.
        using var maintenance = TestEnvironment.StartLicenseManager(maintenance: true);

        Assert.True(_service.TryBeginTrialMaintenanceGrace());
        Assert.True(_service.Status.AllowsAppUse);
        Assert.Equal(LicenseUiKind.TrialRunning, _service.Status.UiKind);
        Assert.False(_service.TryBeginTrialMaintenanceGrace());

        // A new service, as at the next start, blocks start-up once the grace is used, and its
        // detail names maintenance.
        using var restarted = new LicenseService("Retirement Planner");
        var status = restarted.CheckAndSynchronize();
        Assert.False(status.AllowsAppUse);
        Assert.Equal("License required", status.Caption);
        Assert.Contains("maintenance", status.Detail);
    }
}

/// <summary>How the client reads LM's answers, or the lack of one.</summary>
public sealed class LicenseManagerClientTests
{
    [Fact]
    public void NoAnswerIsUnreachable()
    {
        // A free port with no listener gives the call no answer, so the call is reported as
        // unreachable.
        Environment.SetEnvironmentVariable(LicenseContacts.BaseUrlVariable, $"http://127.0.0.1:{TestEnvironment.FreePort()}");

        var result = LicenseManagerClient.Validate("Retirement Planner", "ID", null);

        Assert.True(result.Unreachable);
        Assert.Equal("unreachable", result.Code);
        Assert.False(LicenseManagerClient.Probe().Reachable);
        // The last log entry is the latest call, here the probe, which the log window shows at the
        // top.
        Assert.Equal("unreachable", LicenseManagerClient.CallLog[^1].Outcome);
    }

    [Fact]
    public void MaintenanceAnswerSetsMaintenance()
    {
        using var lm = TestEnvironment.StartLicenseManager(maintenance: true);

        var probe = LicenseManagerClient.Probe();
        var validate = LicenseManagerClient.Validate("Retirement Planner", "ID", null);

        Assert.True(probe.Reachable && probe.Maintenance);
        Assert.True(validate.Maintenance);
        Assert.False(validate.Unreachable || validate.Ok);
    }

    [Fact]
    public async Task TestKeyAnswerSetsTestKeyDenied()
    {
        using var listener = new HttpListener();
        var url = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
        listener.Prefixes.Add(url + "/");
        listener.Start();
        Environment.SetEnvironmentVariable(LicenseContacts.BaseUrlVariable, url);
        var answer = Task.Run(() =>
        {
            var context = listener.GetContext();
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"ok\":false,\"code\":\"test_key\"}"));
            context.Response.Close();
        });

        // The settings call blocks until the listener has answered, and awaiting the task
        // afterwards rethrows any failure inside it.
        var settings = LicenseManagerClient.GetAppSettings("Retirement Planner");
        await answer;

        // A reply that arrives counts as reachable even though it says ok is false.
        Assert.True(settings.TestKeyDenied);
        Assert.True(settings.Reachable);
    }

    /// <summary>
    /// Versions compare as numbers: 1.9.0 is older than 1.10.0 though it sorts after it as text,
    /// 2.0 equals 2.0.0, and an unreadable current version is never older.
    /// </summary>
    [Theory]
    [InlineData("1.9.0", "1.10.0", true)]
    [InlineData("1.10.0", "1.9.0", false)]
    [InlineData("2.0", "2.0.0", false)]
    [InlineData("unknown", "1.0.0", false)]
    public void IsOlderVersionComparesVersionsNotText(string current, string published, bool older)
    {
        Assert.Equal(older, LicenseContacts.IsOlderVersion(current, published));
    }
}
