/*
 * Maps Stripe customer JSON into StripeCustomer records, reading the host's clientReference from
 * metadata and the default payment method from invoice_settings. ListFromJson applies the same
 * mapping to each entry of a list's data array.
 */
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

internal static class StripeCustomerReader
{
    public static StripeCustomer FromJson(JsonElement element)
    {
        var id = StripeJson.RequiredId(element);
        var metadata = StripeJson.Object(element, "metadata");
        var invoiceSettings = StripeJson.Object(element, "invoice_settings");

        // A missing created timestamp becomes 0 instead of failing.
        return new StripeCustomer(
            id,
            StripeJson.String(metadata, "clientReference"),
            StripeJson.String(invoiceSettings, "default_payment_method"),
            StripeJson.Long(element, "created") ?? 0L);
    }

    public static IReadOnlyList<StripeCustomer> ListFromJson(JsonElement element)
    {
        return StripeJson.Items(element, "data", FromJson);
    }
}
