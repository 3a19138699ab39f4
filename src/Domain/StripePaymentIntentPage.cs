namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
///     One page of PaymentIntents; <c>HasMore</c> tells whether a further page exists.
/// </summary>
internal sealed record StripePaymentIntentPage(IReadOnlyList<StripePaymentIntent> Items, bool HasMore);
