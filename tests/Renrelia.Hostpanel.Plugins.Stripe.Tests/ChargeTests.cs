/*
 * Checks how Stripe refusal and decline codes become the plugin's error classes and the panel's
 * failure reasons. It also checks how StripeChargeMapper turns a payment intent's status and error
 * into a stored-charge outcome, and how the gateway charges saved methods end to end. The mappers
 * are called directly. The charge tests build a Harness, create a customer, save a method and call
 * ChargeAsync, and the last test reads the harness's request recorder to show that refused charges
 * never reach the payment-intents endpoint.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Stripe.Application;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using StripeStandIn;

namespace Renrelia.Hostpanel.Plugins.Stripe.Tests;

/// <summary>Refusal codes, failure reasons, the charge mapper's outcomes and the off-session charge paths.</summary>
public sealed class ChargeTests
{
    /// <summary>
    /// Under card_declined the decline code decides the class, and an unknown one there yields
    /// Unrecognized rather than Declined. Codes match case-sensitively, so Card_Declined is
    /// Unrecognized, and a null code with a decline code is Unrecognized too.
    /// </summary>
    [Theory]
    [InlineData(null, "generic_decline", nameof(StripePaymentError.Unrecognized))]
    [InlineData("authentication_required", null, nameof(StripePaymentError.AuthenticationRequired))]
    [InlineData("processing_error", null, nameof(StripePaymentError.Retryable))]
    [InlineData("card_declined", null, nameof(StripePaymentError.Declined))]
    [InlineData("card_declined", "insufficient_funds", nameof(StripePaymentError.Declined))]
    [InlineData("card_declined", "try_again_later", nameof(StripePaymentError.Retryable))]
    [InlineData("card_declined", "authentication_required", nameof(StripePaymentError.AuthenticationRequired))]
    [InlineData("card_declined", "made_up", nameof(StripePaymentError.Unrecognized))]
    [InlineData("expired_card", null, nameof(StripePaymentError.Declined))]
    [InlineData("Card_Declined", null, nameof(StripePaymentError.Unrecognized))]
    public void ClassifiesRefusalCodes(string? code, string? declineCode, string expected)
        => Assert.Equal(Enum.Parse<StripePaymentError>(expected), StripeRefusalCodes.Classify(code, declineCode));

    /// <summary>
    /// An unknown or missing decline code under card_declined still maps to CardDeclined. A decline
    /// code counts only under card_declined, so processing_error with insufficient_funds gives
    /// PaymentMethodUnavailable. An unknown or null code yields no reason at all.
    /// </summary>
    [Theory]
    [InlineData("card_declined", "insufficient_funds", PaymentFailureReason.NotEnoughFunds)]
    [InlineData("card_declined", "made_up", PaymentFailureReason.CardDeclined)]
    [InlineData("card_declined", null, PaymentFailureReason.CardDeclined)]
    [InlineData("authentication_required", null, PaymentFailureReason.AuthenticationFailed)]
    [InlineData("processing_error", "insufficient_funds", PaymentFailureReason.PaymentMethodUnavailable)]
    [InlineData("made_up", null, null)]
    [InlineData(null, "insufficient_funds", null)]
    public void MapsFailuresToThePanelsReasons(string? code, string? declineCode, PaymentFailureReason? expected)
        => Assert.Equal(expected, StripeFailureReasons.For(new StripeAttemptFailure(code, declineCode)));

    /// <summary>
    /// Each row is status, error class, currency, action URL and expected outcome. Succeeded is
    /// Paid only in a currency the mapper can book, so xxx stays Pending. RequiresAction needs an
    /// https action URL or it drops to Pending, RequiresPaymentMethod follows the error class, and
    /// Canceled is Declined.
    /// </summary>
    [Theory]
    [InlineData(nameof(StripeIntentStatus.Succeeded), nameof(StripePaymentError.None), "eur", null, StoredChargeOutcome.Paid)]
    [InlineData(nameof(StripeIntentStatus.Succeeded), nameof(StripePaymentError.None), "xxx", null, StoredChargeOutcome.Pending)]
    [InlineData(nameof(StripeIntentStatus.Processing), nameof(StripePaymentError.None), "eur", null, StoredChargeOutcome.Pending)]
    [InlineData(nameof(StripeIntentStatus.RequiresAction), nameof(StripePaymentError.None), "eur", "https://bank.test/3ds", StoredChargeOutcome.RequiresAction)]
    [InlineData(nameof(StripeIntentStatus.RequiresAction), nameof(StripePaymentError.None), "eur", "http://bank.test/3ds", StoredChargeOutcome.Pending)]
    [InlineData(nameof(StripeIntentStatus.RequiresPaymentMethod), nameof(StripePaymentError.None), "eur", null, StoredChargeOutcome.Pending)]
    [InlineData(nameof(StripeIntentStatus.RequiresPaymentMethod), nameof(StripePaymentError.AuthenticationRequired), "eur", null, StoredChargeOutcome.RequiresAction)]
    [InlineData(nameof(StripeIntentStatus.RequiresPaymentMethod), nameof(StripePaymentError.Retryable), "eur", null, StoredChargeOutcome.Pending)]
    [InlineData(nameof(StripeIntentStatus.RequiresPaymentMethod), nameof(StripePaymentError.Declined), "eur", null, StoredChargeOutcome.Declined)]
    [InlineData(nameof(StripeIntentStatus.Canceled), nameof(StripePaymentError.None), "eur", null, StoredChargeOutcome.Declined)]
    [InlineData(nameof(StripeIntentStatus.Unknown), nameof(StripePaymentError.None), "eur", null, StoredChargeOutcome.Pending)]
    public void MapsIntentsToChargeOutcomes(
        string status, string error, string currency, string? actionUrl, StoredChargeOutcome expected)
    {
        var result = StripeChargeMapper.Map(Intent(Enum.Parse<StripeIntentStatus>(status), Enum.Parse<StripePaymentError>(error), currency, actionUrl), NullLogger.Instance);

        Assert.Equal(expected, result.Outcome);
        // ActionUrl passes through only when the outcome is RequiresAction; for every other
        // outcome, including the plain-http row, it must be null.
        Assert.Equal(expected == StoredChargeOutcome.RequiresAction ? actionUrl : null, result.ActionUrl);
    }

    /// <summary>
    /// An Unrecognized error is not folded into Declined or Pending: the mapper throws a
    /// StripeApiException that carries the intent's raw code, made_up from Intent.
    /// </summary>
    [Fact]
    public void RaisesAnUnrecognizedRefusalRatherThanGuessing()
    {
        var intent = Intent(StripeIntentStatus.RequiresPaymentMethod, StripePaymentError.Unrecognized, "eur", null);

        var error = Assert.Throws<StripeApiException>(() => StripeChargeMapper.Map(intent, NullLogger.Instance));
        Assert.Equal("made_up", error.ErrorCode);
    }

    /// <summary>
    /// The authentication card gives RequiresAction only when a return URL is supplied, and
    /// Declined without one. The IBAN row, with no return URL, ends Pending.
    /// </summary>
    [Theory]
    [InlineData(StripeStandInHandler.DecliningCard, Harness.ReturnUrl, StoredChargeOutcome.Declined)]
    [InlineData(StripeStandInHandler.InsufficientFundsCard, Harness.ReturnUrl, StoredChargeOutcome.Declined)]
    [InlineData(StripeStandInHandler.AuthenticationCard, Harness.ReturnUrl, StoredChargeOutcome.RequiresAction)]
    [InlineData(StripeStandInHandler.AuthenticationCard, null, StoredChargeOutcome.Declined)]
    [InlineData("DE89370400440532013000", null, StoredChargeOutcome.Pending)]
    public async Task ChargesEachKindOfSavedMethod(string cardOrIban, string? returnUrl, StoredChargeOutcome expected)
    {
        var harness = new Harness();
        var customer = await harness.CustomerAsync();
        var method = await harness.SaveAsync(customer, cardOrIban);

        var result = await harness.Gateway.ChargeAsync(Harness.Charge(customer, method, "charge-1", returnUrl), default);

        Assert.Equal(expected, result.Outcome);
        // The action URL must start with https exactly when the outcome is RequiresAction; a null
        // ActionUrl counts as false through the == true comparison.
        Assert.Equal(expected == StoredChargeOutcome.RequiresAction, result.ActionUrl?.StartsWith("https://", StringComparison.Ordinal) == true);
    }

    [Fact]
    public async Task ChargesNothingOnAnotherCustomersMethodOrSepaOutsideEuro()
    {
        // multi_currency is on, so the second charge is refused under the SEPA-only-in-euro rule
        // and not because the instance takes a single currency.
        var harness = new Harness(("multi_currency", "true"));
        var customer = await harness.CustomerAsync();
        // A second client gets its own customer, and the card saved to that customer is then
        // charged under the first one.
        var other = (await harness.Gateway.EnsureCustomerAsync(new CredentialCustomerContext("client-2", null, null), default)).CustomerRef;
        var card = await harness.SaveAsync(other, StripeStandInHandler.PayingCard);
        var sepa = await harness.SaveAsync(customer, "DE89370400440532013000");

        var foreign = await harness.Gateway.ChargeAsync(Harness.Charge(customer, card, "charge-1"), default);
        var dollars = await harness.Gateway.ChargeAsync(Harness.Charge(customer, sepa, "charge-2") with { Currency = "840" }, default);

        Assert.Equal((StoredChargeOutcome.Declined, StoredChargeOutcome.Declined), (foreign.Outcome, dollars.Outcome));
        // Both refusals must happen before any payment intent is created, so the recorder holds no
        // POST to that endpoint.
        Assert.DoesNotContain(harness.Recorder.Requests, request => request.StartsWith("POST /v1/payment_intents", StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds an intent for 1500 on cus_1 with key charge-1 and raw code made_up, so the mapper
    /// tests differ only in status, error, currency and action URL.
    /// </summary>
    private static StripePaymentIntent Intent(StripeIntentStatus status, StripePaymentError error, string currency, string? actionUrl)
        => new("pi_1", status, 1500, currency, "cus_1", "charge-1", error, "made_up", actionUrl);
}
