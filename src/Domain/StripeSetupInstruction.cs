using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>Provider-native input for <c>IStripeStoredApi.CreateSetupSessionAsync</c>.</summary>
internal sealed record StripeSetupInstruction(
    string CustomerId,
    string ReturnUrl,
    IReadOnlyList<StripePaymentMethodType> MethodTypes,
    string Currency);

/// <summary>Provider-native output from Stripe setup session start or inspect.</summary>
internal sealed record StripeSetupSession(
    string Id,
    string? Url,
    StripeCheckoutStatus Status,
    string? CustomerId,
    StripeIntentStatus SetupStatus,
    StripePaymentMethod? Method);
