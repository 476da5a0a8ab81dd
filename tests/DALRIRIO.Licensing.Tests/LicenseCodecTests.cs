/*
 * Tests the licence codec and the heartbeat store on fixed inputs. The cases cover sealing a token
 * to one machine id, refusing a token signed with a foreign key, and turning payloads into a
 * status for a given machine, clock and application. Each evaluation case builds its payload
 * through the Payload helper and the fixed Now, so expiry and remaining time come out exact. The
 * heartbeat case writes shared state and clears it before it ends.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace DALRIRIO.Licensing.Tests;

public class LicenseCodecTests
{
    private const string MachineId = "0123456789ABCDEF0123456789ABCDEF";
    private const string App = "Retirement Planner";
    /// <summary>
    /// A fixed clock keeps the expiry and remaining-time results independent of when the tests run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void SealedBlobOpensOnlyForItsMachineAndIsStable()
    {
        var blob = LicenseCodec.EncryptForStorage("header.signature", MachineId);

        // Sealing the same token for the same machine twice gives the same blob, and another token
        // gives another blob.
        Assert.Equal(blob, LicenseCodec.EncryptForStorage("header.signature", MachineId));
        Assert.NotEqual(blob, LicenseCodec.EncryptForStorage("header.other", MachineId));
        // The machine id is compared without case, so the lower-case id still opens the blob.
        Assert.True(LicenseCodec.TryDecryptFromStorage(blob, MachineId.ToLowerInvariant(), out var token));
        Assert.Equal("header.signature", token);
        Assert.False(LicenseCodec.TryDecryptFromStorage(blob, "FEDCBA9876543210FEDCBA9876543210", out _));
        // Plain token text is not a sealed blob and does not open.
        Assert.False(LicenseCodec.TryDecryptFromStorage("header.signature", MachineId, out _));
        // A blob whose last eight characters are replaced no longer opens.
        Assert.False(LicenseCodec.TryDecryptFromStorage(blob[..^8] + "AAAAAAA=", MachineId, out _));
    }

    [Fact]
    public void TokensNotSignedByTheVendorAreRefused()
    {
        // These claims carry the matching machine and application, so only the signature can cause
        // the refusal.
        var body = Encoding.UTF8.GetBytes($"{{\"kind\":\"PerpetualFixed\",\"machineId\":\"{MachineId}\",\"applicationName\":\"{App}\"}}");
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The key format is a Base64Url body, a dot, then a Base64Url ECDSA P-256 signature over
        // the body bytes, here made with a fresh key.
        var foreign = Base64Url.EncodeToString(body) + "." + Base64Url.EncodeToString(other.SignData(body, HashAlgorithmName.SHA256));

        Assert.False(LicenseCodec.TryParseToken(foreign, out var payload, out var error));
        Assert.Null(payload);
        Assert.Equal("License key signature is not valid.", error);
        // A body with no signature part fails with the general invalid message, not the signature
        // message.
        Assert.False(LicenseCodec.TryParseToken(Base64Url.EncodeToString(body), out _, out error));
        Assert.Equal("License key is invalid.", error);
        Assert.False(LicenseCodec.TryParseToken("not a key.!!", out _, out error));
        Assert.NotNull(error);
    }

    [Fact]
    public void EvaluateRefusesAnotherApplicationOrMachine()
    {
        var otherApp = LicenseCodec.Evaluate(Payload(LicenseKind.PerpetualFixed, application: "Other App"), MachineId, Now, App);
        var otherMachine = LicenseCodec.Evaluate(Payload(LicenseKind.PerpetualFixed, machine: "FFFF"), MachineId, Now, App);
        // A site licence bound to another machine is refused, while the site licence below with an
        // empty machine id is allowed here.
        var boundSite = LicenseCodec.Evaluate(Payload(LicenseKind.PerpetualSite, machine: "FFFF"), MachineId, Now, App);
        var sharedSite = LicenseCodec.Evaluate(Payload(LicenseKind.PerpetualSite, machine: ""), MachineId, Now, App);

        Assert.All(new[] { otherApp, otherMachine, boundSite }, status =>
        {
            Assert.Equal(LicenseUiKind.NoLicense, status.UiKind);
            Assert.False(status.AllowsAppUse);
        });
        Assert.True(sharedSite.AllowsAppUse);
    }

    [Fact]
    public void EvaluateReportsExpiryTrialTimeAndValidKeys()
    {
        // This payload expired one second before Now, so the status is LicenseOver and Remaining
        // reports zero rather than minus one second.
        var expired = LicenseCodec.Evaluate(Payload(LicenseKind.YearFixed, expires: Now.AddSeconds(-1)), MachineId, Now, App);
        // Remaining is 3 days, the expiry minus Now, while the caption names a 7-day trial
        // whatever time is left.
        var trial = LicenseCodec.Evaluate(Payload(LicenseKind.Trial, expires: Now.AddDays(3)), MachineId.ToLowerInvariant(), Now, App);
        // With no expiry the status is Licensed and has no Remaining value at all.
        var perpetual = LicenseCodec.Evaluate(Payload(LicenseKind.Perpetual), MachineId, Now, App);

        Assert.Equal(LicenseUiKind.LicenseOver, expired.UiKind);
        Assert.False(expired.AllowsAppUse);
        Assert.Equal(TimeSpan.Zero, expired.Remaining);
        Assert.Equal(LicenseUiKind.Trial, trial.UiKind);
        Assert.True(trial.AllowsAppUse);
        Assert.Equal(TimeSpan.FromDays(3), trial.Remaining);
        Assert.Equal("7-day Trial", trial.Caption);
        Assert.Equal(LicenseUiKind.Licensed, perpetual.UiKind);
        Assert.True(perpetual.AllowsAppUse && perpetual.IsKeyGreen);
        Assert.Null(perpetual.Remaining);
    }

    [Fact]
    public void HeartbeatRemembersTheMachineThatCheckedIn()
    {
        // This writes shared state, and the Clear below removes it again so other tests start
        // without it.
        LicenseHeartbeatStore.RememberSuccess(App, MachineId);

        Assert.True(LicenseHeartbeatStore.Exists());
        Assert.True(LicenseHeartbeatStore.HasCheckedIn(MachineId.ToLowerInvariant()));
        Assert.False(LicenseHeartbeatStore.HasCheckedIn("FEDCBA9876543210FEDCBA9876543210"));
        LicenseHeartbeatStore.Clear();
        Assert.False(LicenseHeartbeatStore.Exists());
        Assert.False(LicenseHeartbeatStore.HasCheckedIn(MachineId));
    }

    /// <summary>
    /// Test payloads are issued a day before Now, with ten seats and no expiry unless one is given.
    /// </summary>
    private static LicensePayload Payload(LicenseKind kind, string machine = MachineId, string application = App,
        DateTimeOffset? expires = null) => new()
    {
        Kind = kind,
        MachineId = machine,
        ApplicationName = application,
        SeatCount = 10,
        IssuedUtc = Now.AddDays(-1),
        ExpiresUtc = expires
    };
}
