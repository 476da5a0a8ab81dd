/*
 * Keeps the application's license state: it loads an encrypted token from a per-user store,
 * decrypts and evaluates it against this machine's id, and asks License Manager (through
 * LicenseManagerClient) to recover, renew or seat-check it. The public entry points
 * CheckAndSynchronize, CheckOnKeyClick, TryApplyLicenseKey and SubmitCurrentRequest all read and
 * replace the shared _status and _activeToken. Manager calls go through CheckLicenseWithManager,
 * which reuses a result for 30 seconds per token unless forced. A timer guarded by _retryLock
 * resubmits a pending request or site check every five minutes for up to an hour. StatusChanged is
 * raised after some status changes so a listener can refresh.
 */
using System;
using System.IO;
using System.Reflection;
using DALRIRIO.Licensing.Markers;

namespace DALRIRIO.Licensing;

/// <summary>
/// Owns a background retry timer, so Dispose should be called to stop further ticks.
/// </summary>
public sealed class LicenseService : IDisposable
{
    /// <summary>
    /// Primary persisted location of the encrypted license blob; LoadStoredBlob, PersistBlob and
    /// ClearStoredLicense are its only users here.
    /// </summary>
    private readonly HkcuLicenseStore _store = new();
    /// <summary>
    /// Cleared by DiscardLicenseBackups on every load, write and clear, so only _store ever
    /// supplies a license.
    /// </summary>
    private readonly LicenseMarkerHub _legacyHub = new(null);
    /// <summary>
    /// Hardware profile is collected on first use only, which is when CreateRequestCode builds a
    /// request code.
    /// </summary>
    private readonly Lazy<MachineHardwareProfile> _hardware = new(MachineHardwareProfile.Collect);
    /// <summary>
    /// Computed once in the constructor; it keys storage encryption and is matched against a
    /// payload's MachineId.
    /// </summary>
    private readonly string _machineId;
    private readonly string _applicationName;
    /// <summary>
    /// Retry fields below are read and written under _retryLock; the timer is created by
    /// EnsureRetryTimer and disposed by StopRetry.
    /// </summary>
    private System.Threading.Timer? _retryTimer;
    private readonly object _retryLock = new();
    private LicenseKind? _retryKind;
    private int _retrySeats = 1;
    private LicenseCustomerInfo? _retryCustomer;
    /// <summary>
    /// After this time TickBackgroundRetry stops retrying; set to one hour after a retry starts.
    /// </summary>
    private DateTimeOffset _retryDeadline;
    /// <summary>
    /// Earliest time the next tick may act, pushed five minutes ahead each time a tick does work.
    /// </summary>
    private DateTimeOffset _nextRetryUtc;
    private bool _retrySiteTelemetry;
    /// <summary>
    /// Decrypted plain token of the loaded license, or null when none is loaded; compared ordinally
    /// with keys returned by the manager.
    /// </summary>
    private string? _activeToken;
    /// <summary>
    /// Seat count last reported by the manager or the payload; 0 means unknown, and SiteSeatCount
    /// then falls back to the payload.
    /// </summary>
    private int _siteSeatCount;
    private int _siteSeatsUsed;
    /// <summary>
    /// While true, RefreshStatusClock reapplies the stored denial caption and detail after
    /// re-evaluating a seated license.
    /// </summary>
    private bool _siteCheckDenied;
    private bool _siteSeatsFull;
    private int _siteSeatLimit;
    /// <summary>
    /// Token, result and time of the last manager check, used by CheckLicenseWithManager to skip
    /// repeat calls within 30 seconds.
    /// </summary>
    private string _lastLicenseCheckToken = string.Empty;
    private LicenseValidateResult? _lastLicenseCheck;
    private DateTimeOffset _lastLicenseCheckUtc = DateTimeOffset.MinValue;
    private string _siteCheckRequestId = string.Empty;
    private string _issuedLicenseId = string.Empty;
    private string _siteCheckCaption = string.Empty;
    private string _siteCheckDetail = string.Empty;
    /// <summary>
    /// Starting status before CheckAndSynchronize runs; it matches what SetNoLicenseStatus
    /// produces.
    /// </summary>
    private LicenseStatusInfo _status = new()
    {
        UiKind = LicenseUiKind.NoLicense,
        Caption = "License Needed",
        Detail = "Connect to the internet to proceed, then click the key to activate.",
        IsKeyGreen = false,
        AllowsAppUse = false
    };

    /// <summary>
    /// Resolved once per instance when the service is created.
    /// </summary>
    public string ApplicationVersion { get; } = ResolveApplicationVersion();

    /// <summary>
    /// A blank name falls back to the default; any other name is trimmed, so " App " and "App" are
    /// treated alike in later case-insensitive comparisons.
    /// </summary>
    public LicenseService(string applicationName = "Retirement Planner")
    {
        _applicationName = string.IsNullOrWhiteSpace(applicationName)
            ? "Retirement Planner"
            : applicationName.Trim();
        // Registers the application name with the client before any manager call is made.
        LicenseManagerClient.UseApplication(_applicationName);
        _machineId = MachineFingerprint.ComputeMachineId();
    }

    public event EventHandler? StatusChanged;

    public string MachineId => _machineId;
    public string ApplicationName => _applicationName;
    public LicenseStatusInfo Status => _status;
    public bool TestKeyBlocked { get; private set; }
    public string? ActiveToken => _activeToken;
    /// <summary>
    /// The manager-reported count wins; otherwise the payload's count is used with a floor of 1, so
    /// no payload gives 1.
    /// </summary>
    public int SiteSeatCount => _siteSeatCount > 0
        ? _siteSeatCount
        : Math.Max(1, _status.Payload?.SeatCount ?? 1);
    /// <summary>
    /// Negative or zero counts read as 0.
    /// </summary>
    public int SiteSeatsUsed => _siteSeatsUsed <= 0 ? 0 : _siteSeatsUsed;
    /// <summary>
    /// Shows at least one seat used, since this machine counts itself; for example 0 used of 5
    /// reads "1 of 5".
    /// </summary>
    public string SiteSeatSummary => $"{Math.Max(SiteSeatsUsed, 1)} of {SiteSeatCount}";

    /// <summary>
    /// Startup path: it loads and decrypts the stored license, evaluates it, and asks the manager
    /// only where a local result is missing or not final.
    /// </summary>
    public LicenseStatusInfo CheckAndSynchronize()
    {
        var blob = LoadStoredBlob();
        if (blob is null)
        {
            // With nothing stored, the manager may still hold a key for this machine; success
            // leaves _status set by TryApplyLicenseKey.
            if (TryRecoverLicenseFromManager())
            {
                return _status;
            }

            // A leftover grace flag means a maintenance grace was already used; while the manager
            // is still down or in maintenance, a maintenance notice is shown instead of the
            // generic one.
            if (File.Exists(MaintenanceGraceFlagPath))
            {
                var probe = LicenseManagerClient.Probe();
                if (probe.Maintenance || !probe.Reachable)
                {
                    return SetMaintenanceBlockedStatus();
                }
            }

            return SetNoLicenseStatus();
        }

        // Any failure to decrypt with this machine's id or to parse the token is treated as no
        // license, which also clears _activeToken.
        if (!LicenseCodec.TryDecryptFromStorage(blob, _machineId, out var token)
            || !LicenseCodec.TryParseToken(token, out var payload, out var parseError)
            || payload is null)
        {
            return SetNoLicenseStatus();
        }

        if (string.IsNullOrEmpty(token))
        {
            return SetNoLicenseStatus();
        }

        // Re-encrypts the token and rewrites the store only when the result differs from the
        // stored blob, so an unchanged blob causes no write.
        var migrated = LicenseCodec.EncryptForStorage(token, _machineId);
        if (!string.Equals(migrated, blob, StringComparison.Ordinal))
        {
            PersistBlob(migrated);
        }

        _activeToken = token;
        _status = LicenseCodec.Evaluate(payload, _machineId, DateTimeOffset.UtcNow, _applicationName);

        // A not-usable evaluation for a key naming another application is reported as no license
        // rather than the evaluator's own status.
        if (!_status.AllowsAppUse
            && _status.UiKind == LicenseUiKind.NoLicense
            && !string.IsNullOrWhiteSpace(payload.ApplicationName)
            && !payload.ApplicationName.Equals(_applicationName, StringComparison.OrdinalIgnoreCase))
        {
            return SetNoLicenseStatus();
        }

        // A trial that expired locally gets one chance at a newer key from the manager; whatever
        // status results is returned.
        var trialExpiredLocally = !_status.AllowsAppUse
            && _status.UiKind == LicenseUiKind.LicenseOver
            && payload.Kind is LicenseKind.Trial or LicenseKind.PlaceholderTrial;
        if (trialExpiredLocally)
        {
            TryRecoverLicenseFromManager();
            return _status;
        }

        ApplyLicenseAccessRules();
        return _status;
    }

    /// <summary>
    /// Decides by license kind whether the manager must be asked, and updates _status from its
    /// answer; force bypasses the 30-second cache and lets a not-usable seated license be checked
    /// again.
    /// </summary>
    public void ApplyLicenseAccessRules(bool force = false)
    {
        // When targeting the test manager, a denied test key blocks the app; a failing settings
        // call is ignored and leaves TestKeyBlocked as it was.
        if (TestLmKeys.TargetingTestManager)
        {
            try
            {
                if (LicenseManagerClient.GetAppSettings(_applicationName).TestKeyDenied)
                {
                    TestLmNotice.ShowOnce();
                    BlockUnmatchedTestKey();
                    return;
                }

                TestKeyBlocked = false;
            }
            catch (Exception)
            {
            }
        }
        else
        {
            TestKeyBlocked = false;
        }

        // No evaluated payload or kind means nothing to check, so recovery from the manager is
        // tried instead.
        if (_status.Payload is not { } payload || _status.Kind is not { } kind)
        {
            TryRecoverLicenseFromManager();
            return;
        }

        if (kind is LicenseKind.Trial or LicenseKind.PlaceholderTrial)
        {
            SyncTrialWithLicenseManager();
            return;
        }

        // A one-year license that is usable and not expired makes no manager call; one that is
        // past expiry or not usable is re-synchronized.
        if (kind == LicenseKind.OneYear)
        {
            if (_status.AllowsAppUse && payload.IsExpired(DateTimeOffset.UtcNow))
            {
                SyncYearWithLicenseManager();
                return;
            }

            if (!_status.AllowsAppUse)
            {
                SyncYearWithLicenseManager();
                return;
            }

            return;
        }

        // Perpetual licenses are never checked with the manager here.
        if (kind == LicenseKind.Perpetual)
        {
            return;
        }

        if (!_status.AllowsAppUse && !force)
        {
            return;
        }

        if (!kind.IsSeatedLicense())
        {
            return;
        }

        // Records the payload's seat count before the check so SiteSeatCount has a value even if
        // the check fails.
        if (_status.Payload!.SeatCount > 0)
        {
            _siteSeatCount = _status.Payload.SeatCount;
        }

        var result = CheckLicenseWithManager(force);
        if (result.TestKeyDenied)
        {
            BlockUnmatchedTestKey();
            return;
        }

        // Only a clean answer (ok, reachable, not in maintenance, seats not exceeded) clears
        // earlier denial state and records a heartbeat for offline use later.
        if (result.Ok && !result.Unreachable && !result.Maintenance && !result.SeatsExceeded)
        {
            _siteCheckDenied = false;
            _siteSeatsFull = false;
            _siteCheckRequestId = string.Empty;
            RememberSiteSeatUse(result);
            LicenseHeartbeatStore.RememberSuccess(_applicationName, _machineId);
            return;
        }

        // When the manager cannot answer, the current status is kept except for a seated license
        // without a machine id on a machine that has never checked in, which has no prior seat to
        // rely on.
        if (result.Unreachable || result.Maintenance)
        {
            var payloadForGrace = _status.Payload;
            if (payloadForGrace is not null
                && payloadForGrace.Kind.IsSeatedLicense()
                && string.IsNullOrWhiteSpace(_status.Payload.MachineId)
                && !LicenseHeartbeatStore.HasCheckedIn(_machineId))
            {
                DenySiteLicense(kind, "Not licensed",
                    "License Manager could not confirm a free seat for this computer.");
            }

            return;
        }

        // Any other answer is a denial; the manager's seat numbers are stored so the UI can show
        // the limit and request id.
        var seatsExceeded = result.SeatsExceeded;
        var maxSeats = result.MaxSeats;
        _siteSeatCount = maxSeats;
        _siteSeatsUsed = result.UsedSeats;
        _siteSeatsFull = seatsExceeded;
        _siteSeatLimit = maxSeats;
        _siteCheckRequestId = result.RequestId ?? string.Empty;
        DenySiteLicense(kind, seatsExceeded ? "Not licensed" : "Not licensed",
            seatsExceeded
                ? $"The maximum number of seats ({maxSeats}) has been reached on this license ID. You will need to purchase more seats or a new license to use this software."
                : "This product is not licensed.");
    }

    public bool SiteSeatsFull => _siteSeatsFull;
    public int SiteSeatLimit => _siteSeatLimit;
    public string SiteCheckRequestId => _siteCheckRequestId;
    public string IssuedLicenseId => _issuedLicenseId;

    /// <summary>
    /// Keeps the current kind and payload but marks the license over and unusable, and raises
    /// StatusChanged.
    /// </summary>
    public void BlockUnmatchedTestKey()
    {
        TestKeyBlocked = true;
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.LicenseOver,
            Kind = _status.Kind,
            Caption = "License Needed",
            Detail = "Unable to process LM request, contact licensing@vendor.example",
            IsKeyGreen = false,
            AllowsAppUse = false,
            Payload = _status.Payload
        };
        NotifyStatusChanged();
    }

    /// <summary>
    /// Shuts down the running WPF application only when a test key is blocked and the status
    /// forbids use.
    /// </summary>
    public void CloseHostIfTestKeyBlocked()
    {
        if (TestKeyBlocked && !_status.AllowsAppUse)
        {
            System.Windows.Application.Current?.Shutdown();
        }
    }

    /// <summary>
    /// Stores caption and detail so RestoreSiteDenial can reapply them after a later re-evaluation;
    /// does not raise StatusChanged.
    /// </summary>
    private void DenySiteLicense(LicenseKind kind, string caption, string detail)
    {
        _siteCheckDenied = true;
        _siteCheckCaption = caption;
        _siteCheckDetail = detail;
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.NoLicense,
            Kind = kind,
            Caption = caption,
            Detail = detail,
            IsKeyGreen = false,
            AllowsAppUse = false,
            Payload = _status.Payload
        };
    }

    private void RestoreSiteDenial(LicensePayload payload)
    {
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.NoLicense,
            Kind = payload.Kind,
            Caption = string.IsNullOrWhiteSpace(_siteCheckCaption) ? "Not licensed" : _siteCheckCaption,
            Detail = string.IsNullOrWhiteSpace(_siteCheckDetail) ? "This product is not licensed." : _siteCheckDetail,
            IsKeyGreen = false,
            AllowsAppUse = false,
            Payload = payload
        };
    }

    /// <summary>
    /// Returns true only when the manager's key is already active and usable, or applying it
    /// produces a usable status; reachability problems, an empty key or a rejected key give false.
    /// </summary>
    private bool TryRecoverLicenseFromManager()
    {
        var result = CheckLicenseWithManager();
        if (result.TestKeyDenied)
        {
            BlockUnmatchedTestKey();
            return false;
        }

        if (result.Unreachable || result.Maintenance || string.IsNullOrWhiteSpace(result.LicenseKey))
        {
            return false;
        }

        if (string.Equals(result.LicenseKey, _activeToken, StringComparison.Ordinal) && _status.AllowsAppUse)
        {
            return true;
        }

        if (!TryApplyLicenseKey(result.LicenseKey, out _, fromLicenseManager: true))
        {
            return false;
        }

        // After a recovered key is applied, the trial-consumed and maintenance-grace flags are
        // removed.
        TryDelete(Path.Combine(LicenseInstall.DataDirectory, "trial-consumed.flag"));
        TryDelete(MaintenanceGraceFlagPath);
        return _status.AllowsAppUse;
    }

    /// <summary>Re-check on the key icon; may save a recovered license from License Manager.</summary>
    public void CheckOnKeyClick()
    {
        // Trials are always checked with a forced call; one-year licenses only when not usable or
        // past expiry; seated kinds rerun the access rules with force.
        var kind = _status.Kind;
        if (kind is LicenseKind.Trial or LicenseKind.PlaceholderTrial)
        {
            SyncTrialWithLicenseManager(force: true);
            return;
        }

        if (kind == LicenseKind.OneYear)
        {
            if (!_status.AllowsAppUse || (_status.Payload?.IsExpired(DateTimeOffset.UtcNow) ?? false))
            {
                SyncYearWithLicenseManager();
                return;
            }
        }

        if (kind?.IsSeatedLicense() == true)
        {
            ApplyLicenseAccessRules(force: true);
        }
    }

    /// <summary>
    /// Always bypasses the cache; an unreachable manager or maintenance leaves the current status
    /// untouched.
    /// </summary>
    private void SyncYearWithLicenseManager()
    {
        var result = CheckLicenseWithManager(force: true);
        if (result.TestKeyDenied)
        {
            BlockUnmatchedTestKey();
            return;
        }

        if (result.Unreachable || result.Maintenance)
        {
            return;
        }

        // A rejection or forced expiry marks the one-year license over, preferring the manager's
        // message as detail when it has one.
        if (result.ForceExpired || !result.Ok)
        {
            _status = new LicenseStatusInfo
            {
                UiKind = LicenseUiKind.LicenseOver,
                Kind = LicenseKind.OneYear,
                Caption = "License expired",
                Detail = string.IsNullOrWhiteSpace(result.Message)
                    ? "This 1-year license is no longer valid."
                    : result.Message,
                IsKeyGreen = false,
                AllowsAppUse = false,
                Payload = _status.Payload,
                Remaining = TimeSpan.Zero
            };
            return;
        }

        // A different key from the manager replaces the active one; its message and result are
        // ignored here.
        if (!string.IsNullOrWhiteSpace(result.LicenseKey)
            && !string.Equals(result.LicenseKey, _activeToken, StringComparison.Ordinal))
        {
            TryApplyLicenseKey(result.LicenseKey, out _, fromLicenseManager: true);
        }
    }

    /// <summary>
    /// Prefers MaxSeats over SeatCount when positive. After a successful check at least one seat is
    /// counted: UsedSeats 0 with a previous 0 gives 1.
    /// </summary>
    private void RememberSiteSeatUse(LicenseValidateResult result)
    {
        if (result.MaxSeats > 0)
        {
            _siteSeatCount = result.MaxSeats;
        }
        else if (result.SeatCount > 0)
        {
            _siteSeatCount = result.SeatCount;
        }

        _siteSeatsUsed = result.UsedSeats > 0
            ? result.UsedSeats
            : Math.Max(_siteSeatsUsed, 1);
    }

    /// <summary>
    /// Trial keys may originate from License Manager when the HKCU registry entry was deleted.
    /// </summary>
    private void SyncTrialWithLicenseManager(bool force = false)
    {
        // Honors the cache unless force is set, as on a key click.
        var result = CheckLicenseWithManager(force);
        if (result.TestKeyDenied)
        {
            BlockUnmatchedTestKey();
            return;
        }

        if (result.Unreachable || result.Maintenance)
        {
            return;
        }

        // SetTrialOverStatus clears _activeToken; the status it sets is then replaced by a
        // not-licensed placeholder-trial status.
        if (result.ForceExpired || !result.Ok)
        {
            SetTrialOverStatus();
            _status = new LicenseStatusInfo
            {
                UiKind = LicenseUiKind.NoLicense,
                Kind = LicenseKind.PlaceholderTrial,
                Caption = "Not licensed",
                Detail = "This product is not licensed.",
                IsKeyGreen = false,
                AllowsAppUse = false,
                Remaining = TimeSpan.Zero
            };
            return;
        }

        if (string.IsNullOrWhiteSpace(result.LicenseKey))
        {
            return;
        }

        // The same key already active and usable needs no reapplication.
        if (string.Equals(result.LicenseKey, _activeToken, StringComparison.Ordinal) && _status.AllowsAppUse)
        {
            return;
        }

        if (TryApplyLicenseKey(result.LicenseKey, out _, fromLicenseManager: true))
        {
            TryDelete(MaintenanceGraceFlagPath);
        }
    }

    /// <summary>
    /// Reuses the last result when not forced, the token is unchanged and under 30 seconds have
    /// passed: a check at 0 s is reused at 20 s but repeated at 31 s. Failed and unreachable
    /// results are cached the same way.
    /// </summary>
    private LicenseValidateResult CheckLicenseWithManager(bool force = false)
    {
        // With no active token the cache key is the empty string, so checks without a license are
        // cached too.
        var token = _activeToken ?? string.Empty;
        if (!force
            && _lastLicenseCheck is not null
            && string.Equals(_lastLicenseCheckToken, token, StringComparison.Ordinal)
            && DateTimeOffset.UtcNow - _lastLicenseCheckUtc < TimeSpan.FromSeconds(30))
        {
            return _lastLicenseCheck;
        }

        var result = LicenseManagerClient.Validate(
            _applicationName,
            _machineId,
            _activeToken);

        if (result.TestKeyDenied)
        {
            TestLmNotice.ShowOnce();
            BlockUnmatchedTestKey();
        }

        // A request id from the manager is kept as the issued license id until
        // ForgetCachedLicenseCheck clears it.
        if (!string.IsNullOrWhiteSpace(result.RequestId))
        {
            _issuedLicenseId = result.RequestId;
        }

        _lastLicenseCheck = result;
        _lastLicenseCheckToken = token;
        _lastLicenseCheckUtc = DateTimeOffset.UtcNow;
        return result;
    }

    /// <summary>
    /// Makes the next CheckLicenseWithManager call reach the manager even without force.
    /// </summary>
    public void ForgetCachedLicenseCheck()
    {
        _lastLicenseCheck = null;
        _lastLicenseCheckToken = string.Empty;
        _lastLicenseCheckUtc = DateTimeOffset.MinValue;
        _issuedLicenseId = string.Empty;
    }

    /// <summary>
    /// Sends a request code built from the current state; a trial sent to review wipes the local
    /// license, and a returned key is applied with the grace flag cleared and retries stopped.
    /// </summary>
    public LicenseSubmitResult SubmitCurrentRequest(
        LicenseKind kind,
        int seatCount,
        LicenseCustomerInfo customer,
        string? message = null)
    {
        var requestCode = CreateRequestCode(kind, seatCount, customer.Email, customer);
        var result = LicenseManagerClient.SubmitRequest(requestCode, customer.Email, message, customer.FullName);
        if (result.TrialRequiresReview)
        {
            RememberTrialDenied();
        }

        if (result.Ok && !string.IsNullOrWhiteSpace(result.LicenseKey))
        {
            TryApplyLicenseKey(result.LicenseKey, out _, fromLicenseManager: true);
            TryDelete(MaintenanceGraceFlagPath);
            StopRetry();
        }
        return result;
    }

    public void RememberTrialDenied()
    {
        ClearStoredLicense();
        _activeToken = null;
        SetTrialOverStatus();
    }

    /// <summary>
    /// Grants one grace session per flag file; if the flag exists or cannot be written, false is
    /// returned and status is unchanged. Only IOException is caught here.
    /// </summary>
    public bool TryBeginTrialMaintenanceGrace()
    {
        if (File.Exists(MaintenanceGraceFlagPath))
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(LicenseInstall.DataDirectory);
            File.WriteAllText(MaintenanceGraceFlagPath, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (System.IO.IOException)
        {
            return false;
        }

        // The grace status lets the app run as a pending trial while a background retry continues.
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.TrialRunning,
            Kind = LicenseKind.PlaceholderTrial,
            Caption = "Trial pending",
            Detail = "License Manager is in maintenance. You may use this session while we retry in the background.",
            IsKeyGreen = true,
            AllowsAppUse = true
        };
        NotifyStatusChanged();
        return true;
    }

    /// <summary>
    /// First retry is due five minutes from now and retries stop after one hour; the site-telemetry
    /// flag is cleared so this request is what gets resubmitted.
    /// </summary>
    public void StartAcquisitionRetry(LicenseKind kind, int seatCount, LicenseCustomerInfo customer)
    {
        lock (_retryLock)
        {
            _retryKind = kind;
            _retrySeats = seatCount;
            _retryCustomer = customer;
            _retrySiteTelemetry = false;
            _retryDeadline = DateTimeOffset.UtcNow.AddHours(1);
            _nextRetryUtc = DateTimeOffset.UtcNow.AddMinutes(5);
            EnsureRetryTimer();
        }
    }

    /// <summary>
    /// Leaves the stored kind and customer in place, but TickBackgroundRetry checks the site flag
    /// first and then only validates.
    /// </summary>
    public void StartSiteTelemetryRetry()
    {
        lock (_retryLock)
        {
            _retrySiteTelemetry = true;
            _retryDeadline = DateTimeOffset.UtcNow.AddHours(1);
            _nextRetryUtc = DateTimeOffset.UtcNow.AddMinutes(5);
            EnsureRetryTimer();
        }
    }

    /// <summary>
    /// An automatic trial has no request code and throws. The countdown is "expired" for a trial
    /// that is over, the remaining time for a trial or one-year payload, and null otherwise.
    /// </summary>
    public string CreateRequestCode(LicenseKind requestedKind, int seatCount = 1, string? customerEmail = null,
        LicenseCustomerInfo? customer = null)
    {
        if (requestedKind == LicenseKind.Trial)
        {
            throw new ArgumentException("The automatic trial does not use a request code.", nameof(requestedKind));
        }

        // Re-evaluates first so the countdown uses the current time rather than the last
        // evaluation.
        RefreshStatusClock();
        var activePayload = _status.Payload;
        string? countdown = null;
        if (_status.UiKind == LicenseUiKind.LicenseOver
            && activePayload?.Kind is LicenseKind.Trial or LicenseKind.PlaceholderTrial)
        {
            countdown = "expired";
        }
        else if (activePayload is not null
                 && activePayload.Kind is LicenseKind.Trial or LicenseKind.PlaceholderTrial
                     or LicenseKind.OneYear)
        {
            countdown = LicenseCodec.FormatCountdown(activePayload.Remaining(DateTimeOffset.UtcNow));
        }

        return LicenseCodec.BuildRequestCode(
            requestedKind,
            _hardware.Value,
            _applicationName,
            DateTimeOffset.UtcNow,
            countdown,
            ResolveApplicationVersion(),
            customerEmail,
            customer,
            seatCount);
    }

    /// <summary>
    /// Strips build metadata after '+', so "1.4.2+abc" becomes "1.4.2"; without an informational
    /// version it uses the assembly version, then "unknown".
    /// </summary>
    private static string ResolveApplicationVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plusIndex = info.IndexOf('+');
            return plusIndex >= 0 ? info[..plusIndex] : info;
        }

        return assembly.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Clears denial state and the check cache, then removes the stored license, which also stops
    /// retries and deletes local flags, before applying the new key.
    /// </summary>
    public bool ReplaceWithIssuedLicense(string licenseKey, out string message)
    {
        _siteCheckDenied = false;
        _siteSeatsFull = false;
        _siteCheckRequestId = string.Empty;
        ForgetCachedLicenseCheck();
        RemoveStoredLicense();
        return TryApplyLicenseKey(licenseKey, out message, fromLicenseManager: true);
    }

    /// <summary>
    /// Accepts either a machine-sealed blob or a plain token; the sealed form is tried first, and
    /// parse errors from the plain attempt are reported.
    /// </summary>
    public bool TryApplyLicenseKey(string licenseKey, out string message, bool fromLicenseManager = false)
    {
        var trimmed = (licenseKey ?? string.Empty).Trim();
        string token;
        LicensePayload? payload;
        string? parseError;

        if (LicenseCodec.TryDecryptFromStorage(trimmed, _machineId, out var decrypted)
            && LicenseCodec.TryParseToken(decrypted, out payload, out parseError)
            && payload is not null)
        {
            token = decrypted!;
        }
        else if (LicenseCodec.TryParseToken(trimmed, out payload, out parseError) && payload is not null)
        {
            token = trimmed;
        }
        else
        {
            message = parseError ?? "License key is invalid.";
            return false;
        }

        // A non-seated key, or a seated key that names a machine, must name this machine; a
        // non-seated key without a machine id is rejected.
        if (!payload!.Kind.IsSeatedLicense() || !string.IsNullOrWhiteSpace(payload.MachineId))
        {
            if (!string.Equals(payload.MachineId, _machineId, StringComparison.OrdinalIgnoreCase))
            {
                message = "This license key was issued for a different machine.";
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(payload.ApplicationName)
            && !payload.ApplicationName.Equals(_applicationName, StringComparison.OrdinalIgnoreCase))
        {
            message = $"This license key is for {payload.ApplicationName}, not {_applicationName}.";
            return false;
        }

        // Automatic trial keys are accepted only when they come from the manager.
        if (payload.Kind == LicenseKind.Trial && !fromLicenseManager)
        {
            message = "Automatic trial keys cannot be applied manually. Request a trial, 1-year, perpetual, or site key.";
            return false;
        }

        if (payload.IsExpired(DateTimeOffset.UtcNow))
        {
            message = "This license key has already expired.";
            return false;
        }

        if (string.IsNullOrEmpty(token))
        {
            message = "License key is invalid.";
            return false;
        }

        // The key is stored before seated access rules run, so a seated key later denied by the
        // manager stays stored even though false is returned.
        var sealedToken = LicenseCodec.EncryptForStorage(token, _machineId);
        PersistBlob(sealedToken);
        _activeToken = token;
        _status = LicenseCodec.Evaluate(payload, _machineId, DateTimeOffset.UtcNow, _applicationName);
        TryDelete(MaintenanceGraceFlagPath);

        if (payload.Kind.IsSeatedLicense())
        {
            ApplyLicenseAccessRules();
            if (!_status.AllowsAppUse)
            {
                message = _status.Detail;
                return false;
            }
        }

        // Success message joins caption and detail, and listeners are notified; a seated denial
        // returns earlier without notifying.
        message = $"{_status.Caption} — {_status.Detail}";
        NotifyStatusChanged();
        return true;
    }

    /// <summary>
    /// Re-evaluates the active token against the current time so remaining time stays current, then
    /// reapplies a remembered site denial; raises no event.
    /// </summary>
    public void RefreshStatusClock()
    {
        if (_activeToken is null || !LicenseCodec.TryParseToken(_activeToken, out var payload, out _) || payload is null)
        {
            return;
        }

        _status = LicenseCodec.Evaluate(payload, _machineId, DateTimeOffset.UtcNow, _applicationName);

        if (_siteCheckDenied && payload.Kind.IsSeatedLicense())
        {
            RestoreSiteDenial(payload);
            return;
        }
    }

    /// <summary>
    /// Clears storage, stops retries, deletes local flag files and resets status to no license.
    /// </summary>
    public void RemoveStoredLicense()
    {
        ClearStoredLicense();
        _activeToken = null;
        StopRetry();
        WipeLocalLicenseFiles();
        SetNoLicenseStatus();
    }

    /// <summary>
    /// True when a token is loaded or the status still carries a payload.
    /// </summary>
    public bool HasStoredLicense =>
        !string.IsNullOrWhiteSpace(_activeToken) || _status.Payload is not null;

    /// <summary>
    /// Also true when any stored blob, removal flag, grace flag or heartbeat is left on disk.
    /// </summary>
    public bool HasLocalLicenseResidue =>
        HasStoredLicense
        || _store.Exists()
        || File.Exists(LicenseRemovedFlagPath)
        || File.Exists(MaintenanceGraceFlagPath)
        || LicenseHeartbeatStore.Exists()
        || File.Exists(Path.Combine(LocalLicenseFolder, "license-removed.flag"));

    /// <summary>
    /// Only the retry timer is released here.
    /// </summary>
    public void Dispose()
    {
        _retryTimer?.Dispose();
        _retryTimer = null;
    }

    private static string LicenseRemovedFlagPath =>
        Path.Combine(LicenseInstall.DataDirectory, "license-removed.flag");

    private static string MaintenanceGraceFlagPath =>
        Path.Combine(LicenseInstall.DataDirectory, "trial-maintenance-grace.flag");

    private static string LocalLicenseFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuameNix",
            "RetirementPlanner");

    /// <summary>
    /// Deletes flag and heartbeat files in both the install data directory and the per-user local
    /// application data folder.
    /// </summary>
    private static void WipeLocalLicenseFiles()
    {
        TryDelete(LicenseRemovedFlagPath);
        TryDelete(Path.Combine(LicenseInstall.DataDirectory, "trial-consumed.flag"));
        TryDelete(MaintenanceGraceFlagPath);
        LicenseHeartbeatStore.Clear();
        TryDelete(Path.Combine(LocalLicenseFolder, "license-removed.flag"));
        TryDelete(Path.Combine(LocalLicenseFolder, "trial-consumed.flag"));
        TryDelete(Path.Combine(LocalLicenseFolder, "trial-maintenance-grace.flag"));
        TryDelete(Path.Combine(LocalLicenseFolder, "license-heartbeat.bin"));
    }

    /// <summary>
    /// Ignores I/O and access errors so one locked file does not stop the rest of the cleanup.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Discards backup markers before reading, and treats a blank stored value as nothing stored.
    /// </summary>
    private string? LoadStoredBlob()
    {
        DiscardLicenseBackups();
        var stored = _store.Read();
        if (!string.IsNullOrWhiteSpace(stored))
        {
            return stored;
        }

        return null;
    }

    private void PersistBlob(string encryptedBlob)
    {
        _store.Write(encryptedBlob);
        DiscardLicenseBackups();
    }

    private void ClearStoredLicense()
    {
        _store.Clear();
        DiscardLicenseBackups();
    }

    private void DiscardLicenseBackups()
    {
        try
        {
            _legacyHub.ClearAll();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Also clears _activeToken so later manager checks run without a token.
    /// </summary>
    private LicenseStatusInfo SetNoLicenseStatus()
    {
        _activeToken = null;
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.NoLicense,
            Caption = "License Needed",
            Detail = "Connect to the internet to proceed, then click the key to activate.",
            IsKeyGreen = false,
            AllowsAppUse = false
        };
        return _status;
    }

    private LicenseStatusInfo SetMaintenanceBlockedStatus()
    {
        _activeToken = null;
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.NoLicense,
            Caption = "License required",
            Detail = "License Manager is in maintenance. Please try your license request at another time.",
            IsKeyGreen = false,
            AllowsAppUse = false
        };
        return _status;
    }

    private LicenseStatusInfo SetTrialOverStatus()
    {
        _activeToken = null;
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.LicenseOver,
            Kind = LicenseKind.PlaceholderTrial,
            Caption = "Trial expired",
            Detail = "The trial period is over. A paid license is required to use this application.",
            IsKeyGreen = false,
            AllowsAppUse = false,
            Remaining = TimeSpan.Zero
        };
        return _status;
    }

    private void NotifyStatusChanged()
    {
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Creates the timer once; it first fires after five minutes and then every five minutes, and
    /// callback exceptions are swallowed so a failing tick does not end the process.
    /// </summary>
    private void EnsureRetryTimer()
    {
        _retryTimer ??= new System.Threading.Timer(
            _ =>
            {
                try
                {
                    TickBackgroundRetry();
                }
                catch (Exception)
                {
                }
            },
            null,
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Copies the retry state under the lock, then does the manager work outside it; StopRetry
    /// takes the same lock again, which Monitor allows on the owning thread.
    /// </summary>
    private void TickBackgroundRetry()
    {
        LicenseKind? kind;
        int seats;
        LicenseCustomerInfo? customer;
        bool siteRetry;
        lock (_retryLock)
        {
            if (DateTimeOffset.UtcNow > _retryDeadline)
            {
                StopRetry();
                return;
            }

            if (DateTimeOffset.UtcNow < _nextRetryUtc)
            {
                return;
            }

            _nextRetryUtc = DateTimeOffset.UtcNow.AddMinutes(5);
            kind = _retryKind;
            seats = _retrySeats;
            customer = _retryCustomer;
            siteRetry = _retrySiteTelemetry;
        }

        // A site retry only validates; the first ok answer records a heartbeat, stops retrying and
        // notifies listeners.
        if (siteRetry)
        {
            var check = CheckLicenseWithManager(force: true);
            if (check.Ok)
            {
                LicenseHeartbeatStore.RememberSuccess(_applicationName, _machineId);
                StopRetry();
                NotifyStatusChanged();
            }

            return;
        }

        if (kind is null || customer is null)
        {
            return;
        }

        var result = SubmitCurrentRequest(kind.Value, seats, customer);
        // The "test_key" response code blocks the app and ends retries.
        if (string.Equals(result.Code, "test_key", StringComparison.OrdinalIgnoreCase))
        {
            TestLmNotice.ShowOnce();
            BlockUnmatchedTestKey();
            StopRetry();
            return;
        }

        if (result.Ok && !string.IsNullOrWhiteSpace(result.LicenseKey))
        {
            NotifyStatusChanged();
        }
    }

    /// <summary>
    /// Clears the pending request and disposes the timer; deadline and next-retry times are left as
    /// they were.
    /// </summary>
    private void StopRetry()
    {
        lock (_retryLock)
        {
            _retryKind = null;
            _retryCustomer = null;
            _retrySiteTelemetry = false;
            _retryTimer?.Dispose();
            _retryTimer = null;
        }
    }

}
