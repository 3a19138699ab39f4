using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>Everything the webhook receiver needs from one signed event.</summary>
/// <param name="AmountMinor">
/// In the smallest currency unit, when the event carries it; otherwise <c>null</c>.
/// </param>
/// <param name="CurrencyNumeric">ISO 4217 numeric, looked up from the alpha-3 sent.</param>
internal sealed record StripeWebhookOutcome(
    StripeSignatureVerdict Verdict,
    StripeEventKind Kind,
    string? EventId = null,
    string? SessionId = null,
    string? PaymentIntentId = null,
    string? ClientReferenceId = null,
    long? AmountMinor = null,
    string? CurrencyNumeric = null)
{
    /// <summary>An outcome that is not actionable in any way but the status answered.</summary>
    public static StripeWebhookOutcome Refused(StripeSignatureVerdict verdict) => new(
        Verdict: verdict,
        Kind: StripeEventKind.Ignored,
        EventId: null,
        SessionId: null,
        PaymentIntentId: null,
        ClientReferenceId: null,
        AmountMinor: null,
        CurrencyNumeric: null);
}
