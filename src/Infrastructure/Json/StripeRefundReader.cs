using System;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

/// <summary>
/// The shape a Stripe refund answers with, kept separate from the checkout-session reader the
/// way the PaymentIntent reader is.
/// </summary>
internal static class StripeRefundReader
{
    // The statuses Stripe sends. Anything outside this set still parses (to Unknown) rather
    // than throwing, so one odd value does not hide the refund's id.
    private const string PendingText = "pending";
    private const string RequiresActionText = "requires_action";
    private const string SucceededText = "succeeded";
    private const string FailedText = "failed";
    private const string CanceledText = "canceled";

    /// <summary>
    /// The id is required and throws when absent, while a missing status only reads as Unknown.
    /// </summary>
    public static StripeRefund FromJson(JsonElement element)
        => new(StripeJson.RequiredId(element), ParseStatus(StripeJson.String(element, "status")));

    /// <summary>
    /// This is an exact, case-sensitive match, so "Succeeded" or null reads as Unknown.
    /// </summary>
    internal static StripeRefundStatus ParseStatus(string? value)
        => value switch
        {
            PendingText => StripeRefundStatus.Pending,
            RequiresActionText => StripeRefundStatus.RequiresAction,
            SucceededText => StripeRefundStatus.Succeeded,
            FailedText => StripeRefundStatus.Failed,
            CanceledText => StripeRefundStatus.Canceled,
            _ => StripeRefundStatus.Unknown
        };
}
