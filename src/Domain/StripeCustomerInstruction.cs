namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
/// What one customer to create is made of: the host's reference it carries, the
/// holder identity, and the key that makes creating it safe to repeat.
/// </summary>
internal sealed record StripeCustomerInstruction(
    string ClientReference,
    string? Email,
    string? Name,
    string IdempotencyKey);
