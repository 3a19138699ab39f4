namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>Provider-native input for <c>IStripeApi.CreateRefundAsync</c> — maps the panel refund request onto a Stripe refund.</summary>
internal sealed record StripeRefundInstruction(
    string PaymentIntentId,
    long Amount,
    string SessionId,
    string? IdempotencyKey = null);
