/*
 * Checks how invoice lines become Stripe checkout line items, how checkout settings are parsed,
 * and how session state, expiry, disputes and refunds come back through the gateway.
 * StripeLineItems.Choose keeps the invoice's own lines only when they are faithful to the total;
 * otherwise it sends one whole-order line, and Fingerprint summarises that choice.
 * StripeCheckoutOptions.FromSettings folds raw setting strings into options. The gateway tests pay
 * through a Harness, then read, cancel or refund the payment.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Stripe.Application;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using StripeStandIn;

namespace Renrelia.Hostpanel.Plugins.Stripe.Tests;

/// <summary>Line items against the whole-order line, checkout options from the settings, and the payment states.</summary>
public sealed class CheckoutTests
{
    /// <summary>
    /// Every set here must fall back: lines summing to 1500 rather than 1600, a half quantity, a
    /// negative credit line, a blank name, 101 lines of 16, a total that overflows long, and no
    /// lines at all.
    /// </summary>
    public static TheoryData<PaymentInvoiceLine[]> UnfaithfulLines => new()
    {
        new[] { new PaymentInvoiceLine("Hosting", 1000, 1), new PaymentInvoiceLine("Domain", 500, 1) },
        new[] { new PaymentInvoiceLine("Hosting", 1600, 0.5m) },
        new[] { new PaymentInvoiceLine("Hosting", 2000, 1), new PaymentInvoiceLine("Credit", -400, 1) },
        new[] { new PaymentInvoiceLine(" ", 1600, 1) },
        Enumerable.Repeat(new PaymentInvoiceLine("Item", 16, 1), 101).ToArray(),
        new[] { new PaymentInvoiceLine("Huge", long.MaxValue, 2), new PaymentInvoiceLine("Small", 2, 1) },
        Array.Empty<PaymentInvoiceLine>(),
    };

    [Fact]
    public void SendsInvoiceLinesThatAddUpToTheAmount()
    {
        // Names are trimmed, and 600×2 + 400 adds up to 1600, so the lines are kept as given.
        var items = StripeLineItems.Choose(
            [new PaymentInvoiceLine(" Hosting ", 600, 2), new PaymentInvoiceLine("Domain", 400, 1)], "Order 1", 1600, "EUR");

        Assert.Equal([new StripeLineItem("Hosting", 600, 2), new StripeLineItem("Domain", 400, 1)], items);
        // Each item is written as name length, name, unit amount and quantity, with items joined
        // by semicolons; the 7 is the length of the trimmed Hosting.
        Assert.Equal("7:Hosting|600x2;6:Domain|400x1", StripeLineItems.Fingerprint(items, "Order 1", 1600));
    }

    [Theory]
    [MemberData(nameof(UnfaithfulLines))]
    public void FallsBackToTheWholeOrderLine(PaymentInvoiceLine[] lines)
    {
        var items = StripeLineItems.Choose(lines, "Order 1", 1600, "EUR");

        Assert.Equal([new StripeLineItem("Order 1", 1600, 1)], items);
        // A single whole-order line that matches the title and amount fingerprints as empty.
        Assert.Equal(string.Empty, StripeLineItems.Fingerprint(items, "Order 1", 1600));
    }

    [Fact]
    public void ReadsCheckoutOptionsFromTheSettings()
    {
        // Boolean and 3-D Secure values are read ignoring case and spaces. The descriptor loses <
        // > * and is cut to 22 characters. Method types are lowercased, de-duplicated and stripped
        // of blanks, and ideal is not kept.
        var options = StripeCheckoutOptions.FromSettings("TRUE", " ANY ", " <Renrelia*Hosting> Services ", "Card, card ,,ideal,sepa_debit");

        Assert.True(options.AutomaticTax);
        Assert.Equal(StripeThreeDSecure.Any, options.ThreeDSecure);
        Assert.Equal("RenreliaHosting Servic", options.StatementDescriptorSuffix);
        Assert.Equal(["card", "sepa_debit"], options.PaymentMethodTypes);
        // sepa_debit is offered for saved methods only in EUR; USD leaves the card alone.
        Assert.Equal(
            [StripePaymentMethodType.Card, StripePaymentMethodType.SepaDebit], options.SavedMethodTypes("EUR"));
        Assert.Equal([StripePaymentMethodType.Card], options.SavedMethodTypes("USD"));
    }

    [Fact]
    public void FoldsMalformedSettingsToTheDefaults()
    {
        // Each of these values is unusable, so the resulting options fingerprint the same as the
        // defaults.
        var options = StripeCheckoutOptions.FromSettings("yes", "always", "12345", null!);

        Assert.Equal(StripeCheckoutOptions.Default.Fingerprint(), options.Fingerprint());
    }

    [Fact]
    public async Task HoldsADeclinedAttemptAsPendingWithItsReasonAndFailsItOnceExpired()
    {
        var harness = new Harness();
        var sessionId = await harness.PayAsync(StripeStandInHandler.InsufficientFundsCard);

        var pending = await harness.Gateway.GetStatusAsync(sessionId, default);
        await harness.Gateway.CancelPaymentAsync(sessionId, default);
        var expired = await harness.Gateway.GetStatusAsync(sessionId, default);

        // Until cancellation the refused session reads Pending with the last attempt's reason;
        // after cancellation the same session reads Failed.
        Assert.Equal((GatewayPaymentState.Pending, PaymentFailureReason.NotEnoughFunds), (pending.State, pending.FailureReason));
        Assert.Equal(GatewayPaymentState.Failed, expired.State);
    }

    [Fact]
    public async Task ReadsAnUnknownSessionAsFailedAndALostDisputeAsReversed()
    {
        var harness = new Harness();
        var sessionId = await harness.PayAsync();
        // Loses a dispute on the payment id from the first status read, so the next read must
        // report Reversed.
        harness.Stripe.LoseDispute((await harness.Gateway.GetStatusAsync(sessionId, default)).GatewayPaymentId!);

        Assert.Equal(GatewayPaymentState.Reversed, (await harness.Gateway.GetStatusAsync(sessionId, default)).State);
        // An id the harness never issued reads Failed rather than throwing.
        Assert.Equal(GatewayPaymentState.Failed, (await harness.Gateway.GetStatusAsync("cs_unknown", default)).State);
    }

    [Fact]
    public async Task RefusesARefundBeyondWhatIsLeftAndOfAnUnpaidPayment()
    {
        var harness = new Harness();
        var paid = await harness.PayAsync();
        var open = await harness.Gateway.CreatePaymentAsync(Harness.Invoice() with { OrderNumber = "INV-2" }, default);

        // 2501 is one more than the 2500 paid, so the refusal comes back from Stripe as HTTP 400.
        // An unpaid session and a zero amount are refused with other exception types.
        var beyond = await Assert.ThrowsAsync<StripeApiException>(() => harness.Gateway.RefundAsync(paid, 2501, default));
        Assert.Equal(400, beyond.HttpStatus);
        await Assert.ThrowsAsync<InvalidOperationException>(() => harness.Gateway.RefundAsync(open.GatewayOrderId, 100, default));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => harness.Gateway.RefundAsync(paid, 0, default));
    }
}
