// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>A gateway that can cancel a payment that is not paid.</summary>
public interface IPaymentCancelPlugin
{
    /// <summary>Cancels the payment, or says why it cannot.</summary>
    Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct);
}
