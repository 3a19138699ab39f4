/*
 * Maps a Checkout Session JSON object into a StripeCheckoutSession. When Stripe has expanded
 * payment_intent, the reader also takes the intent id, a lost-dispute flag and the last payment
 * error from it. Status and payment status strings become enums, and any unrecognised or absent
 * value becomes Unknown.
 */
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

internal static class StripeCheckoutSessionReader
{
    // The session's own lifecycle, distinct from the customer's payment.
    private const string OpenText = "open";
    private const string CompleteText = "complete";
    private const string ExpiredText = "expired";

    // Whether the customer has paid, which a complete session may still not be.
    private const string PaidText = "paid";
    private const string UnpaidText = "unpaid";

    // A session with nothing to charge.
    private const string NoPaymentRequiredText = "no_payment_required";

    // The dispute status that says the funds were recalled rather than contested.
    private const string LostText = "lost";

    public static StripeCheckoutSession FromJson(JsonElement element)
    {
        var id = StripeJson.RequiredId(element);

        // payment_intent is either an expanded object or a bare id string. When it is an object,
        // the id comes from its own id field; otherwise the field itself is read as the id.
        var paymentIntent = StripeJson.Object(element, "payment_intent");
        var intentId = paymentIntent.ValueKind == JsonValueKind.Object
            ? StripeJson.String(paymentIntent, "id")
            : StripeJson.String(element, "payment_intent");

        // The dispute sits under the charge the payment intent reports.
        var latestCharge = StripeJson.Object(paymentIntent, "latest_charge");
        var dispute = StripeJson.Object(latestCharge, "dispute");
        var disputeStatus = StripeJson.String(dispute, "status");

        // The lost-dispute flag is true only for an exact, case-sensitive "lost"; any other
        // status, or no dispute at all, gives false.
        return new StripeCheckoutSession(
            id,
            StripeJson.String(element, "url"),
            ParseStatus(StripeJson.String(element, "status")),
            ParsePaymentStatus(StripeJson.String(element, "payment_status")),
            intentId,
            StripeJson.Long(element, "amount_total"),
            StripeJson.String(element, "currency"),
            string.Equals(disputeStatus, LostText, StringComparison.Ordinal),
            ReadFailure(StripeJson.Object(paymentIntent, "last_payment_error")));
    }

    /// <summary>
    /// Returns null when last_payment_error is not an object, which covers an intent with no
    /// recorded failure. Otherwise code and decline_code both go through StripeErrorCodes.Read.
    /// </summary>
    private static StripeAttemptFailure? ReadFailure(JsonElement error)
    {
        if (error.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new StripeAttemptFailure(
            StripeErrorCodes.Read(StripeJson.String(error, "code")),
            StripeErrorCodes.Read(StripeJson.String(error, "decline_code")));
    }

    /// <summary>
    /// The switch compares ordinally, so "Open" or a null value falls through to Unknown rather
    /// than throwing.
    /// </summary>
    internal static StripeCheckoutStatus ParseStatus(string? value)
    {
        return value switch
        {
            OpenText => StripeCheckoutStatus.Open,
            CompleteText => StripeCheckoutStatus.Complete,
            ExpiredText => StripeCheckoutStatus.Expired,
            _ => StripeCheckoutStatus.Unknown,
        };
    }

    /// <summary>
    /// Same rule as ParseStatus: only the three exact words map, and anything else, including null,
    /// is Unknown.
    /// </summary>
    internal static StripePaymentStatus ParsePaymentStatus(string? value)
    {
        return value switch
        {
            PaidText => StripePaymentStatus.Paid,
            UnpaidText => StripePaymentStatus.Unpaid,
            NoPaymentRequiredText => StripePaymentStatus.NoPaymentRequired,
            _ => StripePaymentStatus.Unknown,
        };
    }
}
