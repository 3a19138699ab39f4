// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>A gateway whose refunds are keyed by the panel's refund id and can be polled.</summary>
public interface IPaymentRefundStatePlugin
{
    /// <summary>Refunds as instructed and returns the gateway's refund id.</summary>
    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);

    /// <summary>Refunds as instructed and returns the refund's state.</summary>
    Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct);

    /// <summary>Reads the state of a refund the gateway took.</summary>
    Task<PaymentRefundResult> GetRefundStateAsync(
        RefundInstruction instruction, string gatewayReference, CancellationToken ct);
}
