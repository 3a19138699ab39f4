/*
 * Builds a StripeAccount from a Stripe account object, using its required id and the
 * charges_enabled flag.
 */
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

internal static class StripeAccountReader
{
    public static StripeAccount FromJson(JsonElement element)
    {
        return new StripeAccount(
            StripeJson.RequiredId(element),
            StripeJson.Bool(element, "charges_enabled"));
    }
}
