namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
/// The failure detail a charge attempt carries: its error code and its decline code.
/// </summary>
internal sealed record StripeAttemptFailure(string? Code, string? DeclineCode);
