/*
 * Holds a Stripe account's identifier and whether it may take charges.
 */
namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

internal sealed record StripeAccount(string Id, bool ChargesEnabled);
