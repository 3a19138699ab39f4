// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>A gateway that settles a payment when the payer comes back from its page.</summary>
public interface IPaymentReturnPlugin
{
    /// <summary>Reads the payment's state when the payer returns, given the return's parameters.</summary>
    Task<GatewayPaymentStatus> CompleteAsync(
        string gatewayOrderId, IReadOnlyDictionary<string, string> returnParameters, CancellationToken ct);
}
