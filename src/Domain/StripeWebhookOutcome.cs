using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>Everything the webhook receiver needs from one signed event.</summary>
/// <param name="AmountMinor">
/// In the smallest currency unit, when the event carries it; otherwise <c>null</c>.
/// </param>
/// <param name="Currency">ISO 4217 alpha-3 as sent.</param>
internal sealed record StripeWebhookOutcome(
    StripeSignatureVerdict Verdict,
    StripeEventKind Kind,
    string? EventId,
    string? SessionId,
    string? PaymentIntentId,
    string? OrderNumber,
    long? AmountMinor,
    string? Currency)
{
    /// <summary>An outcome that is not actionable in any way but the status answered.</summary>
    public static StripeWebhookOutcome Refused(StripeSignatureVerdict verdict) => new(
        Verdict: verdict,
        Kind: StripeEventKind.Ignored,
        EventId: null,
        SessionId: null,
        PaymentIntentId: null,
        OrderNumber: null,
        AmountMinor: null,
        Currency: null);
}
