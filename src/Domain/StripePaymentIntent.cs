using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>A Stripe PaymentIntent as the plugin reads it.</summary>
internal sealed record StripePaymentIntent(
    string Id,
    StripeIntentStatus Status,
    long? AmountReceived,
    string? Currency,
    string? CustomerId,
    string? ChargeKey,
    StripePaymentError Error,
    string? ErrorCode,
    string? ActionUrl);
