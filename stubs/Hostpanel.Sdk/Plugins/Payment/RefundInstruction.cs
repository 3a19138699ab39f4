// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>One refund the panel asks for against a paid payment.</summary>
public sealed record RefundInstruction
{
    /// <summary>The panel's own id of this refund; a repeat with the same id is the same refund.</summary>
    public required string RefundId { get; init; }

    /// <summary>The gateway order id of the payment.</summary>
    public required string GatewayOrderId { get; init; }

    /// <summary>The gateway's payment id recorded when it was paid.</summary>
    public string? TransactionId { get; init; }

    /// <summary>The sum to pay back, in minor units.</summary>
    public required long AmountMinor { get; init; }

    /// <summary>The ISO 4217 numeric code of the payment's currency.</summary>
    public string? Currency { get; init; }
}
