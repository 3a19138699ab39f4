namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
/// Stripe's view of a customer this plugin manages.
/// </summary>
internal sealed record StripeCustomer(string Id, string? ClientReference, string? DefaultMethodId, long Created);
