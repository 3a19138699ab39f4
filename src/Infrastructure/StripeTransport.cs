using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure;

/// <summary>
/// Sends requests to Stripe and reads the replies: the bearer key and the pinned version on
/// every one, the form encoding, the size caps, the timeout, and the way a reply comes back
/// as either data for the caller or a failure that says what went wrong.
/// </summary>
internal sealed class StripeTransport
{
    /// <summary>Where every request is sent.</summary>
    public const string BaseUrl = "https://api.stripe.com";

    /// <summary>
    /// The Stripe API version the plugin was written against. Pinning it keeps a response the
    /// decoders expect from changing shape when Stripe moves its default on.
    /// </summary>
    public const string ApiVersion = "2024-06-20";

    /// <summary>
    /// These header names are added by CreateRequest.
    /// </summary>
    private const string IdempotencyHeader = "Idempotency-Key";
    private const string VersionHeader = "Stripe-Version";
    private const string BearerScheme = "Bearer";

    // The largest reply the plugin reads. Stripe's own responses are far below this; the cap is
    // what stops a misdirected address, or a response the host did not mean to follow onto the
    // network, from filling the process's memory.
    public const int MaxResponseBytes = 1024 * 1024;

    /// <summary>
    /// The same span is passed to both the send and the bounded body read.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    // The only address a reply may come from. A response can end up elsewhere only if something
    // downstream of the client follows a Location header; this keeps that case a typed failure
    // instead of a request the plugin did not mean to make.
    private static readonly Uri ExpectedAddress = new(BaseUrl);

    private readonly HttpClient _http;
    private readonly string _secretKey;
    private readonly PluginHttp _pluginHttp;

    /// <summary>
    /// Wraps a configured client: the base address is <see cref="BaseUrl"/> and nothing
    /// redirects, so a reply cannot take the request somewhere else.
    /// </summary>
    /// <param name="http">The HTTP client.</param>
    /// <param name="secretKey">The merchant key, already validated.</param>
    /// <param name="clock">The host's clock, for the request deadlines.</param>
    public StripeTransport(HttpClient http, string secretKey, TimeProvider clock)
    {
        _http = http;
        _secretKey = secretKey;
        // Request deadlines come from the host's clock.
        _pluginHttp = new PluginHttp(clock);
    }

    /// <summary>
    /// True when a client wraps the same key, so a factory can reuse one across the different
    /// surfaces instead of holding a client per surface.
    /// </summary>
    /// <param name="secretKey">The merchant key to compare.</param>
    /// <returns>Whether the transports are the same key.</returns>
    public bool UsesKey(string secretKey)
    {
        // Ordinal comparison, so only an exact, case-sensitive match counts.
        return string.Equals(_secretKey, secretKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Sends one request and returns the data in the reply, or throws a
    /// <see cref="StripeApiException"/> describing what the reply meant.
    /// </summary>
    /// <param name="method">The HTTP method.</param>
    /// <param name="path">The path after the host, beginning with a slash.</param>
    /// <param name="form">The fields to send; null sends no body.</param>
    /// <param name="idempotencyKey">A key that makes a retry of a mutation safe.</param>
    /// <param name="ct">Cancels the exchange.</param>
    /// <returns>The data object of a successful reply.</returns>
    public async Task<JsonElement> SendAsync(
        HttpMethod method,
        string path,
        IReadOnlyList<KeyValuePair<string, string>>? form,
        string? idempotencyKey,
        CancellationToken ct)
    {
        // Any non-success reply throws here. Callers that need the body of a failed reply use
        // ExchangeAsync.
        var reply = await ExchangeAsync(method, path, form, idempotencyKey, ct);

        return reply.RequireSuccess();
    }

    /// <summary>
    /// Sends one request and hands back what Stripe said, whatever the status: a payment
    /// intent Stripe declined arrives as a failed reply that still says exactly what happened,
    /// which a caller reading an attempt needs rather than a thrown exception.
    /// </summary>
    /// <param name="method">The HTTP method.</param>
    /// <param name="path">The path after the host, beginning with a slash.</param>
    /// <param name="form">The fields to send; null sends no body.</param>
    /// <param name="idempotencyKey">A key that makes a retry of a mutation safe.</param>
    /// <param name="ct">Cancels the exchange.</param>
    /// <returns>The reply, success or not.</returns>
#pragma warning disable CA1031 // Transport failures are mapped to typed domain failures for the host.
    public async Task<StripeReply> ExchangeAsync(
        HttpMethod method,
        string path,
        IReadOnlyList<KeyValuePair<string, string>>? form,
        string? idempotencyKey,
        CancellationToken ct)
    {
        // The request and its form content are disposed when the exchange ends, whether it
        // succeeds or throws.
        using var request = CreateRequest(method, path, form, idempotencyKey);

        // Status stays 0 if the failure comes before any response, so a 0 on the failure means
        // nothing was received.
        var status = 0;

        try
        {
            using var response = await _pluginHttp.SendAsync(_http, request, RequestTimeout, ct);
            // The status is recorded before the host and size checks, so a redirect or oversize
            // failure still carries it.
            status = (int)response.StatusCode;

            // The host is checked before any of the body is read.
            PluginHttp.EnsureFinalHost(response, ExpectedAddress);

            var bytes = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, RequestTimeout, ct);
            // A body that is not JSON becomes a default element, and the status alone then decides
            // the outcome.
            var body = ParseBody(Encoding.UTF8.GetString(bytes));

            return new StripeReply(status, body);
        }
        catch (PluginHttpException fault)
        {
            // Only PluginHttpException is translated. Any other exception propagates as it is.
            throw ToStripeFailure(fault, status);
        }
    }
#pragma warning restore CA1031

    private HttpRequestMessage CreateRequest(
        HttpMethod method,
        string path,
        IReadOnlyList<KeyValuePair<string, string>>? form,
        string? idempotencyKey)
    {
        var request = new HttpRequestMessage(method, BaseUrl + path);

        request.Headers.Authorization = new AuthenticationHeaderValue(BearerScheme, _secretKey);
        request.Headers.Add(VersionHeader, ApiVersion);

        // Only mutations that pass a key get the header. GETs pass null.
        if (idempotencyKey is not null)
        {
            request.Headers.Add(IdempotencyHeader, idempotencyKey);
        }

        if (form is not null)
        {
            // Keys are form-encoded as well as values, brackets included.
            request.Content = new FormUrlEncodedContent(form);
        }

        return request;
    }

    private static StripeApiException ToStripeFailure(PluginHttpException fault, int status)
    {
        // Any fault not listed here is reported as a transport error.
        return fault.Fault switch
        {
            PluginHttpFault.Timeout => new StripeApiException(StripeFailureKind.Timeout, status, "timeout", null),
            PluginHttpFault.OversizedResponse => StripeApiException.InvalidResponse(status),
            PluginHttpFault.RedirectedAway => new StripeApiException(StripeFailureKind.RedirectedAway, status, "redirected_away", null),
            _ => new StripeApiException(StripeFailureKind.Transport, status, "transport_error", null),
        };
    }

    [SuppressMessage(
        "Microsoft.Design",
        "CA1031:Do not catch general exception types",
        Justification = "A body that is not JSON is turned into an empty document; the status code still decides the outcome.")]
    private static JsonElement ParseBody(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);

            // The root is cloned because the document is disposed on return.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // The default element has ValueKind Undefined.
            return default;
        }
    }
}
