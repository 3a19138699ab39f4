using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
///     A Stripe PaymentMethod with its owner, type, brand, last four digits and
///     expiry month and year.
/// </summary>
internal sealed record StripePaymentMethod(
    string Id,
    string CustomerId,
    StripePaymentMethodType Type,
    string Brand,
    string Last4,
    int ExpiryMonth,
    int ExpiryYear);
