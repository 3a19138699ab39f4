using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
/// What one authorisation to create is made of after the plugin's own defaults
/// and idempotency key are in place.
/// </summary>
internal sealed record StripeIntentInstruction(
    string CustomerId,
    string? MethodId,
    StripePaymentMethodType MethodType,
    long Amount,
    string Currency,
    string? InvoiceReference,
    string? ChargeKey,
    string IdempotencyKey);
