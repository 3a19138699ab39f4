/*
 * Holds what one payment intent confirmation needs, plus its idempotency key.
 */
namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

internal sealed record StripeConfirmInstruction(string IntentId, string MethodId, string ReturnUrl, string IdempotencyKey);
