using Hostpanel.Sdk.Plugins.Endpoints;
using Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application;

/// <summary>
/// Takes one relayed Stripe webhook: refuses it unless its signature holds, and answers a valid
/// event with the Checkout Session it concerns, so that the panel reads that payment again.
/// </summary>
internal sealed class StripeWebhookEndpoint
{
    private const string SignatureHeader = "Stripe-Signature";
    private const int AcknowledgedStatus = 200;
    private const int RefusedStatus = 400;
    private const int UnavailableStatus = 503;

    private readonly string? _webhookSecret;
    private readonly IStripeEventReader _reader;
    private readonly TimeProvider _clock;
    private readonly IStripeApi? _api;
    private readonly ILogger _logger;

    /// <summary>Takes the webhook secret, the event reader, the clock, the API client (null when the key is unusable) and the logger.</summary>
    public StripeWebhookEndpoint(
        string? webhookSecret, IStripeEventReader reader, TimeProvider clock, IStripeApi? api, ILogger logger)
    {
        _webhookSecret = webhookSecret;
        _reader = reader;
        _clock = clock;
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// A 4xx for an event whose signature fails; a 5xx, which Stripe sends again, when no secret is
    /// set or the session cannot be looked up; otherwise a 200 naming the session, if any.
    /// </summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        // With no secret nothing can be verified, so every event is refused.
        if (string.IsNullOrWhiteSpace(_webhookSecret))
        {
            _logger.LogWarning("A Stripe event was refused: webhook_secret is not set");
            return new PluginReply(UnavailableStatus);
        }

        var verdict = StripeWebhookSignature.Verify(
            call.Body, call.Header(SignatureHeader), _webhookSecret, _clock.GetUtcNow(),
            StripeWebhookSignature.DefaultTolerance);
        if (verdict != StripeSignatureVerdict.Valid)
        {
            _logger.LogWarning("A Stripe event was refused: {Outcome}", StripeWebhookOutcome.Refused(verdict));
            return new PluginReply(RefusedStatus);
        }

        var outcome = _reader.Read(call.Body, verdict);
        if (outcome.Kind == StripeEventKind.Ignored || outcome.SessionId is not null)
        {
            return new PluginReply(AcknowledgedStatus, outcome.SessionId);
        }

        // Refunds, disputes and failed payments name only the payment intent.
        if (outcome.PaymentIntentId is not { } intentId)
        {
            return new PluginReply(AcknowledgedStatus);
        }

        if (_api is null)
        {
            _logger.LogWarning("Stripe event {EventId} needs a session lookup and secret_key is not usable", outcome.EventId);
            return new PluginReply(UnavailableStatus);
        }

        try
        {
            return new PluginReply(AcknowledgedStatus, await _api.FindCheckoutSessionIdAsync(intentId, ct));
        }
        catch (StripeApiException e)
        {
            _logger.LogWarning("The session of Stripe event {EventId} could not be looked up: {Error}", outcome.EventId, e.Message);
            return new PluginReply(UnavailableStatus);
        }
    }
}
