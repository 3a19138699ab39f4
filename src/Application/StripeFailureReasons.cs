using System;
using System.Collections.Generic;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application;

/// <summary>
/// Maps Stripe's error and decline codes onto the SDK's normalised failure vocabulary.
/// A code that isn't listed maps to no reason, except under card_declined, which
/// always reads at least as a plain decline.
/// </summary>
internal static class StripeFailureReasons
{
    /// <summary>Stripe's error code for a card refusal; the decline code says why.</summary>
    private const string CardDeclined = "card_declined";

    /// <summary>
    /// Ordinal, so codes match exactly and case-sensitively. One table serves both error codes and
    /// decline codes, so an entry such as expired_card is matched whichever field carries it.
    /// </summary>
    private static readonly Dictionary<string, PaymentFailureReason> ByCode =
        new(StringComparer.Ordinal)
        {
            ["insufficient_funds"] = PaymentFailureReason.NotEnoughFunds,

            ["expired_card"] = PaymentFailureReason.CardExpired,
            ["expired_payment_method"] = PaymentFailureReason.CardExpired,

            ["incorrect_address"] = PaymentFailureReason.InvalidCardDetails,
            ["incorrect_cvc"] = PaymentFailureReason.InvalidCardDetails,
            ["incorrect_number"] = PaymentFailureReason.InvalidCardDetails,
            ["incorrect_pin"] = PaymentFailureReason.InvalidCardDetails,
            ["incorrect_postal_code"] = PaymentFailureReason.InvalidCardDetails,
            ["incorrect_zip"] = PaymentFailureReason.InvalidCardDetails,
            ["invalid_account"] = PaymentFailureReason.InvalidCardDetails,
            ["invalid_cvc"] = PaymentFailureReason.InvalidCardDetails,
            ["invalid_expiry_month"] = PaymentFailureReason.InvalidCardDetails,
            ["invalid_expiry_year"] = PaymentFailureReason.InvalidCardDetails,
            ["invalid_number"] = PaymentFailureReason.InvalidCardDetails,
            ["invalid_pin"] = PaymentFailureReason.InvalidCardDetails,

            ["authentication_required"] = PaymentFailureReason.AuthenticationFailed,
            ["authentication_not_handled"] = PaymentFailureReason.AuthenticationFailed,
            ["authentication_failure"] = PaymentFailureReason.AuthenticationFailed,
            ["payment_intent_authentication_failure"] = PaymentFailureReason.AuthenticationFailed,

            ["fraudulent"] = PaymentFailureReason.FraudSuspected,
            ["lost_card"] = PaymentFailureReason.FraudSuspected,
            ["stolen_card"] = PaymentFailureReason.FraudSuspected,
            ["pickup_card"] = PaymentFailureReason.FraudSuspected,
            ["merchant_blacklist"] = PaymentFailureReason.FraudSuspected,
            ["security_violation"] = PaymentFailureReason.FraudSuspected,

            ["card_velocity_exceeded"] = PaymentFailureReason.CardLimitExceeded,
            ["card_decline_rate_limit_exceeded"] = PaymentFailureReason.CardLimitExceeded,
            ["pin_try_exceeded"] = PaymentFailureReason.CardLimitExceeded,
            ["withdrawal_count_limit_exceeded"] = PaymentFailureReason.CardLimitExceeded,

            ["card_not_supported"] = PaymentFailureReason.CardBrandRejected,
            ["currency_not_supported"] = PaymentFailureReason.CardBrandRejected,
            ["service_not_allowed"] = PaymentFailureReason.CardBrandRejected,

            ["restricted_card"] = PaymentFailureReason.PaymentMethodBlocked,
            ["payment_method_restricted"] = PaymentFailureReason.PaymentMethodBlocked,
            ["transaction_not_allowed"] = PaymentFailureReason.PaymentMethodBlocked,
            ["not_permitted"] = PaymentFailureReason.PaymentMethodBlocked,
            ["stop_payment_order"] = PaymentFailureReason.PaymentMethodBlocked,
            ["revocation_of_authorization"] = PaymentFailureReason.PaymentMethodBlocked,
            ["revocation_of_all_authorizations"] = PaymentFailureReason.PaymentMethodBlocked,

            ["processing_error"] = PaymentFailureReason.PaymentMethodUnavailable,
            ["try_again_later"] = PaymentFailureReason.PaymentMethodUnavailable,
            ["issuer_not_available"] = PaymentFailureReason.PaymentMethodUnavailable,
            ["reenter_transaction"] = PaymentFailureReason.PaymentMethodUnavailable,
            ["approve_with_id"] = PaymentFailureReason.PaymentMethodUnavailable,

            ["generic_decline"] = PaymentFailureReason.CardDeclined,
            ["do_not_honor"] = PaymentFailureReason.CardDeclined,
            ["do_not_try_again"] = PaymentFailureReason.CardDeclined,
            ["call_issuer"] = PaymentFailureReason.CardDeclined,
            ["no_action_taken"] = PaymentFailureReason.CardDeclined,
            ["payment_method_customer_decline"] = PaymentFailureReason.CardDeclined,
            ["payment_method_provider_decline"] = PaymentFailureReason.CardDeclined,
        };

    /// <summary>
    /// The refusal an attempt's failure block describes, or null where the code is one
    /// this plugin doesn't recognise or the block names none. The decline code is trusted
    /// only under card_declined; a stale one riding on a retryable error is simply not
    /// matched.
    /// </summary>
    public static PaymentFailureReason? For(StripeAttemptFailure? failure)
    {
        // A missing block or a block without an error code gives no reason. A decline code on its
        // own is never read.
        if (failure?.Code is null)
        {
            return null;
        }

        // Handled apart: the decline code carries the reason here, and one this plugin
        // doesn't know still reads as a plain decline.
        if (string.Equals(failure.Code, CardDeclined, StringComparison.Ordinal))
        {
            // This branch never returns null. A missing or unlisted decline code still reads as
            // CardDeclined, and a listed one refines it, e.g. insufficient_funds gives
            // NotEnoughFunds.
            return failure.DeclineCode is not null && ByCode.TryGetValue(failure.DeclineCode, out var byDecline)
                ? byDecline
                : PaymentFailureReason.CardDeclined;
        }

        // Only non-decline error codes reach here, and only their own code is looked up, e.g.
        // authentication_required gives AuthenticationFailed. An unlisted code gives null, not a
        // generic decline.
        return ByCode.TryGetValue(failure.Code, out var byCode) ? byCode : null;
    }
}
