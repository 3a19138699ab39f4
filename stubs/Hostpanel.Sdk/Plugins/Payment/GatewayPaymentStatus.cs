// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>A payment's state at the gateway, with what was taken when it is paid.</summary>
public sealed record GatewayPaymentStatus
{
    /// <summary>Holds the state and, where known, the gateway's payment id, raw status, amount and numeric currency.</summary>
    public GatewayPaymentStatus(
        GatewayPaymentState state,
        string? gatewayPaymentId = null,
        string? rawStatus = null,
        long? amountMinor = null,
        string? currency = null)
    {
        State = state;
        GatewayPaymentId = gatewayPaymentId;
        RawStatus = rawStatus;
        AmountMinor = amountMinor;
        Currency = currency;
    }

    /// <summary>The payment's state.</summary>
    public GatewayPaymentState State { get; }

    /// <summary>The gateway's id of the payment taken.</summary>
    public string? GatewayPaymentId { get; }

    /// <summary>The gateway's own words for the state.</summary>
    public string? RawStatus { get; }

    /// <summary>The sum taken, in minor units.</summary>
    public long? AmountMinor { get; }

    /// <summary>The ISO 4217 numeric code of the sum taken.</summary>
    public string? Currency { get; }

    /// <summary>Why the last attempt failed, when the gateway says.</summary>
    public PaymentFailureReason? FailureReason { get; init; }
}
