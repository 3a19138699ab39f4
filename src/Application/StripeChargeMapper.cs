using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application;

/// <summary>
/// The one place a payment intent's status in Stripe's vocabulary becomes the host's charge
/// outcome, so a held payment reads the same whichever call produced it.
/// </summary>
internal static class StripeChargeMapper
{
    public static readonly StoredChargeResult Declined = new(StoredChargeOutcome.Declined);

    public static readonly StoredChargeResult Pending = new(StoredChargeOutcome.Pending);

    private const string NoActionPage = "the intent waits for the payer and names no https page";

    private const string NoReason = "the intent awaits a method and states no reason";

    private const string RetryableFailure = "the last attempt failed for a reason that can pass";

    private const string StateUnknown = "the intent is in a state this plugin does not know";

    /// <summary>
    /// Unknown is held with a warning. An enum value missing here throws, so adding a status needs
    /// a branch.
    /// </summary>
    public static StoredChargeResult Map(StripePaymentIntent intent, ILogger logger) => intent.Status switch
    {
        StripeIntentStatus.Succeeded => Succeeded(intent, logger),

        // Still being confirmed on the network.
        StripeIntentStatus.Processing => Pending,

        // The intent was handed back before it was confirmed.
        StripeIntentStatus.RequiresConfirmation => Pending,

        // Held, waiting to be captured.
        StripeIntentStatus.RequiresCapture => Pending,
        StripeIntentStatus.RequiresAction => AwaitingPayer(intent, logger),
        StripeIntentStatus.RequiresPaymentMethod => AfterAttempt(intent, logger),

        StripeIntentStatus.Canceled => Declined,

        StripeIntentStatus.Unknown => Hold(
            intent,
            logger,
            StateUnknown),

        _ => throw new ArgumentOutOfRangeException(nameof(intent), intent.Status, "Unhandled intent status."),
    };

    /// <summary>
    /// A succeeded intent is paid only when its received amount and currency can be read;
    /// otherwise it is held as pending.
    /// </summary>
    private static StoredChargeResult Succeeded(StripePaymentIntent intent, ILogger logger)
    {
        // Paid is reported only with a readable amount and currency; billing never records a
        // payment whose sum had to be guessed.
        if (!StripeReceivedMoney.TryRead(intent.Currency, intent.AmountReceived, out var money, out var refusal))
        {
            return Hold(intent, logger, refusal);
        }

        return new StoredChargeResult(
            StoredChargeOutcome.Paid,
            TransactionId: intent.Id,
            AmountMinor: money.AmountMinor,
            Currency: money.CurrencyNumeric);
    }

    private static StoredChargeResult AwaitingPayer(StripePaymentIntent intent, ILogger logger)
    {
        // Only an https page is handed on as a redirect; anything else leaves the charge pending
        // for an operator.
        if (!StripeUrls.IsHttps(intent.ActionUrl))
        {
            return Hold(intent, logger, NoActionPage);
        }

        return new StoredChargeResult(
            StoredChargeOutcome.RequiresAction,
            ActionUrl: intent.ActionUrl);
    }

    private static StoredChargeResult AfterAttempt(StripePaymentIntent intent, ILogger logger)
    {
        switch (intent.Error)
        {
            case StripePaymentError.None:
                return Hold(intent, logger, NoReason);

            // Unlike AwaitingPayer, this result carries no ActionUrl.
            case StripePaymentError.AuthenticationRequired:
                // The payer has to authenticate before the charge can go through.
                return new StoredChargeResult(StoredChargeOutcome.RequiresAction);

            case StripePaymentError.Retryable:
                return Hold(intent, logger, RetryableFailure);

            // An unknown refusal code is raised as an error instead of being read as a decline or
            // a hold.
            case StripePaymentError.Unrecognized:
                throw StripeApiException.UnrecognizedRefusal(intent.ErrorCode);

            case StripePaymentError.Declined:
                // Logged at Information, not Warning, because a decline is an expected end state.
                logger.LogInformation(
                    "Stripe refused payment intent {IntentId}: {Reason}",
                    intent.Id,
                    intent.ErrorCode ?? "unspecified");
                return Declined;

            default:
                throw new ArgumentOutOfRangeException(nameof(intent), intent.Error, "Unhandled payment error.");
        }
    }

    /// <summary>
    /// Every hold returns the one shared Pending instance, and only the warning tells holds apart.
    /// </summary>
    private static StoredChargeResult Hold(StripePaymentIntent intent, ILogger logger, string reason)
    {
        // Logged so an operator can check the intent in Stripe.
        logger.LogWarning(
            "Stripe payment intent {IntentId} is held as pending: {Reason}",
            intent.Id,
            reason);
        return Pending;
    }
}
