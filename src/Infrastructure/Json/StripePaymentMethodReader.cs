/*
 * Reads a saved payment method from Stripe's JSON into a StripePaymentMethod, branching on its
 * parsed type. A card goes through ReadCard for its brand, last four digits and expiry. A SEPA
 * debit keeps its last four digits. Any other type keeps only its id, customer and type, with a
 * zero month and year.
 */
using System;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

/// <summary>
/// A saved method's record, in the provider's own domain type: only a card carries a brand and
/// an expiry, and a SEPA debit its last four digits.
/// </summary>
internal static class StripePaymentMethodReader
{
    public static StripePaymentMethod FromJson(JsonElement element)
    {
        // A missing id throws JsonException, as an unusable card expiry does below.
        var id = StripeJson.RequiredId(element);
        var customerId = StripeJson.String(element, "customer");
        var type = StripeMethodTypes.Parse(StripeJson.String(element, "type"));
        return type switch
        {
            StripePaymentMethodType.Card => ReadCard(element, id, customerId),
            StripePaymentMethodType.SepaDebit => new StripePaymentMethod(id, customerId, type, null,
                StripeJson.String(StripeJson.Object(element, "sepa_debit"), "last4"), 0, 0),
            _ => new StripePaymentMethod(id, customerId, type, null, null, 0, 0)
        };
    }

    private static StripePaymentMethod ReadCard(JsonElement element, string id, string? customerId)
    {
        var card = StripeJson.Object(element, "card");
        var month = StripeJson.Long(card, "exp_month");
        var year = StripeJson.Long(card, "exp_year");
        // A card must have both expiry parts and pass IsExpiry; otherwise the read fails instead
        // of giving a zero expiry like the other types.
        if (month is null || year is null || !StripeCardDisplay.IsExpiry(month.Value, year.Value))
        {
            throw new JsonException("The Stripe card has no usable expiry.");
        }

        return new StripePaymentMethod(
            id,
            customerId,
            StripePaymentMethodType.Card,
            StripeJson.String(card, "brand"),
            StripeJson.String(card, "last4"),
            (int)month.Value,
            (int)year.Value);
    }
}
