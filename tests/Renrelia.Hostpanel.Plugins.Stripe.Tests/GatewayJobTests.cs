/*
 * Runs each panel-facing job of StripePaymentGateway end to end: checkout sessions, refunds and
 * their polling, cancellation, health, webhooks, currencies, customers, saved methods and
 * off-session charges. Every test builds a Harness, optionally with settings pairs, drives the
 * gateway, and checks both the gateway's answers and the raw requests in harness.Recorder, whose
 * entries begin with the method and path. Between gateway calls, harness.Stripe moves the remote
 * side along by paying sessions, completing setups, losing disputes or signing webhooks.
 */
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using StripeStandIn;

namespace Renrelia.Hostpanel.Plugins.Stripe.Tests;

/// <summary>One test for each job in shared/jobs.md, through StripePaymentGateway over the Stripe stand-in.</summary>
public sealed class GatewayJobTests
{
    [Fact]
    public async Task Job01_OpensCheckoutWithLinesCurrencyLocaleEmailCustomerAndOptions()
    {
        // Each settings pair must appear as a form field in the checkout request checked below.
        var harness = new Harness(
            ("automatic_tax", "true"), ("three_d_secure", "any"),
            ("statement_descriptor_suffix", "HOSTING"), ("payment_method_types", "card,sepa_debit"));
        var customer = await harness.CustomerAsync();

        var session = await harness.Gateway.CreatePaymentAsync(Harness.Invoice(customer), default);

        Assert.StartsWith("cs_", session.GatewayOrderId);
        Assert.StartsWith("https://", session.PaymentUrl);
        // The checkout POST is the last recorded request, coming after the customer was created.
        var sent = harness.Recorder.Requests.Last();
        Assert.StartsWith("POST /v1/checkout/sessions", sent);
        // Fields are matched as form-encoded text: the first line at 2000, a second line of
        // quantity 2, the lowercase currency, locale and receipt email, the customer, off-session
        // saving for later charges, and one field for each configured option.
        foreach (var field in new[]
        {
            "line_items[0][price_data][unit_amount]=2000", "line_items[1][quantity]=2", "line_items[0][price_data][currency]=eur",
            "locale=de", "customer=" + customer, "payment_intent_data[setup_future_usage]=off_session",
            "payment_intent_data[receipt_email]=payer@example.com", "automatic_tax[enabled]=true",
            "payment_method_options[card][request_three_d_secure]=any",
            "payment_intent_data[statement_descriptor_suffix]=HOSTING", "payment_method_types[1]=sepa_debit",
        })
        {
            Assert.Contains(field, sent);
        }
    }

    [Fact]
    public async Task Job02_ReadsPaidWithTheAmountAndNumericCurrencyStripeTook()
    {
        var harness = new Harness();
        var session = await harness.Gateway.CreatePaymentAsync(Harness.Invoice(), default);
        Assert.Equal(GatewayPaymentState.Pending, (await harness.Gateway.GetStatusAsync(session.GatewayOrderId, default)).State);

        // PaySession pays on the remote side only; CompleteAsync, called with no extra parameters,
        // must then read the paid result.
        harness.Stripe.PaySession(session.GatewayOrderId, StripeStandInHandler.PayingCard);
        var status = await harness.Gateway.CompleteAsync(session.GatewayOrderId, new Dictionary<string, string>(), default);

        Assert.Equal(GatewayPaymentState.Paid, status.State);
        // The amount and currency come back in the panel's minor units and numeric code.
        Assert.Equal(2500, status.AmountMinor);
        Assert.Equal(Harness.Euro, status.Currency);
        Assert.StartsWith("pi_", status.GatewayPaymentId);
    }

    [Fact]
    public async Task Job03_RefundsOnceForARepeatedRefundId()
    {
        var harness = new Harness();
        var sessionId = await harness.PayAsync();
        // This refund takes 500 of the 2500 paid, and both calls below use the same RefundId R-1.
        var refund = new RefundInstruction { RefundId = "R-1", GatewayOrderId = sessionId, AmountMinor = 500, Currency = Harness.Euro };

        var started = await harness.Gateway.StartRefundAsync(refund, default);
        // The repeat must return the first refund's reference rather than refunding again.
        var again = await harness.Gateway.RefundAsync(refund, default);
        // 2000 is left only if the repeat refunded nothing.
        var rest = await harness.Gateway.RefundAsync(sessionId, 2000, default);

        Assert.Equal(PaymentRefundState.Completed, started.State);
        Assert.Equal(started.GatewayReference, again);
        Assert.StartsWith("re_", rest);
        // The fresh refund gets its own re_ reference, distinct from the repeated one.
        Assert.NotEqual(again, rest);
    }

    [Fact]
    public async Task Job04_PollsARefund()
    {
        var harness = new Harness();
        var sessionId = await harness.PayAsync();
        // A full refund of 2500; Currency is left unset here, unlike Job03.
        var refund = new RefundInstruction { RefundId = "R-1", GatewayOrderId = sessionId, AmountMinor = 2500 };
        var reference = await harness.Gateway.RefundAsync(refund, default);

        var state = await harness.Gateway.GetRefundStateAsync(refund, reference, default);

        // Polling a finished refund yields Completed with the reference that RefundAsync returned.
        Assert.Equal(PaymentRefundResult.Completed(reference), state);
    }

    [Fact]
    public async Task Job05_CancelsAnUnpaidPaymentOnceAndNeverAPaidOne()
    {
        var harness = new Harness();
        // INV-2 gives the open session an order number of its own, apart from the paid one.
        var open = await harness.Gateway.CreatePaymentAsync(Harness.Invoice() with { OrderNumber = "INV-2" }, default);
        var paid = await harness.PayAsync();

        Assert.Equal(PaymentCancelOutcome.Cancelled, (await harness.Gateway.CancelPaymentAsync(open.GatewayOrderId, default)).Outcome);
        // A second cancel reports AlreadyCancelled instead of failing, and a paid session is never
        // cancelled.
        Assert.Equal(PaymentCancelOutcome.AlreadyCancelled, (await harness.Gateway.CancelPaymentAsync(open.GatewayOrderId, default)).Outcome);
        Assert.Equal(PaymentCancelOutcome.AlreadyPaid, (await harness.Gateway.CancelPaymentAsync(paid, default)).Outcome);
    }

    [Fact]
    public async Task Job06_ReportsAHealthyConnection()
    {
        // The parameterless GetStatusAsync is the health check, separate from the per-session
        // overload.
        var report = await new Harness().Gateway.GetStatusAsync(CancellationToken.None);

        Assert.Equal(PluginHealth.Healthy, report.Health);
    }

    [Fact]
    public async Task Job07_AnswersASignedWebhookWithItsSessionAndRefusesAForgedOne()
    {
        var harness = new Harness();
        var sessionId = await harness.PayAsync();
        // Signs a checkout.session.completed event for the paid session with the harness's webhook
        // secret.
        var (body, signature) = harness.Stripe.Webhook("checkout.session.completed", sessionId, Harness.WebhookSecret);

        var reply = await harness.Gateway.HandleAsync(new PluginCall(body, [new("stripe-signature", signature)]), default);
        // Appending 0 to the signature must be enough for the call to be answered with 400 and no
        // session id.
        var forged = await harness.Gateway.HandleAsync(new PluginCall(body, [new("Stripe-Signature", signature + "0")]), default);

        // A verified event is answered with 200 and the session id it names.
        Assert.Equal(new PluginReply(200, sessionId), reply);
        Assert.Equal(400, forged.StatusCode);
        Assert.Null(forged.GatewayOrderId);
    }

    [Fact]
    public void Job08_SaysWhichCurrenciesItTakes()
    {
        var single = new Harness().Gateway;
        var multi = new Harness(("multi_currency", "true")).Gateway;

        // A single-currency instance reports and accepts only Harness.Euro. multi_currency widens
        // this to other codes but still refuses 999.
        Assert.Equal(Harness.Euro, single.CurrencyCode);
        Assert.True(single.AcceptsCurrency(Harness.Euro));
        Assert.False(single.AcceptsCurrency("840"));
        Assert.True(multi.AcceptsCurrency("840"));
        Assert.False(multi.AcceptsCurrency("999"));
    }

    [Fact]
    public async Task Job09_FindsTheSameCustomerForTheSameClient()
    {
        var harness = new Harness();

        var first = await harness.CustomerAsync();
        // A second lookup for the same client with no name or email must return the same cus_ id
        // instead of creating another customer.
        var second = await harness.Gateway.EnsureCustomerAsync(new CredentialCustomerContext("client-1", null, null), default);

        Assert.StartsWith("cus_", first);
        Assert.Equal(first, second.CustomerRef);
    }

    [Fact]
    public async Task Job10_SavesACardOrSepaAccountThroughAHostedPage()
    {
        var harness = new Harness(("payment_method_types", "card,sepa_debit"));
        var customer = await harness.CustomerAsync();
        // The setup must be a hosted redirect over https, and the setup request lists sepa_debit
        // as the second allowed type.
        var setup = await harness.Gateway.BeginSaveMethodAsync(new SaveMethodContext(customer, Harness.ReturnUrl), default);
        Assert.Equal(SaveMethodMode.Hosted, setup.Mode);
        Assert.StartsWith("https://", setup.RedirectUrl);
        Assert.Contains("payment_method_types[1]=sepa_debit", harness.Recorder.Requests.Last());
        // Completing before any method is attached reports Saved false rather than throwing.
        Assert.False((await harness.Gateway.CompleteSaveMethodAsync(setup.SessionId, default))!.Saved);

        // CompleteSetup attaches the paying card remotely, so the next completion reports a saved
        // card.
        harness.Stripe.CompleteSetup(setup.SessionId, StripeStandInHandler.PayingCard);
        var card = await harness.Gateway.CompleteSaveMethodAsync(setup.SessionId, default);
        var sepa = await harness.SaveAsync(customer, "DE89370400440532013000");

        Assert.True(card!.Saved);
        Assert.Equal(SavedMethodKind.Card, card.Method!.Kind);
        Assert.StartsWith("pm_", sepa);
    }

    [Fact]
    public async Task Job11_ListsSavedMethodsWithBrandLastFourExpiryKindAndDefault()
    {
        var harness = new Harness();
        var customer = await harness.CustomerAsync();
        var card = await harness.SaveAsync(customer, StripeStandInHandler.PayingCard);
        var iban = await harness.SaveAsync(customer, "DE89370400440532013000");

        var methods = await harness.Gateway.ListMethodsAsync(customer, default);

        // Methods come back in the order they were saved. The bank account has no brand and zero
        // expiry, and its last four are the IBAN's final digits. Neither method is default until
        // one is set.
        Assert.Equal(
            [
                new SavedMethod(card, "Visa", "4242", 12, 2029, false) { Kind = SavedMethodKind.Card },
                new SavedMethod(iban, null, "3000", 0, 0, false) { Kind = SavedMethodKind.BankAccount },
            ],
            methods);
    }

    [Fact]
    public async Task Job12_ChangesTheDefaultMethod()
    {
        var harness = new Harness();
        var customer = await harness.CustomerAsync();
        await harness.SaveAsync(customer, StripeStandInHandler.PayingCard);
        var second = await harness.SaveAsync(customer, StripeStandInHandler.DecliningCard);

        await harness.Gateway.SetDefaultMethodAsync(customer, second, default);

        var methods = await harness.Gateway.ListMethodsAsync(customer, default);
        // Exactly one method may be default after the change, and it must be the second one saved.
        Assert.Equal(second, Assert.Single(methods, method => method.IsDefault).MethodRef);
    }

    [Fact]
    public async Task Job13_RemovesASavedMethodAndASecondRemovalDoesNothing()
    {
        var harness = new Harness();
        var customer = await harness.CustomerAsync();
        var method = await harness.SaveAsync(customer, StripeStandInHandler.PayingCard);

        await harness.Gateway.RemoveMethodAsync(customer, method, default);
        // The second removal must neither throw nor send a second detach request.
        await harness.Gateway.RemoveMethodAsync(customer, method, default);

        Assert.Empty(await harness.Gateway.ListMethodsAsync(customer, default));
        Assert.Single(harness.Recorder.Requests, request => request.Contains("/detach", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Job14_ChargesASavedMethodOncePerKey()
    {
        var harness = new Harness();
        var customer = await harness.CustomerAsync();
        var card = await harness.SaveAsync(customer, StripeStandInHandler.PayingCard);

        var first = await harness.Gateway.ChargeAsync(Harness.Charge(customer, card, "charge-1"), default);
        var again = await harness.Gateway.ChargeAsync(Harness.Charge(customer, card, "charge-1"), default);

        // Paid at 1500 in Harness.Euro; the transaction id is taken from the result itself.
        Assert.Equal(new StoredChargeResult(StoredChargeOutcome.Paid, first.TransactionId, 1500, Harness.Euro), first);
        // Repeating key charge-1 returns the same result as the first charge.
        Assert.Equal(first, again);
        // The newline right after the path limits the match to the create request, so longer paths
        // under the same prefix don't count.
        Assert.Single(harness.Recorder.Requests, request => request.StartsWith("POST /v1/payment_intents\n", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Job15_FindsAnEarlierChargeByItsKey()
    {
        var harness = new Harness();
        var customer = await harness.CustomerAsync();
        var card = await harness.SaveAsync(customer, StripeStandInHandler.PayingCard);
        var charged = await harness.Gateway.ChargeAsync(Harness.Charge(customer, card, "charge-1"), default);

        var found = await harness.Gateway.FindChargeAsync(customer, "charge-1", default);
        // charge-2 was never used, so the lookup reports not found rather than throwing.
        var missing = await harness.Gateway.FindChargeAsync(customer, "charge-2", default);

        // A found charge repeats the original outcome, transaction id, amount and currency.
        Assert.Equal(new StoredChargeLookup(true, StoredChargeOutcome.Paid, charged.TransactionId, 1500, Harness.Euro, null), found);
        Assert.False(missing.Found);
    }
}
