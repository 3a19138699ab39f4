/*
 * Drives StripeTransport directly, through an HttpClient over ReplyHandler, to check how unusable
 * replies, oversized bodies, answers from another host and timeouts become StripeApiException
 * kinds. It then uses a Harness for the health check's verdicts and for ids and keys that are
 * refused before any request. Transport builds a transport with a fixed test key and an optional
 * clock, and Reply ties each response to its request.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Stripe.Infrastructure;

namespace Renrelia.Hostpanel.Plugins.Stripe.Tests;

/// <summary>The transport's faults, the connection check's verdicts, and ids refused before any request.</summary>
public sealed class TransportTests
{
    /// <summary>
    /// A 404 with an error body is an HttpStatus failure and the only case flagged as a missing
    /// resource. 429 is RateLimited, a 503 with HTML is ServerError, and a 200 whose body is a JSON
    /// array instead of an object is InvalidResponse.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "{\"error\":{\"type\":\"invalid_request_error\",\"code\":\"resource_missing\"}}", nameof(StripeFailureKind.HttpStatus))]
    [InlineData(HttpStatusCode.TooManyRequests, "{\"error\":{\"type\":\"rate_limit_error\"}}", nameof(StripeFailureKind.RateLimited))]
    [InlineData(HttpStatusCode.ServiceUnavailable, "<html>", nameof(StripeFailureKind.ServerError))]
    [InlineData(HttpStatusCode.OK, "[]", nameof(StripeFailureKind.InvalidResponse))]
    public async Task TurnsAnUnusableReplyIntoAStripeFailure(HttpStatusCode status, string body, string kind)
    {
        var transport = Transport((request, _) => Task.FromResult(Reply(request, status, body)));

        var error = await Assert.ThrowsAsync<StripeApiException>(() => transport.SendAsync(HttpMethod.Get, "/v1/account", null, null, default));

        // The HTTP status is kept on the exception in every case, including the 200.
        Assert.Equal((Enum.Parse<StripeFailureKind>(kind), (int)status), (error.Kind, error.HttpStatus));
        Assert.Equal(status == HttpStatusCode.NotFound, error.IsMissingResource);
    }

    [Fact]
    public async Task RefusesABodyOverTheCapAndAnAnswerFromAnotherHost()
    {
        // One ASCII character past MaxResponseBytes is enough for the body to be refused.
        var oversized = Transport((request, _) => Task.FromResult(Reply(request, HttpStatusCode.OK, new string(' ', StripeTransport.MaxResponseBytes + 1))));
        var redirected = Transport((request, _) =>
        {
            // Rewriting RequestUri in the handler makes the answer appear to come from another
            // host, which must be rejected as RedirectedAway.
            request.RequestUri = new Uri("https://elsewhere.test/v1/account");
            return Task.FromResult(Reply(request, HttpStatusCode.OK, "{\"id\":\"acct_1\"}"));
        });

        var tooBig = await Assert.ThrowsAsync<StripeApiException>(() => oversized.SendAsync(HttpMethod.Get, "/v1/account", null, null, default));
        var away = await Assert.ThrowsAsync<StripeApiException>(() => redirected.SendAsync(HttpMethod.Get, "/v1/account", null, null, default));

        Assert.Equal(StripeFailureKind.InvalidResponse, tooBig.Kind);
        Assert.Equal(StripeFailureKind.RedirectedAway, away.Kind);
    }

    [Fact]
    public async Task TimesOutOnTheGivenClock()
    {
        var clock = new FakeTimeProvider();
        var transport = Transport(async (request, ct) =>
        {
            // The handler never replies on its own; only the transport's timeout can cancel it.
            await Task.Delay(Timeout.Infinite, ct);
            return Reply(request, HttpStatusCode.OK, "{}");
        }, clock);

        var sending = transport.SendAsync(HttpMethod.Get, "/v1/account", null, null, default);
        // Nothing completes until the clock moves, which shows that the timeout runs on the given
        // TimeProvider and not on real time.
        Assert.False(sending.IsCompleted);
        // Advancing 31 seconds passes the timeout, so the send fails with Timeout.
        clock.Advance(TimeSpan.FromSeconds(31));

        Assert.Equal(StripeFailureKind.Timeout, (await Assert.ThrowsAsync<StripeApiException>(() => sending)).Kind);
    }

    /// <summary>
    /// Either secret_key value here makes the instance Unhealthy, while an empty webhook secret
    /// only degrades it.
    /// </summary>
    [Theory]
    [InlineData("secret_key", "pk_test_publishable", PluginHealth.Unhealthy)]
    [InlineData("secret_key", "sk_test_someone_else", PluginHealth.Unhealthy)]
    [InlineData("webhook_secret", "", PluginHealth.Degraded)]
    public async Task ReportsTheConnectionsHealth(string setting, string value, PluginHealth expected)
        => Assert.Equal(expected, (await new Harness((setting, value)).Gateway.GetStatusAsync(CancellationToken.None)).Health);

    [Fact]
    public async Task RefusesMalformedIdsAndKeysBeforeAnyRequest()
    {
        var harness = new Harness();
        var gateway = harness.Gateway;
        // Each call carries one malformed input: a path-traversing session id, a query in a refund
        // id, a space in a client id, ids with the wrong prefix, spaces in a key, a zero amount,
        // or a plain-http return URL.
        Func<Task>[] calls =
        [
            () => gateway.GetStatusAsync("cs_1/../../v1/account", default),
            () => gateway.GetRefundStateAsync(new() { RefundId = "R", GatewayOrderId = "cs_1", AmountMinor = 1 }, "re_1?x=1", default),
            () => gateway.EnsureCustomerAsync(new("client 1", null, null), default),
            () => gateway.ListMethodsAsync("cust_1", default),
            () => gateway.RemoveMethodAsync("cus_1", "card_1", default),
            () => gateway.FindChargeAsync("cus_1", "key with spaces", default),
            () => gateway.ChargeAsync(Harness.Charge("cus_1", "pm_1", "charge-1") with { AmountMinor = 0 }, default),
            () => gateway.BeginSaveMethodAsync(new("cus_1", "http://panel.test/return"), default),
        ];

        foreach (var call in calls)
        {
            // ThrowsAnyAsync also accepts subclasses such as ArgumentOutOfRangeException.
            await Assert.ThrowsAnyAsync<ArgumentException>(call);
        }

        // The empty recorder shows that none of the refusals reached Stripe.
        Assert.Empty(harness.Recorder.Requests);
        // A well-formed but unknown setup id completes with Saved false instead of throwing.
        Assert.False((await gateway.CompleteSaveMethodAsync("seti_1", default))!.Saved);
    }

    private static StripeTransport Transport(
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> reply, TimeProvider? clock = null)
        => new(new HttpClient(new ReplyHandler(reply)), "sk_test_1", clock ?? TimeProvider.System);

    /// <summary>
    /// Setting RequestMessage lets the redirect test hand back the request whose URI the handler
    /// rewrote.
    /// </summary>
    private static HttpResponseMessage Reply(HttpRequestMessage request, HttpStatusCode status, string body)
        => new(status) { RequestMessage = request, Content = new StringContent(body) };
}
