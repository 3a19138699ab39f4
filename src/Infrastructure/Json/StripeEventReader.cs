/*
 * Turns a webhook body into a StripeWebhookOutcome that carries the caller's signature verdict
 * through unchanged. The event's type picks the reader. Checkout sessions, refunded charges and
 * the objects that name a payment intent each go through a helper that pulls the amount and
 * currency. Setup events and unknown types carry only the event id. Amounts are converted to the
 * installation's minor unit by StripeAmount.ToMinorUnits; one that cannot be converted, or that
 * has no currency, is left null rather than failing the event.
 */
using System;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

internal sealed class StripeEventReader : IStripeEventReader
{
    public StripeWebhookOutcome Read(ReadOnlySpan<byte> body, StripeSignatureVerdict verdict)
    {
        JsonElement envelope;
        try
        {
            // JsonDocument.Parse takes memory rather than a span, so the body is copied into an
            // array first.
            using var document = JsonDocument.Parse(body.ToArray());
            // Clone detaches the root from the document, which is disposed when this block ends;
            // without it every later read would throw.
            envelope = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A body that is not JSON is ignored, and carries no event id because none could be
            // read.
            return new StripeWebhookOutcome(verdict, StripeEventKind.Ignored);
        }

        // Each lookup gives null or an undefined element when the field is absent or of the wrong
        // kind. A body with no data.object therefore reaches the helpers with an empty payload,
        // and every field there reads null.
        var eventId = StripeJson.String(envelope, "id");
        var data = StripeJson.Object(envelope, "data");
        var payload = StripeJson.Object(data, "object");
        var type = StripeJson.String(envelope, "type");
        // Dispute and refund objects name their intent in payment_intent, while
        // payment_intent.payment_failed carries the intent itself, so its own id is passed. A
        // missing or unrecognised type falls to the last arm, which keeps the event id and reads
        // nothing else.
        return type switch
        {
            // The immediate okay and the async okay are the same fact, so they read the same way.
            "checkout.session.completed" => ReadSession(verdict, eventId, payload,
                StripeCheckoutSessionReader.ParsePaymentStatus(StripeJson.String(payload, "payment_status"))
                    is StripePaymentStatus.Paid or StripePaymentStatus.NoPaymentRequired
                    ? StripeEventKind.SessionPaid
                    : StripeEventKind.SessionPaymentPending),
            "checkout.session.async_payment_succeeded" => ReadSession(verdict, eventId, payload, StripeEventKind.SessionPaid),
            "checkout.session.async_payment_failed" => ReadSession(verdict, eventId, payload, StripeEventKind.SessionPaymentFailed),
            "checkout.session.expired" => ReadSession(verdict, eventId, payload, StripeEventKind.SessionExpired),
            "charge.refunded" => ReadRefund(verdict, eventId, payload),
            "charge.dispute.created" => ReadPaymentObject(verdict, eventId, payload, StripeEventKind.DisputeCreated, StripeJson.String(payload, "payment_intent")),
            "charge.dispute.closed" => ReadPaymentObject(verdict, eventId, payload, StripeEventKind.DisputeClosed, StripeJson.String(payload, "payment_intent")),
            "refund.failed" => ReadPaymentObject(verdict, eventId, payload, StripeEventKind.RefundFailed, StripeJson.String(payload, "payment_intent")),
            "refund.updated" => ReadPaymentObject(verdict, eventId, payload, StripeEventKind.RefundUpdated, StripeJson.String(payload, "payment_intent")),
            "payment_intent.payment_failed" => ReadPaymentObject(verdict, eventId, payload, StripeEventKind.PaymentFailed, StripeJson.String(payload, "id")),
            "setup_intent.succeeded" => new StripeWebhookOutcome(verdict, StripeEventKind.SetupSucceeded, eventId),
            "setup_intent.setup_failed" => new StripeWebhookOutcome(verdict, StripeEventKind.SetupFailed, eventId),
            _ => new StripeWebhookOutcome(verdict, StripeEventKind.Ignored, EventId: eventId)
        };
    }

    private static StripeWebhookOutcome ReadSession(StripeSignatureVerdict verdict, string? eventId, JsonElement session,
        StripeEventKind kind)
    {
        var currency = StripeJson.String(session, "currency");
        var stripeAmount = StripeJson.Long(session, "amount_total");
        // Example: ISK 150000 from Stripe becomes 1500, while 150050 does not divide by a hundred
        // and gives null. Without a currency the amount is dropped even when it is present.
        var amount = stripeAmount.HasValue && currency is not null
            ? StripeAmount.ToMinorUnits(stripeAmount.Value, currency)
            : null;
        var currencyNumeric = StripeCurrency.TryGetNumeric(currency, out var numeric) ? numeric : null;

        return new StripeWebhookOutcome(
            verdict, kind, eventId,
            SessionId: StripeJson.String(session, "id"),
            PaymentIntentId: StripeJson.String(session, "payment_intent"),
            ClientReferenceId: StripeJson.String(session, "client_reference_id"),
            AmountMinor: amount,
            CurrencyNumeric: currencyNumeric);
    }

    private static StripeWebhookOutcome ReadRefund(StripeSignatureVerdict verdict, string? eventId, JsonElement charge)
    {
        var currency = StripeJson.String(charge, "currency");
        // amount_refunded is the charge's running total of refunds, not the size of this one
        // refund.
        var stripeAmount = StripeJson.Long(charge, "amount_refunded");
        var amount = stripeAmount.HasValue && currency is not null
            ? StripeAmount.ToMinorUnits(stripeAmount.Value, currency)
            : null;
        var currencyNumeric = StripeCurrency.TryGetNumeric(currency, out var numeric) ? numeric : null;
        return new StripeWebhookOutcome(verdict, StripeEventKind.RefundSucceeded, eventId,
            PaymentIntentId: StripeJson.String(charge, "payment_intent"),
            AmountMinor: amount,
            CurrencyNumeric: currencyNumeric);
    }

    /// <summary>
    /// The caller supplies the intent id because the field holding it differs between payload
    /// types; the amount is read from amount in every case.
    /// </summary>
    private static StripeWebhookOutcome ReadPaymentObject(StripeSignatureVerdict verdict, string? eventId,
        JsonElement payment, StripeEventKind kind, string? paymentIntentId)
    {
        var currency = StripeJson.String(payment, "currency");
        var stripeAmount = StripeJson.Long(payment, "amount");
        var amount = stripeAmount.HasValue && currency is not null
            ? StripeAmount.ToMinorUnits(stripeAmount.Value, currency)
            : null;
        var currencyNumeric = StripeCurrency.TryGetNumeric(currency, out var numeric) ? numeric : null;
        return new StripeWebhookOutcome(verdict, kind, eventId,
            PaymentIntentId: paymentIntentId,
            AmountMinor: amount,
            CurrencyNumeric: currencyNumeric);
    }
}
