using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>Stripe refund object snapshot — only the fields the panel needs to record the outcome.</summary>
internal sealed record StripeRefund(string Id, StripeRefundStatus Status);
