/*
 * Runs the license window. It mirrors a LicenseService's status into bindable text, and it drives
 * the request form, where the user picks a license kind, fills in contact and address details,
 * validates the address for tax, applies a discount code, pays through Stripe, submits a request
 * or pastes a key. RefreshFromService is the hub: RefreshStatusOnly chooses between the status
 * view and the request form from the service status and _reinstallMode, RebuildRequestKinds
 * refills the kind list, and GenerateRequest re-creates the request code, whose setter rebuilds
 * the mailto link. Computed properties hold no state, so each setter raises change events for
 * everything derived from it and re-queries the commands' CanExecute by hand. After a license is
 * installed, the host callback is invoked and the view refreshed.
 */
namespace DALRIRIO.Licensing;

using System.Diagnostics;
using System.IO;
using System.Management;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>View model for the bundled license window.</summary>
public sealed class LicenseViewModel : ObservableObject
{
    /// <summary>
    /// Shared accent brushes for the status banner. Green marks an active paid or site license; red
    /// marks trials and unlicensed states.
    /// </summary>
    private static readonly Brush GreenBrush = new SolidColorBrush(Color.FromRgb(46, 139, 87));
    private static readonly Brush RedBrush = new SolidColorBrush(Color.FromRgb(192, 57, 43));

    /// <summary>
    /// Freezing makes the shared static brushes immutable. A frozen brush can be used by every
    /// instance and thread, while an unfrozen WPF brush stays bound to the thread that created it.
    /// </summary>
    static LicenseViewModel()
    {
        GreenBrush.Freeze();
        RedBrush.Freeze();
    }

    private readonly LicenseService _license;
    /// <summary>
    /// Host callback invoked after actions that change or re-check the stored license, so the host
    /// can re-read it. It is null when the host passes none, hence the null-conditional invokes.
    /// </summary>
    private readonly Action? _onChanged;
    /// <summary>
    /// Drives the live countdown. It ticks only between StartLiveCountdown and StopLiveCountdown.
    /// </summary>
    private readonly DispatcherTimer _countdownTimer;
    private bool _showThankYou;
    private bool _applySucceeded;
    private bool _applyMessageIsError;
    /// <summary>
    /// Guard read by the ApplyMessage setter. While true, a new message does not clear the update
    /// download link. NoteUpdateRequired sets it only inside a try/finally, so it cannot stay set
    /// after that method.
    /// </summary>
    private bool _keepUpdateDownload;
    private bool _showUpdateDownload;
    private bool _isStatusView;
    private string _statusCaption = string.Empty;
    private string _statusTitle = string.Empty;
    private string _statusLine1 = string.Empty;
    private string _statusLine2 = string.Empty;
    private string _statusSeatLine = string.Empty;
    private bool _showRequestKindPicker;
    /// <summary>
    /// Starts true and is replaced by LM's reachability once LoadPublishedPrices gets its reply.
    /// </summary>
    private bool _paidLicensesAvailable = true;
    /// <summary>
    /// When true, RefreshStatusOnly keeps the request form showing even for a status that would
    /// normally show the status view. BeginReinstall, RemoveLicense and some submit outcomes set
    /// it; applying or receiving a license clears it.
    /// </summary>
    private bool _reinstallMode;
    private string _requestCode = string.Empty;
    private string _licenseKey = string.Empty;
    private string _applyMessage = string.Empty;
    private string _copyNotice = string.Empty;
    private string _actionNotice = string.Empty;
    private string _mailtoUri = string.Empty;
    private Brush _statusAccentBrush = GreenBrush;
    private string _updateDownloadUrl = string.Empty;
    private LicenseKind _requestKind = LicenseKind.PerpetualFixed;
    private int _seatCount = 1;
    private string _seatCountText = "1";
    private string _siteMessage = string.Empty;
    private string _customerEmail = string.Empty;
    private string _fullName = string.Empty;
    private string _address = string.Empty;
    private string _city = string.Empty;
    private string _state = string.Empty;
    private string _zip = string.Empty;
    private string _country = "United States";
    /// <summary>
    /// Starts with the United States list so that it matches the default _country before any
    /// Country change replaces it.
    /// </summary>
    private ObservableCollection<RegionOption> _stateChoices =
        new(PostalRegions.RegionsFor("United States"));
    /// <summary>
    /// The tax amount and rate stay zero until ValidateAddressAsync gets a successful reply.
    /// InvalidateAddress resets both whenever the address or request kind changes.
    /// </summary>
    private decimal _taxAmount;
    private decimal _taxRate;
    private string _taxMessage = "Enter your address, then validate it.";
    private bool _addressValidated;
    /// <summary>
    /// These built-in prices stay in force unless LoadPublishedPrices receives a positive price
    /// from a reachable LM for the same kind.
    /// </summary>
    private decimal _yearPrice = 24.99m;
    private decimal _perpetualPrice = 49.99m;
    private decimal _packPrice = 249.99m;
    /// <summary>
    /// Replaced only by a positive trial length from LM. TrialDurationLabel shows "7-day" for any
    /// non-positive value.
    /// </summary>
    private int _trialDurationDays = 7;
    private bool _discountCodeEnabled;
    private string _discountCode = string.Empty;
    private decimal _appliedDiscount;
    private string _discountMessage = string.Empty;
    private bool _discountMessageIsError;
    private bool _discountMessageIsSuccess;
    private bool _showLicenseRequestSection = true;
    private bool _hiddenMenuOpen;
    /// <summary>
    /// Kept so that a second ShowCallLog activates the open window instead of opening another.
    /// </summary>
    private LmCallLogWindow? _callLogWindow;
    /// <summary>
    /// Shown in the status lines and by FormatSeatLine when a site or pack license has no free
    /// seat.
    /// </summary>
    private const string SeatLimitMessage = "License limit reached. Purchase additional seats to continue.";

    /// <summary>Optional branding applied by the host; falls back to the application name.</summary>
    public string ApplicationTitle { get; private set; }

    /// <summary>Optional logo shown above the title, if configured by the host.</summary>
    public ImageSource? ApplicationLogo { get; private set; }

    /// <summary>Applies host branding over the default application name.</summary>
    public void UseBrand(string title, ImageSource? logo)
    {
        // A blank or whitespace title keeps the current one, which the constructor set to the
        // application name. The logo is always replaced, so passing null removes an earlier logo.
        if (!string.IsNullOrWhiteSpace(title))
        {
            ApplicationTitle = title.Trim();
        }

        ApplicationLogo = logo;
        OnPropertyChanged(nameof(ApplicationTitle));
        OnPropertyChanged(nameof(ApplicationLogo));
    }

    /// <summary>
    /// Fixed choices for the LicenseEnvironment selector; the setter compares them
    /// case-insensitively.
    /// </summary>
    public IReadOnlyList<string> LicenseEnvironments { get; } = new[] { "PROD", "TEST" };

    /// <summary>
    /// Cleared and refilled by every RebuildRequestKinds. EnsureOfferedKind treats an empty list as
    /// "no restriction".
    /// </summary>
    public ObservableCollection<LicenseKind> RequestKinds { get; } = new();

    /// <summary>Whether the 1-year license button is offered for this application.</summary>
    public bool ShowYearLicense { get; private set; } = true;

    /// <summary>Whether the perpetual license button is offered for this application.</summary>
    public bool ShowPerpetualLicense { get; private set; } = true;

    /// <summary>Whether the 10-pack site license button and its select option are offered.</summary>
    public bool ShowPackLicense { get; private set; } = true;

    /// <summary>
    /// Every command is created before RefreshFromService, because the setters it triggers call
    /// RaiseCanExecuteChanged on those commands. The timer is created here but not started.
    /// LoadPublishedPrices runs last and finishes later on the dispatcher, so the first refresh
    /// uses the built-in prices.
    /// </summary>
    public LicenseViewModel(LicenseService license, Action? onChanged = null)
    {
        _license = license;
        _onChanged = onChanged;
        // Default title; UseBrand can later replace it with host branding.
        ApplicationTitle = license.ApplicationName;
        // Each CanExecute lambda reads computed properties. The buttons stay accurate only because
        // the setters raise CanExecuteChanged whenever those inputs change.
        CopyRequestCodeCommand = new RelayCommand(CopyRequestCode, () => !string.IsNullOrWhiteSpace(RequestCode));
        GenerateRequestCommand = new RelayCommand(GenerateRequest, () => !IsStatusView);
        ApplyLicenseCommand = new AsyncRelayCommand(ApplyLicenseAsync, () => !IsStatusView && !string.IsNullOrWhiteSpace(LicenseKey));
        ReinstallLicenseCommand = new RelayCommand(BeginReinstall);
        PurchaseLicenseCommand = new RelayCommand(BeginPurchase);
        RequestLicenseKeyCommand = new RelayCommand(BeginRequestLicenseKey, () => IsStatusView && IsTrialStatus);
        PayWithStripeCommand = new AsyncRelayCommand(PayWithStripeAsync, () => CanPayWithStripe);
        ApplyDiscountCommand = new AsyncRelayCommand(ApplyDiscountAsync, () => CanApplyDiscount);
        SubmitRequestCommand = new AsyncRelayCommand(SubmitRequestAsync, () => CanSubmitRequest);
        ValidateAddressCommand = new AsyncRelayCommand(ValidateAddressAsync, () => CanValidateAddress);
        ShowRequestSectionCommand = new RelayCommand(() => { ClearActionNotice(); ShowLicenseRequestSection = true; });
        ShowApplySectionCommand = new RelayCommand(() => { ClearActionNotice(); ShowLicenseRequestSection = false; });
        PrefillCommand = new RelayCommand(() => { ClearActionNotice(); PrefillFromUserInfo(); });
        RemoveLicenseCommand = new RelayCommand(RemoveLicense, () => CanRemoveLicense);
        CheckLicenseCommand = new RelayCommand(CheckLicenseWithManager);
        ShowCallLogCommand = new RelayCommand(ShowCallLog);
        DownloadManualRequestCommand = new RelayCommand(DownloadManualRequest, () => !IsStatusView && HasRequiredUserInfo);
        CopyLicenseCheckRequestIdCommand = new RelayCommand(CopyLicenseCheckRequestId, () => ShowCopyableLicenseId);
        // DispatcherTimer ticks on the UI thread, so RefreshStatusOnly can set bound properties
        // directly once a second. This keeps remaining-time lines such as "about 12 minutes"
        // current without rebuilding the kind list.
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += (_, _) => RefreshStatusOnly();
        RefreshFromService();
        LoadPublishedPrices();
    }

    public RelayCommand CopyRequestCodeCommand { get; }

    public RelayCommand GenerateRequestCommand { get; }

    public AsyncRelayCommand ApplyLicenseCommand { get; }

    public RelayCommand ReinstallLicenseCommand { get; }

    public RelayCommand PurchaseLicenseCommand { get; }

    /// <summary>Shown when an expired license blocks the session.</summary>
    public bool ShowPurchaseLicense => IsStatusView && IsExpiredBlocking;

    /// <summary>Offered on an active trial, so the normal flow always has a path to pay.</summary>
    public bool ShowRequestLicenseKey => IsStatusView && IsTrialStatus && !IsExpiredBlocking;

    /// <summary>Continue is always available while the trial is active or a license is in place.</summary>
    public bool ShowContinueButton => IsStatusView && !IsExpiredBlocking;

    public RelayCommand RequestLicenseKeyCommand { get; }

    public AsyncRelayCommand PayWithStripeCommand { get; }

    public AsyncRelayCommand ApplyDiscountCommand { get; }

    public AsyncRelayCommand SubmitRequestCommand { get; }

    public AsyncRelayCommand ValidateAddressCommand { get; }

    public RelayCommand ShowRequestSectionCommand { get; }

    public RelayCommand ShowApplySectionCommand { get; }

    public RelayCommand PrefillCommand { get; }

    public RelayCommand ShowCallLogCommand { get; }

    public RelayCommand DownloadManualRequestCommand { get; }

    /// <summary>Whether the hidden diagnostics menu (license id and Call Log) is open.</summary>
    public bool IsHiddenMenuOpen
    {
        get => _hiddenMenuOpen;
        private set
        {
            if (_hiddenMenuOpen == value) return;
            _hiddenMenuOpen = value;
            OnPropertyChanged(nameof(IsHiddenMenuOpen));
        }
    }

    /// <summary>
    /// Called from the view, for example a hidden gesture. Because the value always flips, the
    /// setter's equality check never suppresses the notification.
    /// </summary>
    public void ToggleHiddenMenu() => IsHiddenMenuOpen = !IsHiddenMenuOpen;

    public RelayCommand RemoveLicenseCommand { get; }

    public RelayCommand CheckLicenseCommand { get; }

    public RelayCommand CopyLicenseCheckRequestIdCommand { get; }

    /// <summary>
    /// Read live from the service on every get. RefreshStatusOnly raises its change events so that
    /// bindings re-read it.
    /// </summary>
    public string LicenseCheckRequestId => _license.SiteCheckRequestId;

    /// <summary>The site check request id with the "req_" marker removed.</summary>
    public string LicenseCheckRequestIdDisplay =>
        LicenseCheckRequestId.StartsWith("req_", StringComparison.OrdinalIgnoreCase)
            ? LicenseCheckRequestId["req_".Length..]
            : LicenseCheckRequestId;

    /// <summary>
    /// The site check id shows only in the status view, only while the service reports every site
    /// seat taken, and only if the id is not blank.
    /// </summary>
    public bool ShowLicenseCheckRequestId =>
        IsStatusView && _license.SiteSeatsFull && !string.IsNullOrWhiteSpace(LicenseCheckRequestId);

    /// <summary>The issued license's id on a trial/single-computer license — shown only to support, with the "req_" marker removed.</summary>
    public string IssuedLicenseIdDisplay
    {
        get
        {
            // The prefix test ignores case, so "req_A1" and "REQ_A1" both display as "A1". An id
            // without the prefix is shown unchanged.
            var id = _license.IssuedLicenseId;
            return id.StartsWith("req_", StringComparison.OrdinalIgnoreCase)
                ? id["req_".Length..]
                : id;
        }
    }

    /// <summary>Whether this computer's own license id is shown (only while no site-machine id is in force).</summary>
    public bool ShowIssuedLicenseId =>
        IsStatusView && IsTrialStatus && !ShowLicenseCheckRequestId
        && !string.IsNullOrWhiteSpace(IssuedLicenseIdDisplay);

    /// <summary>The license id the Copy button copies — the site id when one is shown, else this computer's.</summary>
    public string CopyableLicenseIdDisplay => ShowLicenseCheckRequestId ? LicenseCheckRequestIdDisplay : IssuedLicenseIdDisplay;

    /// <summary>Whether a copyable license id is currently shown.</summary>
    public bool ShowCopyableLicenseId => ShowLicenseCheckRequestId || ShowIssuedLicenseId;

    /// <summary>
    /// Notice shown after the license id is copied. CheckLicenseWithManager clears it so a stale
    /// "Copied" message does not sit beside a new check result.
    /// </summary>
    public string CopyNotice
    {
        get => _copyNotice;
        private set
        {
            // ShowCopyNotice is derived from this text, so it is re-raised only when the text
            // actually changed.
            if (SetProperty(ref _copyNotice, value))
            {
                OnPropertyChanged(nameof(ShowCopyNotice));
            }
        }
    }

    public bool ShowCopyNotice => !string.IsNullOrWhiteSpace(CopyNotice);

    /// <summary>Short status for check-license and maintenance actions.</summary>
    public string ActionNotice
    {
        get => _actionNotice;
        private set
        {
            // Same pattern as CopyNotice. ClearActionNotice sets it to empty at the start of most
            // user actions.
            if (SetProperty(ref _actionNotice, value))
            {
                OnPropertyChanged(nameof(ShowActionNotice));
            }
        }
    }

    public bool ShowActionNotice => !string.IsNullOrWhiteSpace(ActionNotice);

    public string SupportEmail => "support@ridgeline.example";

    /// <summary>
    /// Depends on the selected environment. The LicenseEnvironment setter raises its change event
    /// after switching.
    /// </summary>
    public string LicenseServerUrl => LicenseContacts.LicenseManagerBaseUrl;

    /// <summary>Assignment environment (PROD or TEST) for this app.</summary>
    public string LicenseEnvironment
    {
        get => LicenseContacts.SelectedEnvironment;
        set
        {
            // The comparison ignores case, so choosing "prod" while PROD is selected changes
            // nothing and keeps the cached check.
            if (string.Equals(LicenseContacts.SelectedEnvironment, value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            LicenseContacts.SetEnvironment(value);
            // A cached check belongs to the previous environment. It is dropped before
            // RefreshFromService re-reads the status against the new one.
            _license.ForgetCachedLicenseCheck();
            ClearActionNotice();
            OnPropertyChanged(nameof(LicenseEnvironment));
            OnPropertyChanged(nameof(LicenseServerUrl));
            RefreshFromService();
        }
    }

    /// <summary>Application name from the license service.</summary>
    public string ApplicationName => _license.ApplicationName;

    /// <summary>Request email bodies use the fixed DALRIRIO request format (not the consumer's custom text).</summary>
    public string SupportMailtoUri =>
        string.IsNullOrWhiteSpace(MailtoUri)
            ? LicenseCodec.BuildMailtoUri(ApplicationName, RequestKind, RequestCode, _license.ApplicationVersion, SeatCount)
            : MailtoUri;

    /// <summary>
    /// Set from the service's caption by RefreshStatusOnly. In the request view it may be
    /// overwritten with "Trial expired".
    /// </summary>
    public string StatusCaption
    {
        get => _statusCaption;
        private set => SetProperty(ref _statusCaption, value);
    }

    /// <summary>Single status line for windows and console use.</summary>
    public string CurrentLicenseHeader
    {
        get
        {
            // With no caption the header is just "Current License"; with a caption of "Site
            // License" it becomes "Current License: Site License".
            var header = string.IsNullOrWhiteSpace(StatusCaption) ? "Current License" : $"Current License: {StatusCaption}";
            // Seat usage is appended only while the app may run and the kind is a seated license,
            // giving "Current License: Site License (…)" with the service's seat summary inside
            // the parentheses.
            if (_license.Status.AllowsAppUse && _license.Status.Kind is { } kind && kind.IsSeatedLicense())
            {
                header += $" ({_license.SiteSeatSummary})";
            }

            return header;
        }
    }

    public string StatusTitle
    {
        get => _statusTitle;
        private set => SetProperty(ref _statusTitle, value);
    }

    public string StatusLine1
    {
        get => _statusLine1;
        private set => SetProperty(ref _statusLine1, value);
    }

    public string StatusLine2
    {
        get => _statusLine2;
        private set => SetProperty(ref _statusLine2, value);
    }

    public string StatusSeatLine
    {
        get => _statusSeatLine;
        private set
        {
            // ShowStatusSeatLine depends only on this text, so it is raised only when the text
            // changes.
            if (SetProperty(ref _statusSeatLine, value))
            {
                OnPropertyChanged(nameof(ShowStatusSeatLine));
            }
        }
    }

    public bool ShowStatusSeatLine => StatusSeatLine.Length > 0;

    public Brush StatusAccentBrush
    {
        get => _statusAccentBrush;
        private set => SetProperty(ref _statusAccentBrush, value);
    }

    public bool ShowThankYou
    {
        get => _showThankYou;
        private set => SetProperty(ref _showThankYou, value);
    }

    /// <summary>
    /// Chooses between the read-only status panel and the request form. Many request-form commands
    /// and visibility flags read it.
    /// </summary>
    public bool IsStatusView
    {
        get => _isStatusView;
        private set
        {
            // Every command and flag whose result reads IsStatusView is refreshed here. A new
            // binding that depends on it must be added to this list, or the UI will show a stale
            // value after a switch.
            if (SetProperty(ref _isStatusView, value))
            {
                OnPropertyChanged(nameof(IsRequestView));
                GenerateRequestCommand.RaiseCanExecuteChanged();
                ApplyLicenseCommand.RaiseCanExecuteChanged();
                RequestLicenseKeyCommand.RaiseCanExecuteChanged();
                PayWithStripeCommand.RaiseCanExecuteChanged();
                SubmitRequestCommand.RaiseCanExecuteChanged();
                ValidateAddressCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanSubmitRequest));
                OnPropertyChanged(nameof(CanValidateAddress));
                OnPropertyChanged(nameof(ShowPaySection));
                OnPropertyChanged(nameof(ShowPriceSummary));
                OnPropertyChanged(nameof(ShowDiscountEntry));
                OnPropertyChanged(nameof(ShowSubmitSection));
                OnPropertyChanged(nameof(ShowSubmitHeading));
                OnPropertyChanged(nameof(PayAndSubmitTitle));
            }
        }
    }

    /// <summary>
    /// Negation kept as its own property so that XAML can bind visibility without a converter.
    /// </summary>
    public bool IsRequestView => !IsStatusView;

    /// <summary>Switches between the request section and the apply section.</summary>
    public bool ShowLicenseRequestSection
    {
        get => _showLicenseRequestSection;
        private set
        {
            // The apply section is the negation of this flag, so its change event is raised
            // alongside.
            if (SetProperty(ref _showLicenseRequestSection, value))
            {
                OnPropertyChanged(nameof(ShowLicenseApplySection));
            }
        }
    }

    public bool ShowLicenseApplySection => !ShowLicenseRequestSection;

    /// <summary>
    /// Set by RefreshStatusOnly from the service status. It is true for a trial UI kind or a trial
    /// license kind.
    /// </summary>
    public bool IsTrialStatus { get; private set; }

    /// <summary>
    /// True whenever the status does not allow app use, and forced true while the service reports a
    /// blocked test key. Several Show* flags and CanDismissWithoutValidLicense derive from it.
    /// </summary>
    public bool IsExpiredBlocking { get; private set; }

    public bool CanDismissWithoutValidLicense => !IsExpiredBlocking;

    /// <summary>
    /// True while the service reports local license data that can be removed. RemoveLicense checks
    /// it again before acting.
    /// </summary>
    public bool CanRemoveLicense => _license.HasLocalLicenseResidue;

    public bool ShowRequestKindPicker
    {
        get => _showRequestKindPicker;
        private set => SetProperty(ref _showRequestKindPicker, value);
    }

    /// <summary>
    /// Payment needs a positive payable amount on a paid kind outside the status view, a complete
    /// and well-formed user form, and a request code.
    /// </summary>
    public bool CanPayWithStripe =>
        ShowPaySection && HasRequiredUserInfo && !string.IsNullOrWhiteSpace(RequestCode);

    /// <summary>A discount code is offered only on paid requests when LM enables codes.</summary>
    public bool ShowDiscountEntry => !IsStatusView && _discountCodeEnabled && LicenseContacts.IsPaidKind(RequestKind);

    /// <summary>
    /// Any edit to the code drops an already applied discount, because the quote belonged to the
    /// earlier text. The user must press Apply again.
    /// </summary>
    public string DiscountCode
    {
        get => _discountCode;
        set
        {
            if (SetProperty(ref _discountCode, value))
            {
                if (_appliedDiscount > 0m)
                {
                    _appliedDiscount = 0m;
                    OnPropertyChanged(nameof(AppliedDiscountAmount));
                    NotifyPrice();
                }

                // Old success or error text is cleared on every edit, so it never describes a code
                // that is no longer in the box.
                DiscountMessage = string.Empty;
                DiscountMessageIsError = false;
                DiscountMessageIsSuccess = false;
                OnPropertyChanged(nameof(CanApplyDiscount));
                ApplyDiscountCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string DiscountMessage
    {
        get => _discountMessage;
        private set
        {
            if (SetProperty(ref _discountMessage, value))
            {
                OnPropertyChanged(nameof(ShowDiscountMessage));
            }
        }
    }

    public bool ShowDiscountMessage => DiscountMessage.Length > 0;

    public bool DiscountMessageIsError
    {
        get => _discountMessageIsError;
        private set => SetProperty(ref _discountMessageIsError, value);
    }

    public bool DiscountMessageIsSuccess
    {
        get => _discountMessageIsSuccess;
        private set => SetProperty(ref _discountMessageIsSuccess, value);
    }

    public decimal AppliedDiscountAmount => _appliedDiscount;

    public bool ShowDiscountLine => _appliedDiscount > 0m;

    /// <summary>
    /// Negated so that a 10.00 discount appears as a negative currency amount, formatted for the
    /// current culture.
    /// </summary>
    public string DiscountDisplay => (-_appliedDiscount).ToString("C");

    /// <summary>Cost after any applied discount, never below zero.</summary>
    public decimal PayableAmount => Math.Max(0m, Cost - _appliedDiscount);

    /// <summary>
    /// True when an applied discount brings a paid kind to zero. For example, a 49.99 cost with a
    /// 60.00 discount gives a PayableAmount of 0, which hides the pay section and routes SUBMIT to
    /// SubmitCoveredRequestAsync.
    /// </summary>
    public bool DiscountCoversPrice => ShowDiscountLine && PayableAmount <= 0m && LicenseContacts.IsPaidKind(RequestKind);

    public bool CanApplyDiscount => ShowDiscountEntry && !string.IsNullOrWhiteSpace(DiscountCode);

    /// <summary>
    /// Hidden once PayableAmount reaches zero, so a fully covering discount removes the Stripe
    /// step.
    /// </summary>
    public bool ShowPaySection => !IsStatusView && PayableAmount > 0m && LicenseContacts.IsPaidKind(RequestKind);

    /// <summary>The price breakdown appears only once there is a price to summarize.</summary>
    public bool ShowPriceSummary => !IsStatusView && LicenseContacts.IsPaidKind(RequestKind) && (Cost > 0m || ShowDiscountLine);

    /// <summary>Names the payment method, with the payable price on paid requests.</summary>
    public string StripeButtonLabel => LicenseContacts.IsPaidKind(RequestKind)
        ? $"Pay with Stripe ({FormatPrice(PayableAmount)})"
        : "Pay with Stripe";

    /// <summary>
    /// The kind labels embed the current prices. LoadPublishedPrices re-raises them after LM prices
    /// arrive.
    /// </summary>
    public string YearKindLabel => $"Single PC 1-year ({FormatPrice(_yearPrice)})";

    public string PerpetualKindLabel => $"Single PC Perpetual ({FormatPrice(_perpetualPrice)})";

    public string PackKindLabel => $"Site 10-Pack License ({FormatPrice(_packPrice)})";

    /// <summary>One line naming what the selected request type is — kept in step with the generated request code.</summary>
    public string RequestTypeDescription => RequestKind switch
    {
        LicenseKind.TrialSingle or LicenseKind.TrialNone => "One free trial on this computer. When it ends, this computer needs a paid license.",
        LicenseKind.YearFixed => "One computer for one year. Pay in this window. The license expires one year after it is issued.",
        LicenseKind.PerpetualFixed => "One computer, with no expiration date. Pay in this window.",
        LicenseKind.PerpetualPack => "One key for ten computers. Each computer stores that key. A computer is allowed while a seat is free, and refused when all ten are in use.",
        LicenseKind.YearSite or LicenseKind.PerpetualSite => "One key for the number of computers you request. Each computer stores that key. A computer is allowed while a seat is free, and refused when every seat is in use.",
        LicenseKind.GeneralQuestion => "Send a question to Ridgeline Software. This does not buy a license.",
        _ => string.Empty,
    };

    /// <summary>The free trial's real length.</summary>
    public string TrialDurationLabel => _trialDurationDays > 0
        ? $"{_trialDurationDays}-day"
        : "7-day";

    /// <summary>
    /// Always false in the status view. In the request form it flags a blocking status or the
    /// "License Needed" caption, compared without regard to case.
    /// </summary>
    public bool IsCurrentLicenseWarning
    {
        get
        {
            if (IsStatusView)
            {
                return false;
            }

            return IsExpiredBlocking ||
                   string.Equals(StatusCaption, "License Needed", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Reflects whether LM answered the settings request. The setter refreshes the pay and price
    /// flags that sit next to it in the view.
    /// </summary>
    public bool PaidLicensesAvailable
    {
        get => _paidLicensesAvailable;
        private set
        {
            if (SetProperty(ref _paidLicensesAvailable, value))
            {
                OnPropertyChanged(nameof(ShowPaySection));
                OnPropertyChanged(nameof(ShowPriceSummary));
            }
        }
    }

    public string MailtoUri
    {
        get => _mailtoUri;
        private set => SetProperty(ref _mailtoUri, value);
    }

    /// <summary>
    /// Source of the request code. Changing it re-queries copy, pay and submit, and rebuilds the
    /// mailto link, because all of them embed or need the code.
    /// </summary>
    public string RequestCode
    {
        get => _requestCode;
        private set
        {
            if (SetProperty(ref _requestCode, value))
            {
                CopyRequestCodeCommand.RaiseCanExecuteChanged();
                PayWithStripeCommand.RaiseCanExecuteChanged();
                SubmitRequestCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanPayWithStripe));
                OnPropertyChanged(nameof(CanSubmitRequest));
                UpdateMailto();
            }
        }
    }

    /// <summary>
    /// Editable by the user and also filled when a submit returns a key. APPLY is enabled only
    /// while it holds non-blank text.
    /// </summary>
    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            if (SetProperty(ref _licenseKey, value))
            {
                ApplyLicenseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ApplyMessage
    {
        get => _applyMessage;
        private set
        {
            // SetProperty's result is ignored here, so the code below runs on every assignment,
            // even when the text is unchanged.
            SetProperty(ref _applyMessage, value);
            // Every new message hides the update download link unless NoteUpdateRequired is
            // setting the message. This keeps the link tied to its own update notice.
            if (!_keepUpdateDownload)
            {
                ShowUpdateDownload = false;
                UpdateDownloadUrl = string.Empty;
            }
        }
    }

    /// <summary>True only while <see cref="ApplyMessage"/> is an update-required notice, so checking a different license clears it.</summary>
    public bool ShowUpdateDownload
    {
        get => _showUpdateDownload;
        private set => SetProperty(ref _showUpdateDownload, value);
    }

    /// <summary>Installer URL of the published update, shown while an update is required.</summary>
    public string UpdateDownloadUrl
    {
        get => _updateDownloadUrl;
        private set => SetProperty(ref _updateDownloadUrl, value);
    }

    public bool ApplySucceeded
    {
        get => _applySucceeded;
        private set
        {
            // The error styling is always reset to the opposite of success. Callers that want
            // neutral styling must set ApplyMessageIsError after this property, as the RequestKind
            // setter does.
            SetProperty(ref _applySucceeded, value);
            ApplyMessageIsError = !value;
        }
    }

    public bool ApplyMessageIsError
    {
        get => _applyMessageIsError;
        private set => SetProperty(ref _applyMessageIsError, value);
    }

    /// <summary>
    /// Changing the kind clears messages, resets the seat count, drops any discount, invalidates
    /// the tax, and finally regenerates the request code. After this setter the code always matches
    /// the new kind.
    /// </summary>
    public LicenseKind RequestKind
    {
        get => _requestKind;
        set
        {
            if (SetProperty(ref _requestKind, value))
            {
                ClearActionNotice();
                ApplyMessage = string.Empty;
                // The order matters: ApplySucceeded sets ApplyMessageIsError to true, and the next
                // line sets it back to false so that an empty message carries no error styling.
                ApplySucceeded = false;
                ApplyMessageIsError = false;
                // Runs before the notifications below, so that they read the seat count for the
                // new kind. Switching to a site kind with 1 seat gives 10.
                SyncSeatCountForKind();
                OnPropertyChanged(nameof(CanPayWithStripe));
                OnPropertyChanged(nameof(StripeButtonLabel));
                OnPropertyChanged(nameof(IsSeatCountEditable));
                OnPropertyChanged(nameof(ShowSeatCountField));
                OnPropertyChanged(nameof(ShowMessageField));
                OnPropertyChanged(nameof(IsSiteRequest));
                OnPropertyChanged(nameof(IsGeneralQuestion));
                OnPropertyChanged(nameof(HasRequiredUserInfo));
                OnPropertyChanged(nameof(SubmitButtonLabel));
                OnPropertyChanged(nameof(SubmitButtonToolTip));
                OnPropertyChanged(nameof(PayAndSubmitTitle));
                OnPropertyChanged(nameof(IsPaidSinglePc));
                OnPropertyChanged(nameof(ShowSubmitSection));
                OnPropertyChanged(nameof(ShowSubmitHeading));
                OnPropertyChanged(nameof(SubmitHelpText));
                OnPropertyChanged(nameof(RequestTypeDescription));
                // A discount was quoted for the previous kind, so it no longer applies.
                ClearAppliedDiscount();
                OnPropertyChanged(nameof(ShowDiscountEntry));
                OnPropertyChanged(nameof(ShowPaySection));
                OnPropertyChanged(nameof(ShowPriceSummary));
                OnPropertyChanged(nameof(IsTrialKindSelected));
                OnPropertyChanged(nameof(IsYearKindSelected));
                OnPropertyChanged(nameof(IsPerpetualKindSelected));
                OnPropertyChanged(nameof(IsTenPackKindSelected));
                OnPropertyChanged(nameof(IsSiteKindSelected));
                OnPropertyChanged(nameof(IsGeneralQuestionSelected));
                OnPropertyChanged(nameof(Cost));
                OnPropertyChanged(nameof(CostDisplay));
                OnPropertyChanged(nameof(YearKindLabel));
                OnPropertyChanged(nameof(PerpetualKindLabel));
                OnPropertyChanged(nameof(PackKindLabel));
                // Cost depends on the kind, so an earlier tax result is no longer valid and the
                // address must be validated again.
                InvalidateAddress();
                OnPropertyChanged(nameof(CanSubmitRequest));
                PayWithStripeCommand.RaiseCanExecuteChanged();
                SubmitRequestCommand.RaiseCanExecuteChanged();
                // Must stay last, so that the code is built from the updated kind, seat count and
                // cleared tax.
                GenerateRequest();
            }
        }
    }

    /// <summary>
    /// Only site kinds accept a typed seat count; every other kind is fixed at one seat.
    /// </summary>
    public bool IsSeatCountEditable => RequestKind.IsSiteLicense();

    public bool ShowSeatCountField => !IsStatusView && ShowRequestKindPicker && RequestKind.IsSiteLicense();

    /// <summary>
    /// The message box serves as the site-license note or as the general question text.
    /// </summary>
    public bool ShowMessageField => !IsStatusView && ShowRequestKindPicker &&
        (RequestKind.IsSiteLicense() || RequestKind.IsGeneralQuestion());

    public bool IsSiteRequest => RequestKind.IsSiteLicense();

    public bool IsGeneralQuestion => RequestKind.IsGeneralQuestion();

    /// <summary>Single-PC payment kinds.</summary>
    public bool IsPaidSinglePc => RequestKind is LicenseKind.YearFixed or LicenseKind.PerpetualFixed or LicenseKind.PerpetualPack;

    /// <summary>
    /// Site requests go to sales, so the button reads CONTACT SALES instead of SUBMIT.
    /// </summary>
    public string SubmitButtonLabel => IsSiteRequest ? "CONTACT SALES" : "SUBMIT";

    public string SubmitButtonToolTip => IsSiteRequest
        ? "Send this site-license request to Ridgeline Software"
        : IsGeneralQuestion
            ? "Send this question to Ridgeline Software"
            : "Submit this license request";

    /// <summary>
    /// The pack kind counts as a paid single-PC kind here, so its submit section appears only when
    /// a discount covers the whole price.
    /// </summary>
    public bool ShowSubmitSection => !IsPaidSinglePc || DiscountCoversPrice;

    public bool ShowSubmitHeading => ShowSubmitSection && !ShowMessageField;

    /// <summary>
    /// Paid single-PC kinds show "Make Payment" unless a discount covers the full price.
    /// </summary>
    public string PayAndSubmitTitle =>
        IsPaidSinglePc && !DiscountCoversPrice ? "Make Payment" : "Submit";

    /// <summary>
    /// The order matters: a covering discount is checked first, so its text replaces the site and
    /// question help even on those kinds.
    /// </summary>
    public string SubmitHelpText => DiscountCoversPrice
        ? "This discount code covers the full price. Submit the request to receive your license. No payment is required."
        : IsSiteRequest
            ? "Enter seat count and a message, then click Contact Sales. A confirmation is emailed to you."
            : IsGeneralQuestion
                ? "Enter your question, then click SUBMIT. A confirmation is emailed to you."
                : "Single-PC requests are sent securely to Ridgeline Software.";

    /// <summary>
    /// A null value is stored as empty. The message only changes the mailto link; the request code
    /// does not include it.
    /// </summary>
    public string SiteMessage
    {
        get => _siteMessage;
        set
        {
            if (SetProperty(ref _siteMessage, value ?? string.Empty))
            {
                UpdateMailto();
            }
        }
    }

    /// <summary>
    /// The radio-style setters act only on true. When the view unchecks the previous button it
    /// sends false, which is ignored, so the kind is not reset.
    /// </summary>
    public bool IsTrialKindSelected
    {
        get => RequestKind == LicenseKind.TrialSingle;
        set
        {
            if (value)
            {
                RequestKind = LicenseKind.TrialSingle;
            }
        }
    }

    public bool IsYearKindSelected
    {
        get => RequestKind == LicenseKind.YearFixed;
        set
        {
            if (value)
            {
                RequestKind = LicenseKind.YearFixed;
            }
        }
    }

    public bool IsPerpetualKindSelected
    {
        get => RequestKind == LicenseKind.PerpetualFixed;
        set
        {
            if (value)
            {
                RequestKind = LicenseKind.PerpetualFixed;
            }
        }
    }

    public bool IsTenPackKindSelected
    {
        get => RequestKind == LicenseKind.PerpetualPack;
        set
        {
            if (value)
            {
                RequestKind = LicenseKind.PerpetualPack;
            }
        }
    }

    /// <summary>
    /// Only switches when the current kind is not already a site kind. A YearSite selection is
    /// therefore kept instead of being turned into PerpetualSite.
    /// </summary>
    public bool IsSiteKindSelected
    {
        get => RequestKind.IsSiteLicense();
        set
        {
            if (value && !RequestKind.IsSiteLicense())
            {
                RequestKind = LicenseKind.PerpetualSite;
            }
        }
    }

    /// <summary>
    /// Same rule as IsSiteKindSelected: it sets GeneralQuestion only when that kind is not already
    /// selected.
    /// </summary>
    public bool IsGeneralQuestionSelected
    {
        get => RequestKind.IsGeneralQuestion();
        set
        {
            if (value && !RequestKind.IsGeneralQuestion())
            {
                RequestKind = LicenseKind.GeneralQuestion;
            }
        }
    }

    /// <summary>
    /// Email and name changes refresh validation without invalidating the tax result. Only the
    /// address fields pass true to CustomerInfoChanged.
    /// </summary>
    public string CustomerEmail
    {
        get => _customerEmail;
        set
        {
            if (SetProperty(ref _customerEmail, value ?? string.Empty))
            {
                CustomerInfoChanged();
            }
        }
    }

    public string FullName
    {
        get => _fullName;
        set
        {
            if (SetProperty(ref _fullName, value ?? string.Empty))
            {
                CustomerInfoChanged();
            }
        }
    }

    /// <summary>Street address; used in the emailed request body.</summary>
    public string Address
    {
        // A null value is stored as empty. Any change clears the address validation and the tax,
        // since the tax quote was for the old address.
        get => _address;
        set
        {
            if (SetProperty(ref _address, value ?? string.Empty))
            {
                CustomerInfoChanged(true);
            }
        }
    }

    public string City
    {
        get => _city;
        set
        {
            if (SetProperty(ref _city, value ?? string.Empty))
            {
                CustomerInfoChanged(true);
            }
        }
    }

    public string State
    {
        get => _state;
        set
        {
            if (SetProperty(ref _state, value ?? string.Empty))
            {
                CustomerInfoChanged(true);
            }
        }
    }

    public string Zip
    {
        get => _zip;
        set
        {
            if (SetProperty(ref _zip, value ?? string.Empty))
            {
                CustomerInfoChanged(true);
            }
        }
    }

    /// <summary>Countries offered in the address form.</summary>
    public IReadOnlyList<string> Countries => PostalRegions.Countries;

    /// <summary>The state/province choices for the selected country.</summary>
    public ObservableCollection<RegionOption> StateChoices
    {
        // Replaced as a whole collection on a country change, instead of being edited in place, so
        // the bound list gets one change notification.
        get => _stateChoices;
        private set => SetProperty(ref _stateChoices, value);
    }

    /// <summary>Defaults to the United States when blank; switching countries refreshes the state list.</summary>
    public string Country
    {
        // Blank input becomes "United States" and other input is trimmed. For example, " Canada "
        // is stored as "Canada", and re-entering the current country returns early.
        get => _country;
        set
        {
            string next = string.IsNullOrWhiteSpace(value) ? "United States" : value.Trim();
            if (!SetProperty(ref _country, next))
            {
                return;
            }

            // A region belongs to one country, so switching countries picks a new state list and discards the old one.
            string normalized = PostalRegions.NormalizeRegion(next, _state);

            // A listed country only accepts a region from its own list; anything else is discarded rather than kept.
            IReadOnlyList<RegionOption> choices = PostalRegions.RegionsFor(next);
            if (choices.Count > 0 && !PostalRegions.IsListedRegion(next, normalized))
            {
                normalized = string.Empty;
            }

            // _state is written directly, with a manual change event, to skip the State setter's
            // own CustomerInfoChanged call. The single CustomerInfoChanged below covers both
            // fields.
            if (!string.Equals(_state, normalized, StringComparison.Ordinal))
            {
                _state = normalized;
                OnPropertyChanged(nameof(State));
            }

            StateChoices = new ObservableCollection<RegionOption>(choices);
            CustomerInfoChanged(true);
        }
    }

    /// <summary>True for countries with a fixed region list, so a select list is shown instead of a text box.</summary>
    public bool ShowStateList => PostalRegions.HasRegionList(Country);

    /// <summary>
    /// Negation kept separate so that XAML can bind visibility without a converter.
    /// </summary>
    public bool ShowStateText => !ShowStateList;

    /// <summary>Region label follows the chosen country.</summary>
    public string StateLabel => Country switch
    {
        "Canada" => "Province:",
        "Australia" => "State:",
        _ => ShowStateList ? "State:" : "State / region:"
    };

    /// <summary>Postal-code label follows the chosen country.</summary>
    public string ZipLabel => string.Equals(Country, "United States", StringComparison.OrdinalIgnoreCase)
        ? "ZIP:"
        : "Postal code:";

    /// <summary>
    /// Trials, site kinds and general questions cost 0 here. Site pricing is not computed in this
    /// form.
    /// </summary>
    public decimal Cost => RequestKind switch
    {
        LicenseKind.YearFixed => _yearPrice,
        LicenseKind.PerpetualFixed => _perpetualPrice,
        LicenseKind.PerpetualPack => _packPrice,
        _ => 0m
    };

    public decimal TaxAmount
    {
        get => _taxAmount;
        private set
        {
            // The totals derive from the tax, so they are refreshed only when the tax amount
            // actually changes. InvalidateAddress raises them by itself for the other cases.
            if (SetProperty(ref _taxAmount, value))
            {
                OnPropertyChanged(nameof(TaxDisplay));
                OnPropertyChanged(nameof(TotalPrice));
                OnPropertyChanged(nameof(TotalDisplay));
            }
        }
    }

    /// <summary>
    /// Tax is added to the discounted price. For example, 39.99 payable plus 3.20 tax gives a total
    /// of 43.19.
    /// </summary>
    public decimal TotalPrice => PayableAmount + TaxAmount;

    public string CostDisplay => Cost.ToString("C");

    public string TaxDisplay => TaxAmount.ToString("C");

    public string TotalDisplay => TotalPrice.ToString("C");

    public bool AddressValidated
    {
        get => _addressValidated;
        private set
        {
            if (SetProperty(ref _addressValidated, value))
            {
                OnPropertyChanged(nameof(CanPayWithStripe));
                OnPropertyChanged(nameof(CanSubmitRequest));
                PayWithStripeCommand.RaiseCanExecuteChanged();
                SubmitRequestCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string TaxMessage
    {
        get => _taxMessage;
        private set => SetProperty(ref _taxMessage, value);
    }

    /// <summary>
    /// Address validation uses the same complete-form rule as payment and submit.
    /// </summary>
    public bool CanValidateAddress => IsUserInfoComplete;

    public bool IsCustomerEmailValid => Regex.IsMatch(CustomerEmail.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    /// <summary>Empty until the field is filled, so an unfinished form is not flagged.</summary>
    public string EmailValidationMessage => string.IsNullOrWhiteSpace(CustomerEmail) || IsCustomerEmailValid
        ? string.Empty
        : "Enter a valid email address.";

    /// <summary>Shown only once there is something wrong to report.</summary>
    public bool ShowEmailValidation => !string.IsNullOrWhiteSpace(EmailValidationMessage);

    /// <summary>
    /// An empty name gives no message, so an untouched field is not flagged. Only filled, malformed
    /// text such as "Jo" or "J0 Smith" reports an error.
    /// </summary>
    public string NameValidationMessage =>
        string.IsNullOrWhiteSpace(FullName) || IsProperName(FullName)
            ? string.Empty
            : "Enter a first and last name, using letters.";

    public bool ShowNameValidation => NameValidationMessage.Length > 0;

    public string AddressValidationMessage =>
        string.IsNullOrWhiteSpace(Address) || IsProperStreet(Address)
            ? string.Empty
            : "Enter a street address that includes a number.";

    public bool ShowAddressValidation => AddressValidationMessage.Length > 0;

    public string CityValidationMessage =>
        string.IsNullOrWhiteSpace(City) || IsProperCity(City)
            ? string.Empty
            : "Enter a city name using letters.";

    public bool ShowCityValidation => CityValidationMessage.Length > 0;

    /// <summary>
    /// Checked in order: a valid region shows nothing; a form whose address, city and state are all
    /// blank shows nothing; after that the wording depends on the kind of field.
    /// </summary>
    public string StateValidationMessage
    {
        get
        {
            if (IsProperRegion(Country, State))
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(Address) && string.IsNullOrWhiteSpace(City) && string.IsNullOrWhiteSpace(State))
            {
                return string.Empty;
            }

            // A country with a list asks the user to select a region. In a free-text country a
            // blank region shows no message, even though IsUserInfoComplete still rejects it.
            return ShowStateList
                ? string.IsNullOrWhiteSpace(State) ? "Select a state." : "Select a state from the list."
                : string.IsNullOrWhiteSpace(State) ? string.Empty : "Enter a state or region.";
        }
    }

    public bool ShowStateValidation => StateValidationMessage.Length > 0;

    /// <summary>
    /// Country-specific rules come from PostalRegions. The wording names a 5-digit ZIP only for the
    /// United States.
    /// </summary>
    public string ZipValidationMessage =>
        string.IsNullOrWhiteSpace(Zip) || PostalRegions.IsValidPostalCode(Country, Zip)
            ? string.Empty
            : string.Equals(Country, "United States", StringComparison.OrdinalIgnoreCase)
                ? "Enter a 5-digit ZIP code."
                : "Enter a valid postal code.";

    public bool ShowZipValidation => ZipValidationMessage.Length > 0;

    /// <summary>
    /// Always false in the status view, so every form command that depends on it is disabled there.
    /// </summary>
    public bool IsUserInfoComplete =>
        !IsStatusView &&
        IsCustomerEmailValid &&
        IsProperName(FullName) &&
        IsProperStreet(Address) &&
        IsProperCity(City) &&
        IsProperRegion(Country, State) &&
        PostalRegions.IsValidPostalCode(Country, Zip);

    /// <summary>"Has required" — every field is filled and each is well formed.</summary>
    public bool HasRequiredUserInfo => IsUserInfoComplete;

    /// <summary>A real full name: first and last, at least two letters each, with no digits or stray punctuation.</summary>
    private static bool IsProperName(string value)
    {
        // A null separator splits on any whitespace, and empty entries are dropped. "  Ana   Lee "
        // becomes ["Ana", "Lee"], while a single word such as "Ana" fails.
        var parts = value.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return false;
        }

        foreach (var part in parts)
        {
            // Each part needs at least two characters, drawn from letters and the apostrophe,
            // hyphen, curly apostrophe and period. "Mary-Ann O'Neil" passes, "J Smith" fails on
            // length, and "Ana L33" fails on the digits.
            if (part.Length < 2 || !part.All(static c => char.IsLetter(c) || c is '\'' or '-' or '’' or '.'))
            {
                return false;
            }

            // A part may not begin with punctuation, so "-Ann" or ".Lee" is rejected while
            // "O'Neil" passes.
            if (!char.IsLetter(part[0]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A real street address: longer than a stub and containing both a letter and a number.</summary>
    private static bool IsProperStreet(string value)
    {
        var trimmed = value.Trim();
        // After trimming, the address needs at least five characters, at least one letter and at
        // least one digit. "12 Main" passes; "Main Street" (no digit) and "1 A" (too short) fail.
        return trimmed.Length >= 5 && trimmed.Any(char.IsLetter) && trimmed.Any(char.IsDigit);
    }

    /// <summary>A city is letters, spaces, and the punctuation real city names use.</summary>
    private static bool IsProperCity(string value)
    {
        var trimmed = value.Trim();
        // At least two characters, at least one letter, and only letters, whitespace and name
        // punctuation. "St. Louis" passes and "Area 51" fails.
        return trimmed.Length >= 2
               && trimmed.Any(char.IsLetter)
               && trimmed.All(static c => char.IsLetter(c) || char.IsWhiteSpace(c) || c is '\'' or '-' or '’' or '.');
    }

    /// <summary>A region is required for a country with a known region list, free text otherwise.</summary>
    private static bool IsProperRegion(string country, string value)
    {
        // For a country with a region list, only a listed region passes. Any other country applies
        // the same free-text rule as a city name.
        if (PostalRegions.HasRegionList(country))
        {
            return PostalRegions.IsListedRegion(country, value);
        }

        var trimmed = value.Trim();
        return trimmed.Length >= 2
               && trimmed.Any(char.IsLetter)
               && trimmed.All(static c => char.IsLetter(c) || char.IsWhiteSpace(c) || c is '\'' or '-' or '’' or '.');
    }

    /// <summary>
    /// A site request also needs at least two seats. With a site kind and a SeatCountText of "1",
    /// the button stays disabled and SeatCountMessage explains why.
    /// </summary>
    public bool CanSubmitRequest =>
        !IsStatusView && !string.IsNullOrWhiteSpace(RequestCode) && HasRequiredUserInfo &&
        (!RequestKind.IsSiteLicense() || SeatCount >= 2);

    public string SeatCountMessage =>
        RequestKind.IsSiteLicense() && SeatCount < 2
            ? "A site license is 2 or more seats. For one seat, change the request to Single PC Perpetual."
            : string.Empty;

    public bool ShowSeatCountMessage => SeatCountMessage.Length > 0;

    public string SeatCountText
    {
        get => _seatCountText;
        set
        {
            // Only the digits are kept, so "1a2" becomes "12". An all-non-digit entry becomes
            // empty on a site kind and "1" on any other kind.
            string normalized = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
            if (normalized.Length == 0)
            {
                normalized = IsSeatCountEditable ? string.Empty : "1";
            }

            // When the cleaned value equals the stored text nothing is raised. Typing a letter
            // after "12" gives "12" again and is dropped here.
            if (!SetProperty(ref _seatCountText, normalized))
            {
                return;
            }

            // A non-site kind always holds one seat. Any other text is forced back to "1" and the
            // binding is told.
            if (!IsSeatCountEditable)
            {
                _seatCount = 1;
                if (_seatCountText != "1")
                {
                    _seatCountText = "1";
                    OnPropertyChanged(nameof(SeatCountText));
                }
            }
            else
            {
                // Text that does not parse becomes 0, such as empty text or a digit string past
                // int range like "99999999999". A 0 keeps CanSubmitRequest false on a site kind.
                _seatCount = int.TryParse(normalized, out var parsed) ? Math.Max(0, parsed) : 0;
            }

            // The request code includes the seat count, so it is rebuilt before the dependent
            // flags are re-raised.
            GenerateRequest();
            NotifySeatCount();
        }
    }

    /// <summary>
    /// The clamp keeps any negative backing value from leaking to bindings or request codes.
    /// </summary>
    public int SeatCount => Math.Max(0, _seatCount);

    /// <summary>
    /// A non-site kind resets to 1. A site kind with fewer than 2 seats starts at 10, and an
    /// existing count of 2 or more is kept.
    /// </summary>
    private void SyncSeatCountForKind()
    {
        if (!RequestKind.IsSiteLicense())
        {
            _seatCount = 1;
            _seatCountText = "1";
        }
        else if (_seatCount < 2)
        {
            _seatCount = 10;
            _seatCountText = "10";
        }

        OnPropertyChanged(nameof(SeatCountText));
        NotifySeatCount();
    }

    /// <summary>
    /// Refreshes everything that reads the seat count. The command call is null-conditional, so a
    /// missing command is skipped.
    /// </summary>
    private void NotifySeatCount()
    {
        OnPropertyChanged(nameof(SeatCount));
        OnPropertyChanged(nameof(SeatCountMessage));
        OnPropertyChanged(nameof(ShowSeatCountMessage));
        OnPropertyChanged(nameof(CanSubmitRequest));
        SubmitRequestCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Address edits pass true, because the tax quote depends on the address. Email and name edits
    /// only refresh the checks, the commands and the mailto link.
    /// </summary>
    private void CustomerInfoChanged(bool addressChanged = false)
    {
        if (addressChanged)
        {
            InvalidateAddress();
        }

        // Notify each check independently so message text, visibility, labels, and commands stay in step as the user types.
        OnPropertyChanged(nameof(IsCustomerEmailValid));
        OnPropertyChanged(nameof(EmailValidationMessage));
        OnPropertyChanged(nameof(ShowEmailValidation));
        OnPropertyChanged(nameof(NameValidationMessage));
        OnPropertyChanged(nameof(ShowNameValidation));
        OnPropertyChanged(nameof(AddressValidationMessage));
        OnPropertyChanged(nameof(ShowAddressValidation));
        OnPropertyChanged(nameof(CityValidationMessage));
        OnPropertyChanged(nameof(ShowCityValidation));
        OnPropertyChanged(nameof(StateValidationMessage));
        OnPropertyChanged(nameof(ShowStateValidation));
        OnPropertyChanged(nameof(ZipValidationMessage));
        OnPropertyChanged(nameof(ShowZipValidation));
        OnPropertyChanged(nameof(ShowStateList));
        OnPropertyChanged(nameof(ShowStateText));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(ZipLabel));
        OnPropertyChanged(nameof(IsUserInfoComplete));
        OnPropertyChanged(nameof(CanValidateAddress));
        OnPropertyChanged(nameof(HasRequiredUserInfo));
        OnPropertyChanged(nameof(CanSubmitRequest));
        OnPropertyChanged(nameof(CanPayWithStripe));
        ValidateAddressCommand.RaiseCanExecuteChanged();
        SubmitRequestCommand.RaiseCanExecuteChanged();
        PayWithStripeCommand.RaiseCanExecuteChanged();
        DownloadManualRequestCommand.RaiseCanExecuteChanged();
        UpdateMailto();
    }

    /// <summary>
    /// Called on address and kind changes. The user must then run validation again before the tax
    /// is filled in.
    /// </summary>
    private void InvalidateAddress()
    {
        AddressValidated = false;
        _taxRate = 0m;
        TaxAmount = 0m;
        TaxMessage = "Enter your address, then validate it.";
        // Raised explicitly because the TaxAmount setter stays silent when the tax was already 0,
        // yet the payable amount may have changed with the kind.
        OnPropertyChanged(nameof(TotalPrice));
        OnPropertyChanged(nameof(TotalDisplay));
    }

    /// <summary>
    /// Snapshot of the form used for tax, request codes and submits. Cost is the discounted price,
    /// so LM sees what the customer is charged.
    /// </summary>
    private LicenseCustomerInfo BuildCustomerInfo() => new()
    {
        Email = CustomerEmail.Trim(),
        FullName = FullName.Trim(),
        Address = Address.Trim(),
        City = City.Trim(),
        State = PostalRegions.NormalizeRegion(Country, State),
        Zip = Zip.Trim(),
        Country = Country.Trim(),
        // What the customer is charged — full product price minus any applied discount.
        Cost = PayableAmount,
        Tax = TaxAmount,
        Total = TotalPrice,
        TaxRate = _taxRate
    };

    /// <summary>
    /// The guard repeats the CanExecute rule, so a call from elsewhere still gets a message instead
    /// of a partial request.
    /// </summary>
    private async Task ValidateAddressAsync()
    {
        if (!CanValidateAddress)
        {
            TaxMessage = "Complete all user and address fields first.";
            return;
        }

        TaxMessage = "Validating address and calculating tax…";
        // Cleared before the call, so nothing that depends on a validated address can run while
        // the tax reply is pending.
        AddressValidated = false;
        // Runs on a worker thread so the window stays responsive; the await resumes on the UI
        // thread before any property is set.
        LicenseTaxResult tax = await Task.Run(() => LicenseManagerClient.CalculateTax(BuildCustomerInfo()));
        // A test-key denial leaves the address unvalidated and the tax at zero, and shows the
        // test-LM notice.
        if (IsTestKeyDenial(tax.Code))
        {
            TaxMessage = "Unable to process LM request, contact support@ridgeline.example";
            TestLmNotice.Show();
            return;
        }
        AddressValidated = tax.Ok;
        // A failed reply zeroes the tax and rate but still shows LM's message, which explains the
        // failure.
        TaxAmount = tax.Ok ? tax.Tax : 0m;
        _taxRate = tax.Ok ? tax.Rate : 0m;
        TaxMessage = tax.Message;
        // The request code includes the customer info with tax and total, so it is rebuilt once
        // the tax is known.
        GenerateRequest();
    }

    private static string FormatPrice(decimal amount) => amount.ToString("C");

    /// <summary>Returns any applied discount to zero and refreshes the prompt and the prices that depend on it.</summary>
    private void ClearAppliedDiscount()
    {
        // Nothing is raised when there is no discount and no message, which avoids a burst of
        // notifications on every kind change.
        if (_appliedDiscount == 0m && string.IsNullOrEmpty(_discountMessage))
        {
            return;
        }

        // The backing fields are written directly, so each dependent notification below is raised
        // once instead of once per setter.
        _appliedDiscount = 0m;
        _discountMessage = string.Empty;
        _discountMessageIsError = false;
        _discountMessageIsSuccess = false;
        OnPropertyChanged(nameof(AppliedDiscountAmount));
        OnPropertyChanged(nameof(DiscountMessage));
        OnPropertyChanged(nameof(DiscountMessageIsError));
        OnPropertyChanged(nameof(DiscountMessageIsSuccess));
        OnPropertyChanged(nameof(ShowDiscountMessage));
        OnPropertyChanged(nameof(ShowDiscountLine));
        NotifyPrice();
    }

    /// <summary>Refreshes everything downstream of the payable price.</summary>
    private void NotifyPrice()
    {
        // Every binding whose result reads PayableAmount is listed here. A new price-dependent
        // property must be added to this list.
        OnPropertyChanged(nameof(PayableAmount));
        OnPropertyChanged(nameof(DiscountDisplay));
        OnPropertyChanged(nameof(ShowDiscountLine));
        OnPropertyChanged(nameof(DiscountCoversPrice));
        OnPropertyChanged(nameof(TotalPrice));
        OnPropertyChanged(nameof(TotalDisplay));
        OnPropertyChanged(nameof(ShowPaySection));
        OnPropertyChanged(nameof(ShowPriceSummary));
        OnPropertyChanged(nameof(ShowSubmitSection));
        OnPropertyChanged(nameof(ShowSubmitHeading));
        OnPropertyChanged(nameof(PayAndSubmitTitle));
        OnPropertyChanged(nameof(SubmitHelpText));
        OnPropertyChanged(nameof(StripeButtonLabel));
        OnPropertyChanged(nameof(CanPayWithStripe));
        PayWithStripeCommand.RaiseCanExecuteChanged();
        SubmitRequestCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Checks the code with LM and applies the quoted discount.</summary>
    private async Task ApplyDiscountAsync()
    {
        // An empty code gets an error message instead of an LM round trip.
        if (!CanApplyDiscount)
        {
            DiscountMessageIsSuccess = false;
            DiscountMessageIsError = true;
            DiscountMessage = "Enter a discount code.";
            return;
        }

        // The quote runs off the UI thread, using the current application, kind and trimmed code.
        LicenseDiscountResult result = await Task.Run(() =>
            LicenseManagerClient.QuoteDiscount(
                _license.ApplicationName,
                RequestKind,
                DiscountCode.Trim()));

        // A failed call or an unmatched code removes any earlier discount. An empty LM message
        // falls back to a generic invalid-code text.
        if (!result.Ok || !result.Matched)
        {
            _appliedDiscount = 0m;
            DiscountMessageIsSuccess = false;
            DiscountMessageIsError = true;
            DiscountMessage = string.IsNullOrWhiteSpace(result.Message)
                ? "The code entered is invalid."
                : result.Message;
            NotifyPrice();
            return;
        }

        // A negative quote is treated as 0, so a reply can never raise the price.
        _appliedDiscount = Math.Max(0m, result.DiscountAmount);
        DiscountMessageIsError = false;
        DiscountMessageIsSuccess = true;
        // LM's wording is shown as given. If it is empty, ShowDiscountMessage stays false even
        // though the discount applies.
        DiscountMessage = result.Message;
        OnPropertyChanged(nameof(AppliedDiscountAmount));
        NotifyPrice();
    }

    /// <summary>A discount code that covers the whole price issues the license freely, with no payment.</summary>
    private async Task SubmitCoveredRequestAsync()
    {
        // Issues a license at no charge, using the discount code, through the same checkout call
        // that the Stripe path uses.
        PleaseWaitWindow wait = PleaseWaitWindow.Open("Please wait while your license is issued.");
        // Yielding at render priority lets the wait window paint before the synchronous checkout
        // call blocks the UI thread.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            // Regenerated so that the checkout carries a code built from the current form.
            GenerateRequest();
            LicenseCheckoutResult co = LicenseManagerClient.CreateCheckout(
                RequestKind,
                CustomerEmail.Trim(),
                RequestCode,
                DiscountCode.Trim());

            if (IsTestKeyDenial(co.Code))
            {
                NoteTestKeyDenial();
                return;
            }

            if (string.Equals(co.Code, "update_required", StringComparison.OrdinalIgnoreCase))
            {
                NoteUpdateRequired(co.Message);
                return;
            }

            // A successful reply without a key is treated as failure, because there is nothing to
            // install.
            if (!co.Ok || string.IsNullOrWhiteSpace(co.LicenseKey))
            {
                ApplySucceeded = false;
                ApplyMessage = string.IsNullOrWhiteSpace(co.Message)
                    ? "The discount could not be applied."
                    : co.Message;
                return;
            }

            // On failure, the service's own verification message is shown as given.
            if (!_license.ReplaceWithIssuedLicense(co.LicenseKey, out var applyMessage))
            {
                ApplySucceeded = false;
                ApplyMessage = applyMessage;
                return;
            }

            // A check runs right after installing, and the reinstall flag is cleared before
            // RefreshFromService, so the refresh can switch to the status view.
            _license.CheckOnKeyClick();
            _reinstallMode = false;
            _onChanged?.Invoke();
            RefreshFromService();
            // Success is judged by the refreshed status, not by the install call. An installed key
            // that still does not allow use shows the install message instead.
            ApplySucceeded = _license.Status.AllowsAppUse;
            ApplyMessage = _license.Status.AllowsAppUse
                ? "Discount code covered the full price. Your license is applied."
                : applyMessage;
        }
        finally
        {
            // The finally dismisses the wait window on every outcome, including the early returns
            // above.
            await wait.DismissAsync();
        }
    }

    /// <summary>Pulls this app's own LM prices and discount settings once the window appears; keeps the compiled-in
    /// defaults if LM is unreachable.</summary>
    private void LoadPublishedPrices()
    {
        // Fire-and-forget: the settings request runs on a worker thread, and its results are
        // applied on the dispatcher. Without an Application the results are dropped and the
        // built-in values stay.
        _ = Task.Run(() =>
        {
            AppLicenseSettings settings = LicenseManagerClient.GetAppSettings(_license.ApplicationName);

            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (settings.TestKeyDenied)
                {
                    TestLmNotice.ShowOnce();
                }

                // An unreachable LM marks paid licenses unavailable but leaves the built-in prices
                // and buttons as they are.
                PaidLicensesAvailable = settings.Reachable;
                // Each price is replaced only by a positive value, so a 0 in the reply keeps the
                // current price for that kind.
                if (settings.Reachable && settings.YearPrice > 0m)
                {
                    _yearPrice = settings.YearPrice;
                }
                if (settings.Reachable && settings.PerpetualPrice > 0m)
                {
                    _perpetualPrice = settings.PerpetualPrice;
                }
                if (settings.Reachable && settings.PackPrice > 0m)
                {
                    _packPrice = settings.PackPrice;
                }

                // Only a reachable reply changes discount support and the offered kinds.
                // RebuildRequestKinds then drops any kind that is no longer offered.
                if (settings.Reachable)
                {
                    _discountCodeEnabled = settings.DiscountCodeEnabled;
                    OnPropertyChanged(nameof(ShowDiscountEntry));

                    // Only change buttons this LM reply actually reports, so an unreachable reply keeps the current ones.
                    ShowYearLicense = settings.YearEnabled;
                    ShowPerpetualLicense = settings.PerpetualEnabled;
                    ShowPackLicense = settings.PackEnabled;
                    OnPropertyChanged(nameof(ShowYearLicense));
                    OnPropertyChanged(nameof(ShowPerpetualLicense));
                    OnPropertyChanged(nameof(ShowPackLicense));
                    RebuildRequestKinds();
                }

                // Only a positive trial length replaces the default, so TrialDurationLabel never
                // shows "0-day".
                if (settings.Reachable && settings.TrialDurationDays > 0)
                {
                    _trialDurationDays = settings.TrialDurationDays;
                }
                // Every price-derived label is re-raised, because the prices were changed through
                // their fields and not through setters.
                OnPropertyChanged(nameof(Cost));
                OnPropertyChanged(nameof(CostDisplay));
                OnPropertyChanged(nameof(PayableAmount));
                OnPropertyChanged(nameof(TotalDisplay));
                OnPropertyChanged(nameof(ShowPriceSummary));
                OnPropertyChanged(nameof(YearKindLabel));
                OnPropertyChanged(nameof(PerpetualKindLabel));
                OnPropertyChanged(nameof(PackKindLabel));
                OnPropertyChanged(nameof(TrialDurationLabel));
                OnPropertyChanged(nameof(StripeButtonLabel));
                OnPropertyChanged(nameof(ShowPaySection));
            });
        });
    }

    /// <summary>Generates the request code (and its mailto link) when the request form is showing.</summary>
    public void EnsureSupportMailto()
    {
        // The status view has no request form, so no code is built there.
        if (IsStatusView)
        {
            return;
        }

        GenerateRequest();
    }

    /// <summary>Live countdown while the windows are open (does not change trial creation or Check License behavior).</summary>
    public void StartLiveCountdown() => _countdownTimer.Start();

    /// <summary>
    /// Stops the per-second refresh; the countdown text then stays as last computed.
    /// </summary>
    public void StopLiveCountdown() => _countdownTimer.Stop();

    /// <summary>
    /// The order matters: the status decides IsStatusView, the kind list may change RequestKind,
    /// and only then is a code generated or the mailto rebuilt for the request form.
    /// </summary>
    public void RefreshFromService()
    {
        RefreshStatusOnly();
        RebuildRequestKinds();

        // A code is generated only if none exists yet, because the RequestKind setter and the form
        // setters already regenerate it on change.
        if (IsRequestView && string.IsNullOrWhiteSpace(RequestCode))
        {
            GenerateRequest();
        }
        else if (IsRequestView)
        {
            UpdateMailto();
        }
    }

    /// <summary>Status fields only — does not create a trial or default to a year license.</summary>
    private void RefreshStatusOnly()
    {
        // The clock is advanced before the status is read, so the remaining times and AllowsAppUse
        // reflect the current moment.
        _license.RefreshStatusClock();
        LicenseStatusInfo status = _license.Status;
        StatusCaption = status.Caption;
        OnPropertyChanged(nameof(CurrentLicenseHeader));
        // Counts as a trial when either the UI kind or the license kind says so.
        IsTrialStatus = status.UiKind == LicenseUiKind.Trial ||
                        status.Kind is LicenseKind.TrialSingle or LicenseKind.TrialNone;
        IsExpiredBlocking = !status.AllowsAppUse;
        OnPropertyChanged(nameof(IsTrialStatus));
        OnPropertyChanged(nameof(IsExpiredBlocking));
        OnPropertyChanged(nameof(LicenseCheckRequestId));
        OnPropertyChanged(nameof(LicenseCheckRequestIdDisplay));
        OnPropertyChanged(nameof(ShowLicenseCheckRequestId));
        OnPropertyChanged(nameof(IssuedLicenseIdDisplay));
        OnPropertyChanged(nameof(ShowIssuedLicenseId));
        OnPropertyChanged(nameof(CopyableLicenseIdDisplay));
        OnPropertyChanged(nameof(ShowCopyableLicenseId));
        CopyLicenseCheckRequestIdCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(ShowPurchaseLicense));
        OnPropertyChanged(nameof(ShowRequestLicenseKey));
        OnPropertyChanged(nameof(ShowContinueButton));
        OnPropertyChanged(nameof(IsCurrentLicenseWarning));
        OnPropertyChanged(nameof(CanDismissWithoutValidLicense));
        OnPropertyChanged(nameof(CanRemoveLicense));
        RequestLicenseKeyCommand.RaiseCanExecuteChanged();
        RemoveLicenseCommand.RaiseCanExecuteChanged();
        DownloadManualRequestCommand.RaiseCanExecuteChanged();
        // A blocked test key forces the request form, a paid kind and an error message. The
        // message is set only when no other message is showing, so a more specific one is not
        // overwritten.
        if (_license.TestKeyBlocked)
        {
            IsExpiredBlocking = true;
            IsStatusView = false;
            if (!LicenseContacts.IsPaidKind(RequestKind))
            {
                RequestKind = LicenseKind.PerpetualFixed;
            }

            if (string.IsNullOrWhiteSpace(ApplyMessage))
            {
                ApplySucceeded = false;
                ApplyMessage = "Unable to process LM request, contact support@ridgeline.example";
            }

            OnPropertyChanged(nameof(ShowPurchaseLicense));
            OnPropertyChanged(nameof(ShowRequestLicenseKey));
            OnPropertyChanged(nameof(ShowContinueButton));
            OnPropertyChanged(nameof(CanDismissWithoutValidLicense));
            return;
        }

        // Expired trials, site licenses and packs still get the status view, to explain the block.
        // An expired Year or Perpetual single-PC license is not in this list and goes to the
        // request form instead.
        bool expiredPaid = !status.AllowsAppUse &&
                           status.Kind is LicenseKind.TrialSingle or LicenseKind.TrialNone or
                               LicenseKind.PerpetualSite or LicenseKind.YearSite or LicenseKind.PerpetualPack;
        // The status view needs three things: no reinstall in progress, a usable or expired-paid
        // status, and a known kind. A null kind always lands on the request form.
        IsStatusView = !_reinstallMode && (status.AllowsAppUse || expiredPaid) && status.Kind is
            LicenseKind.TrialNone or LicenseKind.YearFixed or LicenseKind.PerpetualFixed or LicenseKind.TrialSingle or
            LicenseKind.PerpetualSite or LicenseKind.YearSite or LicenseKind.PerpetualPack;
        OnPropertyChanged(nameof(ShowLicenseCheckRequestId));

        if (IsStatusView && status.Kind.HasValue)
        {
            // The larger of the form and site seat counts is used. With 1 on the form and 25 site
            // seats, the link carries 25.
            MailtoUri = LicenseCodec.BuildMailtoUri(ApplicationName, status.Kind.Value, RequestCode, _license.ApplicationVersion, Math.Max(SeatCount, _license.SiteSeatCount));
        }

        if (!IsStatusView)
        {
            if (IsExpiredBlocking)
            {
                // A trial that is locked or no longer usable is captioned "Trial expired"; other
                // blocked kinds keep the service caption.
                StatusCaption = status.Kind is LicenseKind.TrialSingle or LicenseKind.TrialNone &&
                                (status.UiKind == LicenseUiKind.Lock || !status.AllowsAppUse)
                    ? "Trial expired"
                    : status.Caption;
                OnPropertyChanged(nameof(CurrentLicenseHeader));
                // The "maintenance" text is matched in the status detail without regard to case,
                // and it turns the message area into an error.
                if (status.Detail.Contains("maintenance", StringComparison.OrdinalIgnoreCase))
                {
                    ApplySucceeded = false;
                    ApplyMessageIsError = true;
                    ApplyMessage = "License Manager is in maintenance. Please try your license request at another time.";
                }
            }

            return;
        }

        // Without a payload there is nothing to describe, so a generic "License Needed" banner is
        // shown with the service detail when it has one.
        if (status.Payload is null)
        {
            StatusTitle = "License Needed";
            StatusAccentBrush = RedBrush;
            StatusLine1 = string.IsNullOrWhiteSpace(status.Detail)
                ? "This product is not licensed."
                : status.Detail;
            StatusLine2 = "This session cannot continue until a license is obtained.";
            StatusSeatLine = string.Empty;
            ShowThankYou = false;
            return;
        }

        LicensePayload payload = status.Payload;
        // Falls back to the issue time when no first-install time was recorded.
        DateTimeOffset installed = payload.FirstInstalledUtc ?? payload.IssuedUtc;
        // Day, abbreviated month, four-digit year and 12-hour time with AM/PM, in local time.
        string installedLocal = installed.ToLocalTime().ToString("d MMM yyyy h:mm tt");
        StatusSeatLine = string.Empty;
        switch (payload.Kind)
        {
            // A pack that is blocked because every seat is taken shows the seat-limit message.
            // Otherwise it shows the install and issue times with the seat line.
            case LicenseKind.PerpetualPack:
                if (!status.AllowsAppUse && _license.SiteSeatsFull)
                {
                    StatusTitle = "Not licensed";
                    StatusAccentBrush = RedBrush;
                    StatusLine1 = SeatLimitMessage;
                    StatusLine2 = string.Empty;
                    StatusSeatLine = string.Empty;
                    ShowThankYou = false;
                    break;
                }

                StatusTitle = "Site 10-Pack License";
                StatusAccentBrush = GreenBrush;
                StatusLine1 = $"This application was installed on {installedLocal}";
                StatusLine2 = $"is fully licensed as of {payload.IssuedUtc.ToLocalTime():d MMM yyyy h:mm tt}";
                StatusSeatLine = FormatSeatLine();
                ShowThankYou = true;
                break;
            case LicenseKind.PerpetualFixed:
                StatusTitle = "Perpetual License";
                StatusAccentBrush = GreenBrush;
                StatusLine1 = $"This application was installed on {installedLocal}";
                StatusLine2 = $"is fully licensed as of {payload.IssuedUtc.ToLocalTime():d MMM yyyy h:mm tt}";
                StatusSeatLine = string.Empty;
                ShowThankYou = true;
                break;
            case LicenseKind.YearSite:
            case LicenseKind.PerpetualSite:
                // A blocked site license tells the user whether the block comes from a full seat
                // pool or from another cause.
                if (!status.AllowsAppUse)
                {
                    StatusTitle = "Not licensed";
                    StatusAccentBrush = RedBrush;
                    if (_license.SiteSeatsFull)
                    {
                        StatusLine1 = SeatLimitMessage;
                        StatusLine2 = string.Empty;
                    }
                    else
                    {
                        StatusLine1 = "This product is not licensed.";
                        StatusLine2 = string.Empty;
                    }

                    StatusSeatLine = string.Empty;
                    ShowThankYou = false;
                    break;
                }

                StatusTitle = payload.Kind == LicenseKind.YearSite ? "Site License (1 year)" : "Site License";
                StatusAccentBrush = GreenBrush;
                StatusLine1 = $"Site license active as of {payload.IssuedUtc.ToLocalTime():d MMM yyyy h:mm tt}";
                StatusLine2 = string.Empty;
                StatusSeatLine = FormatSeatLine();
                ShowThankYou = true;
                break;
            // A Year license shows its remaining time and expiry, and no thank-you, even when this
            // view shows it after expiry.
            case LicenseKind.YearFixed:
                StatusTitle = "1 year License";
                StatusAccentBrush = GreenBrush;
                StatusLine1 = FormatPeriodRemaining("license", status.Remaining);
                StatusLine2 = $"License will expire on {payload.ExpiresUtc?.ToLocalTime():d MMM yyyy h:mm tt}";
                ShowThankYou = false;
                break;
            // Covers the trial kinds and any other kind. A blocked one shows "Not licensed"; an
            // active one shows its remaining time in red.
            default:
                if (!status.AllowsAppUse)
                {
                    StatusTitle = "Not licensed";
                    StatusAccentBrush = RedBrush;
                    StatusLine1 = "This product is not licensed.";
                    StatusLine2 = string.Empty;
                    ShowThankYou = false;
                    break;
                }

                // TrialSingle gets its own title. Any other kind here is labeled with a fixed
                // "7-day Trial", whatever TrialDurationLabel says.
                StatusTitle = payload.Kind == LicenseKind.TrialSingle ? "Single PC Trial (FREE)" : "7-day Trial";
                StatusAccentBrush = RedBrush;
                StatusLine1 = AppendLicenseId(FormatTrialDaysRemaining(status.Remaining));
                StatusLine2 = $"Trial started {installedLocal}. Expires {payload.ExpiresUtc?.ToLocalTime():d MMM yyyy h:mm tt}.";
                ShowThankYou = false;
                break;
        }
    }

    /// <summary>
    /// Negative counts from the service are clamped to 0 before any arithmetic.
    /// </summary>
    private string FormatSeatLine()
    {
        int total = Math.Max(0, _license.SiteSeatCount);
        int assigned = Math.Max(0, _license.SiteSeatsUsed);
        // A usable license with 0 seats recorded counts this computer as one, so a 10-seat license
        // reads "1 seat assigned (9 remaining)".
        if (assigned == 0 && _license.Status.AllowsAppUse)
        {
            assigned = 1;
        }

        int remaining = Math.Max(0, total - assigned);
        // With no seat left, or when the service reports the pool full, the seat-limit message is
        // shown instead. With a total of 0 this check is skipped, and the line reads "1 seat
        // assigned (0 remaining)" while use is allowed.
        if (total > 0 && (remaining == 0 || _license.SiteSeatsFull))
        {
            return SeatLimitMessage;
        }

        string noun = assigned == 1 ? "seat" : "seats";
        return $"{assigned} {noun} assigned ({remaining} remaining)";
    }

    /// <summary>Time remaining on a trial.</summary>
    private static string FormatTrialDaysRemaining(TimeSpan? remaining) =>
        FormatPeriodRemaining("trial", remaining);

    /// <summary>Adds a License ID note to a time-remaining line when this computer has a license id.</summary>
    private string AppendLicenseId(string line)
    {
        // The same prefix stripping as IssuedLicenseIdDisplay, so a bare "req_" leaves an empty id
        // and the line is returned unchanged.
        string id = _license.IssuedLicenseId;
        if (id.StartsWith("req_", StringComparison.OrdinalIgnoreCase))
        {
            id = id["req_".Length..];
        }

        // Trailing dots and spaces are trimmed before the suffix: "Your trial has 5 days
        // remaining." becomes "Your trial has 5 days remaining on License ID".
        return string.IsNullOrWhiteSpace(id)
            ? line
            : $"{line.TrimEnd('.', ' ')} on License ID";
    }

    /// <summary>Minutes under an hour, whole hours under a day, whole days otherwise.</summary>
    private static string FormatPeriodRemaining(string noun, TimeSpan? remaining)
    {
        // A null or non-positive span reads as expired, for example "Your license has expired."
        if (remaining is null || remaining.Value <= TimeSpan.Zero)
        {
            return $"Your {noun} has expired.";
        }

        if (remaining.Value.TotalMinutes < 60)
        {
            // Minutes are rounded up. 30.2 minutes reads "about 31 minutes", and 0.4 minutes
            // rounds up to 1 and reads "less than 1 minute".
            int minutes = Math.Max(1, (int)Math.Ceiling(remaining.Value.TotalMinutes));
            return minutes == 1
                ? $"Your {noun} has less than 1 minute remaining."
                : $"Your {noun} has about {minutes} minutes remaining.";
        }

        // Days are rounded up, so anything up to exactly 24 hours falls into the hours branch. 5
        // hours reads "about 5 hours", and 26 hours reads "2 days".
        int days = (int)Math.Ceiling(remaining.Value.TotalDays);
        if (days <= 1)
        {
            int hours = Math.Max(1, (int)Math.Ceiling(remaining.Value.TotalHours));
            return hours == 1
                ? $"Your {noun} has less than 1 hour remaining."
                : $"Your {noun} has about {hours} hours remaining.";
        }

        return $"Your {noun} has {days} days remaining.";
    }

    /// <summary>Re-reads user info from the registry and fills every field.</summary>
    private void PrefillFromUserInfo()
    {
        // Each assignment goes through its setter, so validation, tax invalidation and the mailto
        // link update just as if the user had typed the values.
        CustomerEmail = ReadUserInfo("email");
        FullName = ReadUserInfo("fullname");
        Address = ReadUserInfo("address");
        City = ReadUserInfo("city");

        // Set the country first, since it determines which state choices and validation rules apply.
        var country = ReadUserInfo("country");
        // A missing country falls back to the United States, matching the Country setter's own
        // rule.
        Country = string.IsNullOrWhiteSpace(country) ? "United States" : country;

        // Set after the country because the Country setter may clear a region that is not on the
        // new country's list.
        State = PostalRegions.NormalizeRegion(Country, ReadUserInfo("state"));
        Zip = ReadUserInfo("zip");

        // The status view builds no code, so the request is regenerated only on the form.
        if (!IsStatusView)
        {
            GenerateRequest();
        }
    }

    private static string ReadUserInfo(string name)
    {
        try
        {
            // Reads the current user's userinfo key. A missing key or missing value gives an empty
            // string.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\DALRIRIO\userinfo");
            // A value of any type other than string also becomes empty, because of the "as string"
            // cast.
            return key?.GetValue(name) as string ?? string.Empty;
        }
        catch
        {
            // Any registry failure becomes an empty field instead of an exception, so prefill
            // cannot stop the window.
            return string.Empty;
        }
    }

    private void ShowCallLog()
    {
        // An open log window is brought forward instead of being duplicated. A closed one is
        // replaced by a new instance.
        if (_callLogWindow is { IsVisible: true })
        {
            _callLogWindow.Activate();
            return;
        }

        _callLogWindow = new LmCallLogWindow();
        // The owner is the first window bound to this view model, so the log stays above the
        // license window. Without a match it opens unowned.
        if (Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.DataContext == this) is { } owner)
        {
            _callLogWindow.Owner = owner;
        }

        _callLogWindow.Show();
    }

    /// <summary>
    /// The checks run in order: status view, complete form, request code, then the
    /// published-version check. Only after all of them pass is the file dialog shown.
    /// </summary>
    private void DownloadManualRequest()
    {
        if (IsStatusView)
        {
            return;
        }

        if (!HasRequiredUserInfo)
        {
            ApplySucceeded = false;
            ApplyMessage = "Enter the user information in step 2 before saving a manual request.";
            return;
        }

        // Rebuilt so that the saved file carries a code for the current form.
        GenerateRequest();
        if (string.IsNullOrWhiteSpace(RequestCode))
        {
            ActionNotice = string.Empty;
            ApplySucceeded = false;
            ApplyMessage = "A license request could not be created.";
            return;
        }

        // This may show an update-required notice. The message area is then left to that notice.
        if (!AllowLicenseRequest(RequestKind))
        {
            return;
        }

        // Characters invalid in file names become "-", so an application named "My:App" saves as
        // "My-App-license-request-….txt".
        var safeApplicationName = string.Concat(ApplicationName.Select(ch =>
            Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch));
        // Local time down to seconds, so repeated saves get distinct default names.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save manual license request",
            FileName = $"{safeApplicationName}-license-request-{timestamp}.txt",
            Filter = "Text (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".txt",
            AddExtension = true
        };

        var owner = Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(window => window.DataContext == this);
        // ShowDialog returns a nullable bool. Cancel or close gives false or null, and nothing is
        // written.
        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }

        // The file is written as UTF-8 with CRLF line endings.
        // A file that can't be written, such as one in a folder the user may not write to, is
        // reported instead of ending the host.
        try
        {
            File.WriteAllText(dialog.FileName, BuildManualRequestText(), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ApplySucceeded = false;
            ApplyMessage = "The manual request could not be saved: " + ex.Message;
            return;
        }

        // Success styling is used so that the instruction reads as guidance, not as an error.
        ClearActionNotice();
        ApplySucceeded = true;
        ApplyMessage = "Manual license request saved. Email that file to support@ridgeline.example.";
    }

    /// <summary>
    /// The same layout as the site and question mailto body, with CRLF line endings. A blank
    /// message is written as "(none)"; the other fields are written as entered, without trimming.
    /// </summary>
    private string BuildManualRequestText()
    {
        string message = string.IsNullOrWhiteSpace(SiteMessage) ? "(none)" : SiteMessage.Trim();

        return
            $"Application: {ApplicationName}\r\n" +
            $"Application version: {_license.ApplicationVersion}\r\n" +
            $"License type: {LicenseCodec.FormatRequestKindLabel(RequestKind)}\r\n" +
            $"Seat count: {SeatCount}\r\n" +
            $"Message: {message}\r\n\r\n" +
            $"Full name: {FullName}\r\n" +
            $"Email: {CustomerEmail}\r\n" +
            $"Address: {Address}\r\n" +
            $"City: {City}\r\n" +
            $"State: {State}\r\n" +
            $"ZIP: {Zip}\r\n" +
            $"Country: {Country}\r\n\r\n" +
            "License request code:\r\n" +
            RequestCode +
            "\r\n\r\n" +
            "Email this file to support@ridgeline.example.\r\n";
    }

    /// <summary>
    /// Removes the stored license and enters reinstall mode, so the refresh shows the request form
    /// instead of the status panel.
    /// </summary>
    private void RemoveLicense()
    {
        if (!CanRemoveLicense)
        {
            return;
        }

        _license.RemoveStoredLicense();
        _reinstallMode = true;
        ShowLicenseRequestSection = true;
        LicenseKey = string.Empty;
        ApplyMessage = string.Empty;
        ApplySucceeded = false;
        ClearActionNotice();
        _onChanged?.Invoke();
        RefreshFromService();
    }

    public void ClearActionNotice() => ActionNotice = string.Empty;

    /// <summary>
    /// Runs a check against the service, refreshes the view, and reports one of three outcomes:
    /// licensed, seat pool full, or not licensed.
    /// </summary>
    private void CheckLicenseWithManager()
    {
        CopyNotice = string.Empty;
        _license.CheckOnKeyClick();
        RefreshFromService();
        LicenseStatusInfo status = _license.Status;
        ActionNotice = status.AllowsAppUse
            ? "License check completed. This product is licensed."
            : _license.SiteSeatsFull ? "License check completed. The maximum number of seats has been reached." : "License check completed. This product is not licensed.";
        // The host is told even when the check left the license unchanged, so it can re-read the
        // status.
        _onChanged?.Invoke();
    }

    /// <summary>
    /// Copies the site id or this computer's id, whichever CopyableLicenseIdDisplay currently
    /// gives. An empty id does nothing.
    /// </summary>
    private void CopyLicenseCheckRequestId()
    {
        if (string.IsNullOrWhiteSpace(CopyableLicenseIdDisplay))
        {
            return;
        }

        try
        {
            // Clipboard access can throw COMException when another process holds the clipboard.
            // The catch below leaves the notice unchanged so the user can click again.
            Clipboard.SetText(CopyableLicenseIdDisplay);
            ClearActionNotice();
            CopyNotice = "Copied License ID to clipboard";
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Clipboard sometimes rejects a copy on the first try; the next click retries.
        }
    }

    /// <summary>Opens the paid-license form (Year, Perpetual, or 10-pack) without applying a new install.</summary>
    private void BeginPurchase()
    {
        // The published-version check runs first. An outdated build shows the update notice and
        // never reaches the form.
        if (!AllowLicenseRequest(LicenseKind.PerpetualFixed))
        {
            return;
        }

        // The backing fields are written directly to avoid the RequestKind setter's side effects
        // while the status view is still showing. BeginReinstall then regenerates the code after
        // leaving the status view.
        _requestKind = LicenseKind.PerpetualFixed;
        OnPropertyChanged(nameof(RequestKind));
        _seatCount = 1;
        _seatCountText = "1";
        OnPropertyChanged(nameof(SeatCount));
        OnPropertyChanged(nameof(SeatCountText));
        BeginReinstall();
    }

    /// <summary>Switches to the request form for a fresh license request.</summary>
    private void BeginReinstall()
    {
        // IsStatusView is cleared before RebuildRequestKinds and GenerateRequest, because
        // GenerateRequest does nothing in the status view.
        ClearActionNotice();
        _reinstallMode = true;
        ShowLicenseRequestSection = true;
        LicenseKey = string.Empty;
        ApplyMessage = string.Empty;
        IsStatusView = false;
        RebuildRequestKinds();
        GenerateRequest();
    }

    /// <summary>Opens the request form so the user can enter code/email and pay or purchase.</summary>
    private void BeginRequestLicenseKey()
    {
        // The same version check as BeginPurchase, since this path also leads to a new request.
        if (!AllowLicenseRequest(LicenseKind.PerpetualFixed))
        {
            return;
        }

        ClearActionNotice();
        BeginReinstall();
        ApplyMessage = "Choose a request type and enter your email. Paid licenses: pay with Stripe, then click SUBMIT. One free trial is allowed per computer. After it expires, a paid license is required.";
        // Set after the message so that the guidance text is not styled as an error.
        ApplySucceeded = true;
    }

    /// <summary>Whether the given license kind is offered for this application.</summary>
    private bool KindIsOffered(LicenseKind kind) => kind switch
    {
        LicenseKind.YearFixed => ShowYearLicense,
        LicenseKind.PerpetualFixed => ShowPerpetualLicense,
        LicenseKind.PerpetualPack => ShowPackLicense,
        _ => true
    };

    /// <summary>
    /// Keeps the current kind if it is offered and either the list is empty or the list contains
    /// it; otherwise it picks a replacement.
    /// </summary>
    private void EnsureOfferedKind()
    {
        if (KindIsOffered(_requestKind) && (RequestKinds.Count == 0 || RequestKinds.Contains(_requestKind)))
        {
            return;
        }

        // TrialSingle falls under the default arm of KindIsOffered and is always offered, so any
        // replacement lands on TrialSingle. For example, a YearSite selection is missing from the
        // rebuilt list and becomes TrialSingle here.
        foreach (var candidate in new[] { LicenseKind.TrialSingle, LicenseKind.YearFixed, LicenseKind.PerpetualFixed, LicenseKind.PerpetualPack, LicenseKind.PerpetualSite, LicenseKind.GeneralQuestion })
        {
            if (KindIsOffered(candidate))
            {
                // Going through the setter runs its full reset: seat count, discount, tax and a
                // regenerated code.
                RequestKind = candidate;
                return;
            }
        }
    }

    /// <summary>
    /// Fills RequestKinds for the current status. An active Year license gets a single upgrade
    /// option; every other case gets the full picker.
    /// </summary>
    private void RebuildRequestKinds()
    {
        LicenseKind? currentKind = _license.Status.Kind;
        RequestKinds.Clear();

        // A valid 1-year license is offered only the perpetual upgrade.
        if (!_reinstallMode && currentKind == LicenseKind.YearFixed &&
            _license.Status.AllowsAppUse && ShowPerpetualLicense)
        {
            ShowRequestKindPicker = false;
            RequestKinds.Add(LicenseKind.PerpetualFixed);
            if (_requestKind != LicenseKind.PerpetualFixed)
            {
                // The field is set directly, so this path regenerates no code. RefreshFromService
                // then builds one only if none exists.
                _requestKind = LicenseKind.PerpetualFixed;
                OnPropertyChanged(nameof(RequestKind));
            }

            NotifyPayState();
            return;
        }

        // In the full picker TrialSingle always comes first, then the paid kinds that LM enables.
        // The site and question kinds are always added.
        ShowRequestKindPicker = true;
        RequestKinds.Add(LicenseKind.TrialSingle);
        if (ShowYearLicense)
        {
            RequestKinds.Add(LicenseKind.YearFixed);
        }

        if (ShowPerpetualLicense)
        {
            RequestKinds.Add(LicenseKind.PerpetualFixed);
        }

        if (ShowPackLicense)
        {
            RequestKinds.Add(LicenseKind.PerpetualPack);
        }

        RequestKinds.Add(LicenseKind.PerpetualSite);
        RequestKinds.Add(LicenseKind.GeneralQuestion);
        // The kind is settled before the seat count is synced and the flags are raised, so that
        // they describe the final kind.
        EnsureOfferedKind();
        SyncSeatCountForKind();
        OnPropertyChanged(nameof(IsSeatCountEditable));
        OnPropertyChanged(nameof(ShowSeatCountField));
        OnPropertyChanged(nameof(ShowMessageField));
        OnPropertyChanged(nameof(IsSiteRequest));
        OnPropertyChanged(nameof(IsGeneralQuestion));
        OnPropertyChanged(nameof(SubmitButtonLabel));
        OnPropertyChanged(nameof(SubmitButtonToolTip));
        OnPropertyChanged(nameof(PayAndSubmitTitle));
        OnPropertyChanged(nameof(IsPaidSinglePc));
        OnPropertyChanged(nameof(ShowSubmitSection));
        OnPropertyChanged(nameof(ShowSubmitHeading));
        OnPropertyChanged(nameof(SubmitHelpText));
        OnPropertyChanged(nameof(RequestTypeDescription));
        OnPropertyChanged(nameof(Cost));
        OnPropertyChanged(nameof(CostDisplay));
        OnPropertyChanged(nameof(IsTrialKindSelected));
        OnPropertyChanged(nameof(IsYearKindSelected));
        OnPropertyChanged(nameof(IsPerpetualKindSelected));
        OnPropertyChanged(nameof(IsSiteKindSelected));
        OnPropertyChanged(nameof(IsGeneralQuestionSelected));
        NotifyPayState();
    }

    /// <summary>Refreshes the payment-related bindings.</summary>
    private void NotifyPayState()
    {
        OnPropertyChanged(nameof(CanPayWithStripe));
        OnPropertyChanged(nameof(ShowPaySection));
        OnPropertyChanged(nameof(ShowPriceSummary));
        OnPropertyChanged(nameof(ShowDiscountEntry));
        OnPropertyChanged(nameof(StripeButtonLabel));
        PayWithStripeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// This does nothing in the status view, which is why callers that leave that view clear
    /// IsStatusView first.
    /// </summary>
    private void GenerateRequest()
    {
        if (IsStatusView)
        {
            return;
        }

        // The code embeds the kind, seat count, email and a snapshot of the whole form. It is
        // rebuilt after every change that should show up in it.
        RequestCode = _license.CreateRequestCode(RequestKind, SeatCount, CustomerEmail, BuildCustomerInfo());
    }

    private void UpdateMailto()
    {
        // Without a code there is no link; SupportMailtoUri then builds one from the codec.
        if (string.IsNullOrWhiteSpace(RequestCode))
        {
            MailtoUri = string.Empty;
            return;
        }

        // Single-PC request emails use the fixed DALRIRIO request body
        if (!RequestKind.IsSiteLicense() && !RequestKind.IsGeneralQuestion())
        {
            MailtoUri = LicenseCodec.BuildMailtoUri(ApplicationName, RequestKind, RequestCode, _license.ApplicationVersion, SeatCount);
            return;
        }

        // Uses "Full Name <email>" when a name is present, otherwise just the trimmed email.
        string who = string.IsNullOrWhiteSpace(FullName)
            ? CustomerEmail.Trim()
            : FullName.Trim() + " <" + CustomerEmail.Trim() + ">";
        string subject = RequestKind.IsGeneralQuestion()
            ? "General question (" + ApplicationName + ") from " + who
            : "Site license (" + ApplicationName + ") from " + who;
        // CRLF line breaks, so that mail clients keep the layout. A blank message shows as
        // "(none)".
        string body =
            $"Application: {ApplicationName}\r\n" +
            $"Application version: {_license.ApplicationVersion}\r\n" +
            $"License type: {LicenseCodec.FormatRequestKindLabel(RequestKind)}\r\n" +
            $"Seat count: {SeatCount}\r\n" +
            $"Message: {(string.IsNullOrWhiteSpace(SiteMessage) ? "(none)" : SiteMessage.Trim())}\r\n\r\n" +
            $"Full name: {FullName}\r\n" +
            $"Email: {CustomerEmail}\r\n" +
            $"Address: {Address}\r\n" +
            $"City: {City}\r\n" +
            $"State: {State}\r\n" +
            $"ZIP: {Zip}\r\n" +
            $"Country: {Country}\r\n\r\n" +
            $"License request code:\r\n{RequestCode}";
        // Both parts are percent-encoded, so spaces become %20 and CRLF becomes %0D%0A, and
        // neither can break the mailto query.
        MailtoUri =
            $"mailto:support@ridgeline.example?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
    }

    /// <summary>
    /// The checks run in order: email, complete form, published version, covering discount, seat
    /// count, question text. The first failure sets the message and stops before any wait window
    /// opens.
    /// </summary>
    private async Task SubmitRequestAsync()
    {
        if (!IsCustomerEmailValid)
        {
            ApplyMessage = "Enter a valid email address.";
            ApplySucceeded = false;
            return;
        }

        if (!CanSubmitRequest)
        {
            ApplyMessage = "Complete all user information fields before submitting.";
            ApplySucceeded = false;
            return;
        }

        if (!AllowLicenseRequest(RequestKind))
        {
            return;
        }

        // A discount that covers the full price issues the license without payment.
        if (DiscountCoversPrice)
        {
            // A covering discount takes the checkout path that issues the key directly, with no
            // Stripe step.
            await SubmitCoveredRequestAsync();
            return;
        }

        GenerateRequest();
        // The code is rebuilt before this check. A site request with 0 or 1 seats reports
        // SeatCountMessage instead of sending.
        if (RequestKind.IsSiteLicense() && SeatCount < 2)
        {
            ApplySucceeded = false;
            ApplyMessage = SeatCountMessage;
            return;
        }

        // A general question with no text is not sent.
        if (RequestKind.IsGeneralQuestion() && string.IsNullOrWhiteSpace(SiteMessage))
        {
            ApplySucceeded = false;
            ApplyMessage = "Enter your question before submitting.";
            return;
        }

        string waitMessage = RequestKind.IsGeneralQuestion()
            ? "Please wait while your question is submitted."
            : RequestKind.IsSiteLicense()
                ? "Please wait while your sales request is submitted."
                : "Please wait while your license request is submitted.";
        // Yielding at render priority lets the wait window appear before the submit work starts.
        PleaseWaitWindow wait = PleaseWaitWindow.Open(waitMessage);
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
        // Site and question requests are sent once, with the trimmed message or null, and report a
        // generic success or failure text instead of LM's message.
        if (RequestKind.IsGeneralQuestion() || RequestKind.IsSiteLicense())
        {
            ApplyMessage = "Sending your request…";
            ApplySucceeded = true;
            LicenseSubmitResult generalResult = await Task.Run(() => _license.SubmitCurrentRequest(
                RequestKind,
                SeatCount,
                BuildCustomerInfo(),
                string.IsNullOrWhiteSpace(SiteMessage) ? null : SiteMessage.Trim()));

            if (IsTestKeyDenial(generalResult.Code))
            {
                NoteTestKeyDenial();
                return;
            }

            ApplySucceeded = generalResult.Ok;
            ApplyMessage = generalResult.Ok
                ? "Thank you for reaching out. We have received your request, and a member of our team will follow up with you shortly."
                : "Unable to submit request, please email instead at support@ridgeline.example";
            return;
        }

        // Single-PC requests go through SubmitWithRetryAsync, which retries once on "unreachable".
        ApplyMessage = "Submitting encrypted request to Ridgeline Software…";
        ApplySucceeded = true;

        LicenseSubmitResult result = await SubmitWithRetryAsync();
        if (IsTestKeyDenial(result.Code))
        {
            NoteTestKeyDenial();
            return;
        }

        ApplySucceeded = result.Ok;
        ApplyMessage = result.Message;
        // The wait window is dismissed first, so the modal notice is not hidden behind it. The
        // message is then set to match the notice.
        if (string.Equals(result.Code, "unreachable", StringComparison.OrdinalIgnoreCase))
        {
            await wait.DismissAsync();
            AppNoticeWindow.Show(
                "Internet required",
                "Connect to the internet to proceed, then click the key to activate.");
            ApplySucceeded = false;
            ApplyMessage = "Connect to the internet to proceed, then click the key to activate.";
            return;
        }

        // Maintenance handling differs for trials, which may get a grace session; see
        // HandleMaintenanceDuringSignup.
        if (result.Maintenance)
        {
            await wait.DismissAsync();
            HandleMaintenanceDuringSignup();
            return;
        }

        if (result.SeatsExceeded)
        {
            ApplyMessage = string.IsNullOrWhiteSpace(result.Message)
                ? "All seats for this site license are already in use."
                : result.Message;
            ApplySucceeded = false;
            return;
        }

        if (string.Equals(result.Code, "update_required", StringComparison.OrdinalIgnoreCase))
        {
            NoteUpdateRequired(result.Message);
            return;
        }

        // A trial that needs review is shown as an error. Reinstall mode keeps the request form up
        // through the refresh, so the user can choose a paid kind.
        if (result.TrialRequiresReview)
        {
            ApplySucceeded = false;
            ApplyMessageIsError = true;
            ApplyMessage = string.IsNullOrWhiteSpace(result.Message)
                ? "The trial period is over. A paid license is required to use this application."
                : result.Message;
            _reinstallMode = true;
            _onChanged?.Invoke();
            RefreshFromService();
            return;
        }

        // A returned key is placed in the key box, the reinstall flag is cleared and the view
        // refreshed, so the status view shows the new license.
        if (result.Ok && !string.IsNullOrWhiteSpace(result.LicenseKey))
        {
            LicenseKey = result.LicenseKey;
            ApplySucceeded = true;
            ApplyMessage = "License key received and applied.";
            _reinstallMode = false;
            _onChanged?.Invoke();
            RefreshFromService();
            return;
        }

        // Success without a key means the key arrives later by email. The instruction tells the
        // user to paste it and click APPLY.
        if (result.Ok)
        {
            ApplyMessage = "Request submitted. When your key arrives by email, paste it below and click APPLY.";
        }

        // Re-queried because the request state may have changed during the await.
        SubmitRequestCommand.RaiseCanExecuteChanged();
        }
        finally
        {
            await wait.DismissAsync();
        }
    }

    /// <summary>
    /// Any clipboard failure is shown in the message area instead of being thrown.
    /// </summary>
    private void CopyRequestCode()
    {
        try
        {
            Clipboard.SetText(RequestCode);
            ApplyMessage = "Request code copied. Next make payment.";
            ApplySucceeded = true;
        }
        catch (Exception ex)
        {
            ApplyMessage = "Could not copy to clipboard: " + ex.Message;
            ApplySucceeded = false;
        }
    }

    /// <summary>
    /// Retries only on the "unreachable" code, once, after 800 ms. Any other result, success or
    /// failure, is returned as is.
    /// </summary>
    private async Task<LicenseSubmitResult> SubmitWithRetryAsync()
    {
        LicenseSubmitResult result = await Task.Run(() => _license.SubmitCurrentRequest(RequestKind, SeatCount, BuildCustomerInfo()));

        if (!string.Equals(result.Code, "unreachable", StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        await Task.Delay(800);
        return await Task.Run(() => _license.SubmitCurrentRequest(RequestKind, SeatCount, BuildCustomerInfo()));
    }

    /// <summary>LM's reply code for a denied test key.</summary>
    private static bool IsTestKeyDenial(string? code) =>
        string.Equals(code, "test_key", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A status that allows use but whose payload is already past expiry counts as invalid. Only
    /// the listed kinds count as valid.
    /// </summary>
    private bool HasValidTrialOrLicense()
    {
        LicenseStatusInfo status = _license.Status;
        if (!status.AllowsAppUse || status.Payload?.IsExpired(DateTimeOffset.UtcNow) == true)
        {
            return false;
        }

        return status.Kind is LicenseKind.TrialNone or LicenseKind.TrialSingle or LicenseKind.YearSite or LicenseKind.PerpetualSite or LicenseKind.YearFixed or LicenseKind.PerpetualFixed or LicenseKind.PerpetualPack;
    }

    /// <summary>Blocks issuing a new trial/license request while a newer build is published in LM for this app.</summary>
    private bool AllowLicenseRequest(LicenseKind kind)
    {
        // General questions and computers that already hold a valid license skip the
        // published-version lookup.
        if (kind.IsGeneralQuestion() || HasValidTrialOrLicense())
        {
            return true;
        }

        PublishedApplication? published = null;
        try
        {
            // A failed lookup is treated the same as no published application, so the request is
            // allowed.
            published = LicenseManagerClient.FindPublishedApplication(_license.ApplicationName);
        }
        catch
        {
            published = null;
        }

        // Blocks the request only when the version comparison reports this build as older than the
        // published one.
        if (published is not null && LicenseContacts.IsOlderVersion(_license.ApplicationVersion, published.Version))
        {
            NoteUpdateRequired(LicenseContacts.UpdateRequiredMessage(ApplicationTitle));
            return false;
        }

        return true;
    }

    /// <summary>Shows LM's own update-required wording where available and falls back to the branded wording.</summary>
    private void NoteUpdateRequired(string? message)
    {
        // If LM's message matches the generic text built from the application name, the branded
        // text replaces it. A blank message also falls back to the branded text.
        string genericMessage = LicenseContacts.UpdateRequiredMessage(_license.ApplicationName);
        string brandedMessage = LicenseContacts.UpdateRequiredMessage(ApplicationTitle);
        string resolved = string.IsNullOrWhiteSpace(message) ? brandedMessage : message.Trim();
        if (string.Equals(resolved, genericMessage, StringComparison.Ordinal))
        {
            resolved = brandedMessage;
        }

        // A lookup failure or a missing installer leaves the URL empty, and the download link
        // stays hidden.
        string updateUrl = string.Empty;
        try
        {
            updateUrl = LicenseManagerClient.InstallerUrl(
                LicenseManagerClient.FindPublishedApplication(_license.ApplicationName)?.Installer) ?? string.Empty;
        }
        catch
        {
            updateUrl = string.Empty;
        }

        // Set before the guard, because the ApplySucceeded setter does not touch the download
        // link.
        ApplySucceeded = false;
        _keepUpdateDownload = true;
        try
        {
            // The message is set while the guard is up, so the URL and flag set next are not wiped
            // by the ApplyMessage setter.
            ApplyMessage = resolved;
            UpdateDownloadUrl = updateUrl;
            ShowUpdateDownload = !string.IsNullOrWhiteSpace(updateUrl);
        }
        finally
        {
            _keepUpdateDownload = false;
        }

        // A modal notice repeats the message, titled with the branded name.
        AppNoticeWindow.Show(ApplicationTitle, resolved);
    }

    /// <summary>Blocks this build's unmatched test key after LM denied it.</summary>
    private void NoteTestKeyDenial()
    {
        // The key is blocked first, so RefreshFromService takes its test-key branch. The message
        // is then set explicitly, since that branch only fills an empty message.
        _license.BlockUnmatchedTestKey();
        RefreshFromService();
        ApplySucceeded = false;
        ApplyMessage = "Unable to process LM request, contact support@ridgeline.example";
        TestLmNotice.Show();
    }
    /// <summary>
    /// Stops the flow only for maintenance. A probe that throws or reports LM unreachable returns
    /// true, and the checkout call that follows reports its own result.
    /// </summary>
    private bool ConfirmCanReachLicenseManager(LicenseKind kind)
    {
        LmProbeResult probe;
        try
        {
            probe = LicenseManagerClient.Probe();
        }
        catch
        {
            return true;
        }

        if (!probe.Reachable)
        {
            return true;
        }

        if (probe.Maintenance)
        {
            // Trial kinds go through maintenance grace handling; other kinds get a notice and an
            // error message.
            if (kind is LicenseKind.TrialSingle or LicenseKind.TrialNone)
            {
                HandleMaintenanceDuringSignup();
                return false;
            }

            AppNoticeWindow.Show(
                "License Manager unavailable",
                "The License Manager server is currently unavailable for routine maintenance. Please try again later or contact DALRIRIO.");
            ApplySucceeded = false;
            ApplyMessage = "The License Manager server is currently unavailable for routine maintenance. Please try again later or contact DALRIRIO.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A trial may be granted a grace session, while the trial is fetched in the background. Any
    /// other kind, or a trial refused grace, gets a message to try later.
    /// </summary>
    private void HandleMaintenanceDuringSignup()
    {
        if (RequestKind is LicenseKind.TrialSingle or LicenseKind.TrialNone)
        {
            if (_license.TryBeginTrialMaintenanceGrace())
            {
                // The background retry gets the kind, seat count and form snapshot. Reinstall mode
                // keeps the request form up through the refresh.
                _license.StartAcquisitionRetry(RequestKind, SeatCount, BuildCustomerInfo());
                _reinstallMode = true;
                ApplySucceeded = true;
                ApplyMessage = "License Manager is in maintenance. You may use this session while we obtain your trial in the background.";
                _onChanged?.Invoke();
                RefreshFromService();
                return;
            }

            ApplySucceeded = false;
            ApplyMessageIsError = true;
            ApplyMessage = "License Manager is in maintenance. Please try your license request at another time.";
            return;
        }

        AppNoticeWindow.Show(
            "License Manager unavailable",
            "The License Manager server is currently unavailable for routine maintenance. Please try again later or contact DALRIRIO.");
        ApplySucceeded = false;
        ApplyMessage = "The License Manager server is currently unavailable for routine maintenance. Please try again later or contact DALRIRIO.";
    }

    /// <summary>
    /// The checks run in order: email, payment readiness, probe, published version. The wait window
    /// opens only after all of them pass.
    /// </summary>
    private async Task PayWithStripeAsync()
    {
        if (!IsCustomerEmailValid)
        {
            ApplyMessage = "Enter a valid email address.";
            ApplySucceeded = false;
            return;
        }

        if (!CanPayWithStripe)
        {
            ApplyMessage = "Complete user information before paying with Stripe.";
            ApplySucceeded = false;
            return;
        }

        if (!ConfirmCanReachLicenseManager(RequestKind))
        {
            return;
        }

        if (!AllowLicenseRequest(RequestKind))
        {
            return;
        }

        // The wait window stays up, with a cancel option, until Stripe answers.
        PleaseWaitWindow wait = PleaseWaitWindow.Open("Please wait while your payment is confirmed.");
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            await PayWithStripeCoreAsync(wait);
        }
        finally
        {
            await wait.DismissAsync();

            // Bring the license window back in front of the browser, whatever the outcome.
            BringLicenseWindowForward();
        }
    }

    /// <summary>
    /// Creates a checkout. That either returns a key to install at once, or returns a URL that is
    /// opened in the browser and then polled until a key arrives, the user cancels, or the time
    /// runs out.
    /// </summary>
    private async Task PayWithStripeCoreAsync(PleaseWaitWindow wait)
    {
        // Rebuilt so that the checkout carries a code for the current form.
        GenerateRequest();
        LicenseCheckoutResult checkout = LicenseManagerClient.CreateCheckout(
            RequestKind,
            CustomerEmail.Trim(),
            RequestCode,
            DiscountCode.Trim());
        if (IsTestKeyDenial(checkout.Code))
        {
            NoteTestKeyDenial();
            return;
        }

        if (string.Equals(checkout.Code, "update_required", StringComparison.OrdinalIgnoreCase))
        {
            NoteUpdateRequired(checkout.Message);
            return;
        }

        // A checkout without a request id cannot be polled, so it counts as unavailable.
        if (!checkout.Ok || string.IsNullOrWhiteSpace(checkout.RequestId))
        {
            ApplyMessage = string.IsNullOrWhiteSpace(checkout.Message)
                ? "Stripe checkout is not available."
                : checkout.Message;
            ApplySucceeded = false;
            return;
        }

        // LM may issue a key without payment, for example on a "discount_paid" code. That key is
        // installed directly and the browser is never opened.
        if (!string.IsNullOrWhiteSpace(checkout.LicenseKey))
        {
            if (!_license.ReplaceWithIssuedLicense(checkout.LicenseKey, out var verifyFailure))
            {
                ApplySucceeded = false;
                ApplyMessage = verifyFailure;
                BringLicenseWindowForward();
                return;
            }

            _license.CheckOnKeyClick();
            _reinstallMode = false;
            _onChanged?.Invoke();
            RefreshFromService();
            BringLicenseWindowForward();
            ApplySucceeded = _license.Status.AllowsAppUse;
            // The wording depends on the reply code. Any other code that comes with an immediate
            // key gets the Site 10-Pack wording.
            ApplyMessage = _license.Status.AllowsAppUse
                ? string.Equals(checkout.Code, "discount_paid", StringComparison.OrdinalIgnoreCase)
                    ? "Discount code covered the full price. Your license is applied."
                    : "This computer joined the Site 10-Pack."
                : verifyFailure;
            return;
        }

        // Without a URL there is no payment page to open.
        if (string.IsNullOrWhiteSpace(checkout.Url))
        {
            ApplyMessage = string.IsNullOrWhiteSpace(checkout.Message)
                ? "Stripe checkout is not available."
                : checkout.Message;
            ApplySucceeded = false;
            return;
        }

        // On a launch failure, TryStartPaymentWindow has already set the message.
        if (!TryStartPaymentWindow(checkout.Url!, out var paymentWindow, out var profileMarker))
        {
            ApplySucceeded = false;
            return;
        }

        ApplySucceeded = true;
        ApplyMessage = "Complete payment in your browser. This window will apply the license when Stripe confirms it.";

        string requestId = checkout.RequestId!;
        const int maxAttempts = 720; // about 6 minutes at 500 ms
        bool sawBrowser = false;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            // The value from the previous round is kept, so a closed window counts only after the
            // browser was seen open in an earlier poll. A browser that is slow to start is not
            // taken as closed.
            bool hadSeenBrowser = sawBrowser;
            bool browserOpen = await Task.Run(() => ProfileBrowserIsOpen(profileMarker, paymentWindow));
            if (browserOpen)
            {
                sawBrowser = true;
            }

            // A closed payment window or a cancel in the wait window ends the payment attempt.
            if (wait.CancelRequested || (hadSeenBrowser && !browserOpen))
            {
                ClosePaymentBrowsers(profileMarker, paymentWindow);
                ApplySucceeded = false;
                ApplyMessage = "Payment was not confirmed or canceled.";
                return;
            }

            // The status is queried on even attempts only, which is once a second or at most 360
            // calls over the full wait.
            if (attempt % 2 == 0)
            {
                LicenseCheckoutStatus status = await Task.Run(() => LicenseManagerClient.GetCheckoutStatus(requestId));
                if (status.Cancelled)
                {
                    ClosePaymentBrowsers(profileMarker, paymentWindow);
                    ApplySucceeded = false;
                    ApplyMessage = "Payment was not confirmed or canceled.";
                    return;
                }

                if (status.Ok && !string.IsNullOrWhiteSpace(status.LicenseKey))
                {
                    // The browser is closed before the license is installed, so the window does
                    // not stay open whatever the install result.
                    ClosePaymentBrowsers(profileMarker, paymentWindow);
                    if (!_license.ReplaceWithIssuedLicense(status.LicenseKey!, out var finalizeFailure))
                    {
                        ApplySucceeded = false;
                        ApplyMessage = finalizeFailure;
                        BringLicenseWindowForward();
                        return;
                    }

                    _license.CheckOnKeyClick();
                    _reinstallMode = false;
                    _onChanged?.Invoke();
                    RefreshFromService();
                    BringLicenseWindowForward();
                    ApplySucceeded = _license.Status.AllowsAppUse;
                    ApplyMessage = _license.Status.AllowsAppUse
                        ? "Payment received. This computer is now licensed."
                        : finalizeFailure;
                    return;
                }
            }
        }

        // All attempts ran out without a key, cancel or closed window.
        ApplySucceeded = false;
        ApplyMessage = "Payment was not confirmed. If you paid, click the license check after a minute.";
    }

    /// <summary>Opens the payment page in its own browser profile, so closing that window can only ever take this
    /// app's own payment instance with it, never one the customer has open for something else. Falls back to the
    /// default browser when neither Edge nor Chrome is installed at a known location.</summary>
    private bool TryStartPaymentWindow(string url, out Process? paymentWindow, out string? profileMarker)
    {
        // Both out values stay null on the default-browser path. ProfileBrowserIsOpen then always
        // reports open, and ClosePaymentBrowsers has nothing to close.
        paymentWindow = null;
        profileMarker = null;
        string? browserPath = PaymentBrowserPath();
        if (browserPath is null)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                ApplyMessage = "Could not open Stripe: " + ex.Message;
                return false;
            }
        }

        // "N" formatting gives 32 hex digits with no dashes, so the marker fits both a folder name
        // and a command-line search. This profile folder is how FindProfileProcesses tells this
        // payment browser apart from others.
        profileMarker = "dalririo-retirement-pay-" + Guid.NewGuid().ToString("N");
        string profileDir = Path.Combine(Path.GetTempPath(), profileMarker);
        Directory.CreateDirectory(profileDir);
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = browserPath,
                // --app has no address bar or tabs, so Stripe's own close button is the way out of this window.
                // Each argument is passed whole, so a quote in the checkout URL can't add arguments of its own.
                ArgumentList = { $"--user-data-dir={profileDir}", "--new-window", $"--app={url}" },
                UseShellExecute = false
            };
            paymentWindow = Process.Start(startInfo);
            // Process.Start can return null without throwing, which counts as failure here.
            return paymentWindow is not null;
        }
        catch (Exception ex)
        {
            ApplyMessage = "Could not open Stripe: " + ex.Message;
            return false;
        }
    }

    private static bool ProfileBrowserIsOpen(string? marker, Process? started)
    {
        if (string.IsNullOrEmpty(marker))
        {
            // No dedicated profile to watch when the default browser was used, so it is treated as open.
            return true;
        }

        // Any browser process whose command line carries the marker counts as open.
        foreach (Process browser in FindProfileProcesses(marker))
        {
            browser.Dispose();
            return true;
        }

        try
        {
            // Fallback when no marker match is found: the launched process counts as open only
            // while it runs and has a main window.
            return started is not null && !started.HasExited && started.MainWindowHandle != IntPtr.Zero;
        }
        catch
        {
            // The process could not be queried; treat the window as closed.
            return false;
        }
    }

    private static void ClosePaymentBrowsers(string? profileMarker, Process? started)
    {
        // Every matched main process is killed along with its child processes; then the launched
        // process itself is closed.
        if (!string.IsNullOrEmpty(profileMarker))
        {
            foreach (Process browser in FindProfileProcesses(profileMarker))
            {
                try
                {
                    if (!browser.HasExited)
                    {
                        browser.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                    // Already gone, or not ours to touch; either way there is nothing left to do here.
                }
                finally
                {
                    browser.Dispose();
                }
            }
        }

        ClosePaymentWindow(started);
    }

    /// <summary>
    /// Queries WMI for the browser processes and keeps those whose command line contains the
    /// marker, compared without regard to case. An empty list means none were found or WMI could
    /// not be queried.
    /// </summary>
    private static List<Process> FindProfileProcesses(string marker)
    {
        var matches = new List<Process>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe' OR Name = 'chrome.exe'");
            using ManagementObjectCollection found = searcher.Get();
            foreach (ManagementObject row in found)
            {
                using (row)
                {
                    // A process whose command line WMI does not return gets an empty string, so it
                    // is skipped.
                    string commandLine = row["CommandLine"]?.ToString() ?? string.Empty;

                    // Helper processes carry --type= along with the same --user-data-dir; only main browser processes are kept.
                    if (commandLine.Contains("--type=", StringComparison.OrdinalIgnoreCase)
                        || commandLine.IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    try
                    {
                        // WMI reports the id as an unsigned integer; it is converted to int for
                        // GetProcessById.
                        matches.Add(Process.GetProcessById(Convert.ToInt32(row["ProcessId"])));
                    }
                    catch (ArgumentException)
                    {
                        // Exited between enumerating and fetching it.
                    }
                }
            }
        }
        catch
        {
            // WMI unavailable; callers fall back to the launched process handle instead of failing the payment.
        }

        return matches;
    }

    /// <summary>
    /// Asks the window to close first, then kills the process tree if it has not exited within 1.5
    /// seconds.
    /// </summary>
    private static void ClosePaymentWindow(Process? paymentWindow)
    {
        if (paymentWindow is null)
        {
            return;
        }

        try
        {
            if (!paymentWindow.HasExited)
            {
                paymentWindow.CloseMainWindow();
                if (!paymentWindow.WaitForExit(1500))
                {
                    paymentWindow.Kill(entireProcessTree: true);
                }
            }
        }
        catch
        {
            // Window may already be closed by the customer.
        }
    }

    /// <summary>Edge or Chrome, whichever is installed, looked up where each installer always puts it.</summary>
    private static string? PaymentBrowserPath()
    {
        // Checks four fixed install paths in order: the two Edge paths, then the two Chrome paths.
        // It returns the first that exists, or null so that the caller opens the URL with the
        // default browser.
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string[] candidates =
        {
            Path.Combine(programFilesX86, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(programFiles, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe"),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Payment leaves this process foregrounded on whichever browser it started, which pushes the license
    /// window behind that browser even though the license window's own Z-order never changed; put it back in front.</summary>
    private static void BringLicenseWindowForward()
    {
        // Uses the first open LicenseWindow; with none open nothing happens.
        if (Application.Current?.Windows.OfType<LicenseWindow>().FirstOrDefault() is { } window)
        {
            window.BringToFront();
        }
    }
    /// <summary>
    /// Yielding at render priority lets the wait window paint before the synchronous ApplyLicense
    /// runs on the UI thread.
    /// </summary>
    private async Task ApplyLicenseAsync()
    {
        PleaseWaitWindow wait = PleaseWaitWindow.Open("Please wait while your license is applied.");
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            ApplyLicense();
        }
        finally
        {
            await wait.DismissAsync();
        }
    }

    private void ApplyLicense()
    {
        // The service both checks and stores the key, and returns a message for either outcome.
        ApplySucceeded = _license.TryApplyLicenseKey(LicenseKey, out string message);
        ApplyMessage = message;
        // Only a successful apply leaves reinstall mode and tells the host. The refresh below runs
        // either way.
        if (ApplySucceeded)
        {
            _reinstallMode = false;
            _onChanged?.Invoke();
        }

        RefreshFromService();
        // An applied key that allows use replaces the service message with its status caption, for
        // example "Perpetual License — you can continue."
        if (ApplySucceeded && _license.Status.AllowsAppUse)
        {
            ApplyMessage = _license.Status.Caption + " — you can continue.";
        }
    }
}
