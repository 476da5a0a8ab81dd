namespace DALRIRIO.Licensing;

/// <summary>The licence state that the service holds and the window shows.</summary>
public sealed class LicenseStatusInfo
{
    public LicenseUiKind UiKind { get; init; }
    public LicenseKind? Kind { get; init; }
    public string Caption { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public bool IsKeyGreen { get; init; }
    public bool AllowsAppUse { get; init; }
    public LicensePayload? Payload { get; init; }
    public TimeSpan? Remaining { get; init; }
}

/// <summary>The signed contents of a licence key.</summary>
public sealed class LicensePayload
{
    public LicenseKind Kind { get; init; }
    /// <summary>The machine the key is bound to; empty on a seated key shared by several computers.</summary>
    public string? MachineId { get; init; }
    public string? ApplicationName { get; init; }
    public int SeatCount { get; init; }
    public DateTimeOffset IssuedUtc { get; init; }
    /// <summary>Null for a key that never expires.</summary>
    public DateTimeOffset? ExpiresUtc { get; init; }
    public DateTimeOffset? FirstInstalledUtc { get; init; }

    public bool IsExpired(DateTimeOffset now) => ExpiresUtc is { } expires && now >= expires;

    /// <summary>Time left until expiry, never negative; null for a key that never expires.</summary>
    public TimeSpan? Remaining(DateTimeOffset now) =>
        ExpiresUtc is { } expires ? (expires > now ? expires - now : TimeSpan.Zero) : null;
}

/// <summary>The requester's details that a request code and License Manager calls carry.</summary>
public sealed class LicenseCustomerInfo
{
    public string Email { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public string Zip { get; init; } = string.Empty;
    public string Country { get; init; } = string.Empty;
    public decimal Cost { get; init; }
    public decimal Tax { get; init; }
    public decimal Total { get; init; }
    public decimal TaxRate { get; init; }
}
