namespace DALRIRIO.Licensing;

/// <summary>The kinds of licence that the window requests and the service checks.</summary>
public enum LicenseKind
{
    /// <summary>The automatic trial that only License Manager issues ("7-day Trial").</summary>
    TrialNone,
    /// <summary>The free single-PC trial that a user requests.</summary>
    TrialSingle,
    YearFixed,
    PerpetualFixed,
    /// <summary>One key for ten computers.</summary>
    PerpetualPack,
    YearSite,
    PerpetualSite,
    GeneralQuestion,
    /// <summary>A trial status that holds no key, such as a maintenance grace or a trial that is over.</summary>
    PlaceholderTrial,

    // The service names three kinds differently from the window; each is the same value.
    Trial = TrialNone,
    OneYear = YearFixed,
    Perpetual = PerpetualFixed,
}

public static class LicenseKindExtensions
{
    /// <summary>Site kinds, whose seat count the requester sets.</summary>
    public static bool IsSiteLicense(this LicenseKind kind) =>
        kind is LicenseKind.YearSite or LicenseKind.PerpetualSite;

    /// <summary>Keys shared by several computers, each seat checked with License Manager.</summary>
    public static bool IsSeatedLicense(this LicenseKind kind) =>
        kind.IsSiteLicense() || kind == LicenseKind.PerpetualPack;

    public static bool IsGeneralQuestion(this LicenseKind kind) => kind == LicenseKind.GeneralQuestion;
}

/// <summary>What the window shows for a status.</summary>
public enum LicenseUiKind
{
    NoLicense,
    Licensed,
    Trial,
    LicenseOver,
    Lock,

    // The service sets a running trial under this name; the window reads it as Trial.
    TrialRunning = Trial,
}
