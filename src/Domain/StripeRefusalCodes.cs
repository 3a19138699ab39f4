/*
 * Turns a Stripe error's top-level code and optional decline code into a StripePaymentError.
 * Classify tries the top-level code against the authentication, retryable and final sets, and
 * hands a card_declined code to ClassifyDecline, which judges the decline code on its own. Every
 * set compares ordinally, so a code that differs only in case falls through to Unrecognized.
 */
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>Maps Stripe decline / error codes to panel payment error semantics.</summary>
/// <remarks>
/// Sets follow Stripe's published decline-code taxonomy in
/// https://docs.stripe.com/declines/codes (body error.code / error.decline_code).
/// </remarks>
internal static class StripeRefusalCodes
{
    /// <summary>
    /// Matched only as the top-level code. It is in none of the sets, so it always reaches
    /// ClassifyDecline.
    /// </summary>
    private const string CardDeclined = "card_declined";

    /// <summary>
    /// Consulted at both levels. Classify checks it against the top-level code, and ClassifyDecline
    /// checks it against the decline code, so either can yield AuthenticationRequired.
    /// </summary>
    private static readonly HashSet<string> Authentication = new(StringComparer.Ordinal)
    {
        // https://docs.stripe.com/api/errors
        "authentication_required",
        "authentication_not_handled",
    };

    /// <summary>'card_declined' outcomes that are worth retrying.</summary>
    private static readonly HashSet<string> RetryableDeclineCodes = new(StringComparer.Ordinal)
    {
        "approve_with_id",
        "issuer_not_available",
        "processing_error",
        "reenter_transaction",
        "try_again_later",
    };

    /// <summary>Terminal 'card_declined' outcomes: the card or the issuer refused this charge itself.</summary>
    private static readonly HashSet<string> FinalDeclineCodes = new(StringComparer.Ordinal)
    {
        "call_issuer",
        "card_not_supported",
        "card_velocity_exceeded",
        "currency_not_supported",
        "do_not_honor",
        "do_not_try_again",
        "duplicate_transaction",
        "expired_card",
        "fraudulent",
        "generic_decline",
        "incorrect_address",
        "incorrect_cvc",
        "incorrect_number",
        "incorrect_pin",
        "incorrect_zip",
        "insufficient_funds",
        "invalid_account",
        "invalid_amount",
        "invalid_cvc",
        "invalid_expiry_month",
        "invalid_expiry_year",
        "invalid_number",
        "invalid_pin",
        "lost_card",
        "merchant_blacklist",
        "new_account_information_available",
        "no_action_taken",
        "not_permitted",
        "offline_pin_required",
        "online_or_offline_pin_required",
        "pickup_card",
        "pin_try_exceeded",
        "restricted_card",
        "revocation_of_all_authorizations",
        "revocation_of_authorization",
        "security_violation",
        "service_not_allowed",
        "stolen_card",
        "stop_payment_order",
        "testmode_decline",
        "transaction_not_allowed",
        "withdrawal_count_limit_exceeded",
    };

    /// <summary>Error codes Stripe returns outside a 'card_declined' that are final declines.</summary>
    private static readonly HashSet<string> FinalCodes = new(StringComparer.Ordinal)
    {
        // card / customer actions
        "authentication_failure",
        "card_decline_rate_limit_exceeded",
        "expired_card",
        "expired_payment_method",
        "incorrect_address",
        "incorrect_cvc",
        "incorrect_number",
        "incorrect_postal_code",
        "incorrect_zip",
        "insufficient_funds",
        "invalid_cvc",
        "invalid_expiry_month",
        "invalid_expiry_year",
        "invalid_number",
        "payment_intent_authentication_failure",
        "payment_method_customer_decline",
        "payment_method_provider_decline",
        "payment_method_restricted",
        // 'processing_error', 'try_again_later', 'issuer_not_available', 'rate_limit', 'lock_timeout',
        // 'api_error' and 'payment_method_not_available' are the retryable members on purpose.
    };

    /// <summary>
    /// Called only for a card_declined code. The decline code alone decides the result here.
    /// </summary>
    private static StripePaymentError ClassifyDecline(string? declineCode)
    {
        // A card_declined with no decline code counts as a firm decline. A null top-level code, by
        // contrast, is Unrecognized.
        if (declineCode is null || FinalDeclineCodes.Contains(declineCode))
        {
            return StripePaymentError.Declined;
        }

        // Checked after the final set, so a decline code listed as final stays Declined even if
        // the authentication set also held it.
        if (Authentication.Contains(declineCode))
        {
            return StripePaymentError.AuthenticationRequired;
        }

        // A decline code in no set becomes Unrecognized rather than Declined. For example,
        // card_declined with an unlisted decline code gives Unrecognized.
        return RetryableDeclineCodes.Contains(declineCode) ? StripePaymentError.Retryable : StripePaymentError.Unrecognized;
    }

    /// <summary>
    /// Several names here also appear in RetryableDeclineCodes. As top-level codes they reach this
    /// set before the card_declined arm, so they are Retryable whatever decline code comes with
    /// them.
    /// </summary>
    private static readonly HashSet<string> RetryableCodes = new(StringComparer.Ordinal)
    {
        // transient Stripe conditions
        "processing_error",
        "try_again_later",
        "issuer_not_available",
        "rate_limit",
        "lock_timeout",
        "api_error",
        // the customer moved to another payment method; the next attempt uses the new one
        "payment_method_not_available",
    };

    /// <summary>
    /// The arms run in order: authentication, then retryable, then card_declined, then final. For
    /// example, rate_limit gives Retryable, expired_card gives Declined through FinalCodes, and
    /// card_declined with insufficient_funds gives Declined through ClassifyDecline.
    /// </summary>
    public static StripePaymentError Classify(string? code, string? declineCode) => code switch
    {
        null => StripePaymentError.Unrecognized,
        _ when Authentication.Contains(code) => StripePaymentError.AuthenticationRequired,
        _ when RetryableCodes.Contains(code) => StripePaymentError.Retryable,
        CardDeclined => ClassifyDecline(declineCode),
        _ when FinalCodes.Contains(code) => StripePaymentError.Declined,
        _ => StripePaymentError.Unrecognized,
    };
}
