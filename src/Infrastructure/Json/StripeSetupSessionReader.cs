using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

/// <summary>
/// The shape a Stripe Checkout Session answers with when Stripe runs it for saving a payment
/// method rather than taking a payment, carried over intact into the provider's own domain
/// type. Kept separate from <see cref="StripeCheckoutSessionReader"/>: a setup session
/// produces a saved method rather than a payment.
/// </summary>
internal static class StripeSetupSessionReader
{
    public static StripeSetupSession FromJson(JsonElement element)
    {
        var id = StripeJson.RequiredId(element);
        // When setup_intent is a bare id string rather than an expanded object, this element is
        // empty. The intent status then reads as Unknown and no method is read.
        var setupIntent = StripeJson.Object(element, "setup_intent");
        // A session without an intent, or an intent Stripe has not filled in with a method,
        // reads as no method.
        var paymentMethod = StripeJson.Object(setupIntent, "payment_method");
        // Setup-intent statuses go through the PaymentIntent parser. A card method without a
        // usable expiry throws, and that fails the whole session read.
        return new StripeSetupSession(
            id,
            StripeJson.String(element, "url"),
            StripeCheckoutSessionReader.ParseStatus(StripeJson.String(element, "status")),
            StripeJson.String(element, "customer"),
            StripePaymentIntentReader.ParseStatus(StripeJson.String(setupIntent, "status")),
            paymentMethod.ValueKind == JsonValueKind.Object
                ? StripePaymentMethodReader.FromJson(paymentMethod)
                : null);
    }
}
