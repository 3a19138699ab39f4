// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>One charge of a saved method, with the key that makes it happen once.</summary>
public sealed record StoredChargeInstruction
{
    /// <summary>The gateway's customer reference.</summary>
    public required string CustomerRef { get; init; }

    /// <summary>The saved method to charge.</summary>
    public required string MethodRef { get; init; }

    /// <summary>The sum, in minor units.</summary>
    public required long AmountMinor { get; init; }

    /// <summary>The ISO 4217 numeric code of the currency.</summary>
    public required string Currency { get; init; }

    /// <summary>The invoice the charge pays.</summary>
    public required string InvoiceReference { get; init; }

    /// <summary>The panel's key of this charge; a repeat with the same key is the same charge.</summary>
    public required string IdempotencyKey { get; init; }

    /// <summary>Where the payer comes back to after authenticating, if asked to.</summary>
    public string? ReturnUrl { get; init; }
}
