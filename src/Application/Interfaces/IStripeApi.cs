using Renrelia.Hostpanel.Plugins.Stripe.Domain;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;

/// <summary>The Stripe calls behind Checkout payments, refunds, the connection check and webhooks.</summary>
internal interface IStripeApi
{
    /// <summary>Opens a Checkout Session in payment mode.</summary>
    Task<StripeCheckoutSession> CreateCheckoutSessionAsync(StripeCheckoutInstruction instruction, CancellationToken ct);

    /// <summary>Reads the account the key belongs to.</summary>
    Task<StripeAccount> GetAccountAsync(CancellationToken ct);

    /// <summary>Reads a Checkout Session with its payment intent, latest charge and dispute.</summary>
    Task<StripeCheckoutSession> GetCheckoutSessionAsync(string sessionId, CancellationToken ct);

    /// <summary>Expires an open Checkout Session.</summary>
    Task<StripeCheckoutSession> ExpireCheckoutSessionAsync(string sessionId, CancellationToken ct);

    /// <summary>Refunds part or all of a payment intent.</summary>
    Task<StripeRefund> CreateRefundAsync(StripeRefundInstruction instruction, CancellationToken ct);

    /// <summary>Reads a refund.</summary>
    Task<StripeRefund> GetRefundAsync(string refundId, CancellationToken ct);

    /// <summary>The id of the Checkout Session that made a payment intent, or null when none did.</summary>
    Task<string?> FindCheckoutSessionIdAsync(string paymentIntentId, CancellationToken ct);
}
