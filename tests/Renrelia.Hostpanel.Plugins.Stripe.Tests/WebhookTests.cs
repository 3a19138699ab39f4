/*
 * Tests Stripe webhook handling at two levels: StripeWebhookSignature.Verify against a fixed body,
 * secret and clock, and the gateway endpoint driven through Harness. Each endpoint test pays or
 * creates something on the fake Stripe, asks it for a signed event body, sends that body through
 * HandleAsync and checks the status code and order id in the reply. The last theory feeds raw
 * event JSON to StripeEventReader.
 */
using System.Security.Cryptography;
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.Stripe.Tests;

/// <summary>The Stripe-Signature verdicts and the webhook endpoint's replies.</summary>
public sealed class WebhookTests
{
    private const string Secret = "whsec_test";
    /// <summary>
    /// Verify runs at this instant. The two Expired rows sit 1000 seconds before it and 400 seconds
    /// after it, so DefaultTolerance must reject a 400-second skew in either direction.
    /// </summary>
    private const long Now = 1_800_000_000;
    private static readonly byte[] Body = Encoding.UTF8.GetBytes("{\"id\":\"evt_1\"}");

    [Theory]
    [InlineData(null, nameof(StripeSignatureVerdict.Missing))]
    [InlineData("v1=abc", nameof(StripeSignatureVerdict.Malformed))]
    [InlineData("t=-5,v1=abc", nameof(StripeSignatureVerdict.Malformed))]
    [InlineData("t=1800000000,v1=00", nameof(StripeSignatureVerdict.Mismatch))]
    [InlineData("signed:1800000000", nameof(StripeSignatureVerdict.Valid))]
    [InlineData("signed:1799999000", nameof(StripeSignatureVerdict.Expired))]
    [InlineData("signed:1800000400", nameof(StripeSignatureVerdict.Expired))]
    public void VerifiesTheSignatureHeader(string? header, string expected)
    {
        // A "signed:" row is turned into a genuine header for its timestamp. A dummy v1=00 goes
        // first, so the Valid row only passes if Verify accepts any matching v1 entry rather than
        // just the first one.
        if (header?.StartsWith("signed:", StringComparison.Ordinal) == true)
        {
            var t = header["signed:".Length..];
            // The signed payload is the timestamp, a dot, then the body text, hashed with
            // HMAC-SHA256 keyed by the UTF-8 secret and written as lowercase hex.
            var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(t + "." + Encoding.UTF8.GetString(Body)));
            header = $"t={t},v1=00,v1={Convert.ToHexStringLower(mac)}";
        }

        var verdict = StripeWebhookSignature.Verify(
            Body, header, Secret, DateTimeOffset.FromUnixTimeSeconds(Now), StripeWebhookSignature.DefaultTolerance);

        Assert.Equal(Enum.Parse<StripeSignatureVerdict>(expected), verdict);
    }

    [Fact]
    public async Task RefusesAnOldDeliveryOnThePanelsClock()
    {
        var harness = new Harness();
        var sessionId = await harness.PayAsync();
        var (body, signature) = harness.Stripe.Webhook("checkout.session.completed", sessionId, Harness.WebhookSecret);

        // Six minutes on the panel's clock makes the same signature stale. The 400 reply shows
        // that the endpoint checks age against Harness.Clock.
        harness.Clock.Advance(TimeSpan.FromMinutes(6));

        Assert.Equal(400, (await harness.Gateway.HandleAsync(Call(body, signature), default)).StatusCode);
    }

    [Fact]
    public async Task RefusesEveryEventWithoutAWebhookSecret()
    {
        // A whitespace-only secret counts as no secret, so even a correctly signed event gets 503
        // and carries no order id.
        var harness = new Harness(("webhook_secret", " "));
        var sessionId = await harness.PayAsync();
        var (body, signature) = harness.Stripe.Webhook("checkout.session.completed", sessionId, Harness.WebhookSecret);

        var reply = await harness.Gateway.HandleAsync(Call(body, signature), default);

        Assert.Equal(503, reply.StatusCode);
        Assert.Null(reply.GatewayOrderId);
    }

    [Fact]
    public async Task FindsTheSessionOfAnEventThatNamesOnlyThePaymentIntent()
    {
        var harness = new Harness();
        var sessionId = await harness.PayAsync();
        // The dispute event names only the payment intent. The 200 reply still carries the
        // checkout session id, so the gateway must map the intent back to its session.
        var intent = (await harness.Gateway.GetStatusAsync(sessionId, default)).GatewayPaymentId!;
        var dispute = harness.Stripe.LoseDispute(intent);
        var (body, signature) = harness.Stripe.Webhook("charge.dispute.created", dispute, Harness.WebhookSecret);

        Assert.Equal(new PluginReply(200, sessionId), await harness.Gateway.HandleAsync(Call(body, signature), default));
    }

    [Fact]
    public async Task FailsClosedForAPaymentIntentEventWithoutAUsableSecretKey()
    {
        var paid = new Harness();
        var sessionId = await paid.PayAsync();
        var intent = (await paid.Gateway.GetStatusAsync(sessionId, default)).GatewayPaymentId!;
        var (body, signature) = paid.Stripe.Webhook("payment_intent.payment_failed", intent, Harness.WebhookSecret);
        // The event is signed correctly, but this harness only has a publishable key, so the
        // gateway cannot look the intent up and answers 503 instead of acknowledging.
        var keyless = new Harness(("secret_key", "pk_test_publishable"));

        Assert.Equal(503, (await keyless.Gateway.HandleAsync(Call(body, signature), default)).StatusCode);
    }

    [Fact]
    public async Task AcknowledgesAnEventItDoesNotActOn()
    {
        var harness = new Harness();
        var customer = await harness.CustomerAsync();
        var (body, signature) = harness.Stripe.Webhook("customer.created", customer, Harness.WebhookSecret);

        // An event type with no action is still acknowledged with 200 and no order id.
        Assert.Equal(new PluginReply(200), await harness.Gateway.HandleAsync(Call(body, signature), default));
    }

    [Theory]
    [InlineData("paid", nameof(StripeEventKind.SessionPaid))]
    [InlineData("no_payment_required", nameof(StripeEventKind.SessionPaid))]
    [InlineData("unpaid", nameof(StripeEventKind.SessionPaymentPending))]
    public void ReadsACompletedSessionByItsPaymentStatus(string paymentStatus, string expected)
    {
        // Doubled braces are escapes in the interpolated string. The JSON carries only the fields
        // the reader needs.
        var body = Encoding.UTF8.GetBytes(
            $"{{\"id\":\"evt_1\",\"type\":\"checkout.session.completed\",\"data\":{{\"object\":{{\"id\":\"cs_1\",\"payment_status\":\"{paymentStatus}\"}}}}}}");

        var outcome = new StripeEventReader().Read(body, StripeSignatureVerdict.Valid);

        Assert.Equal(Enum.Parse<StripeEventKind>(expected), outcome.Kind);
    }

    /// <summary>
    /// Wraps the body with a single Stripe-Signature header, the only header these tests send.
    /// </summary>
    private static PluginCall Call(byte[] body, string signature) => new(body, [new("Stripe-Signature", signature)]);
}
