using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;

/// <summary>Reads a webhook body into what the event is about.</summary>
internal interface IStripeEventReader
{
    /// <summary>The outcome of one event body, carrying the signature verdict it was checked with.</summary>
    StripeWebhookOutcome Read(ReadOnlySpan<byte> body, StripeSignatureVerdict verdict);
}
