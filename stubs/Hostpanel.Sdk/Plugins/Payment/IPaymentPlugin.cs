// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>A gateway that takes payments for invoices.</summary>
public interface IPaymentPlugin
{
    /// <summary>The ISO 4217 numeric code of the gateway's currency.</summary>
    string CurrencyCode { get; }

    /// <summary>Whether the gateway takes payments in the currency of this numeric code.</summary>
    bool AcceptsCurrency(string currencyNumeric);

    /// <summary>Opens a payment and returns the page the payer is sent to.</summary>
    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    /// <summary>Reads a payment's state at the gateway.</summary>
    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    /// <summary>Refunds part or all of a paid payment and returns the gateway's refund id.</summary>
    Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct);
}
