// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>A refund's state and the gateway's reference to poll it by.</summary>
public sealed record PaymentRefundResult(PaymentRefundState State, string GatewayReference)
{
    /// <summary>A refund that was paid back.</summary>
    public static PaymentRefundResult Completed(string gatewayReference) => new(PaymentRefundState.Completed, gatewayReference);

    /// <summary>A refund still under way.</summary>
    public static PaymentRefundResult Pending(string gatewayReference) => new(PaymentRefundState.Pending, gatewayReference);

    /// <summary>A refund that was not paid back.</summary>
    public static PaymentRefundResult Failed(string gatewayReference) => new(PaymentRefundState.Failed, gatewayReference);
}
