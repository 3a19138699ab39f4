using System;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

/// <summary>
/// The shape a Stripe PaymentIntent answers with, carried over intact into the provider's own
/// domain type, together with the refusal its error carries.
/// </summary>
internal static class StripePaymentIntentReader
{
    private const string RequiresPaymentMethodText = "requires_payment_method";
    private const string RequiresConfirmationText = "requires_confirmation";
    private const string RequiresActionText = "requires_action";
    private const string ProcessingText = "processing";
    private const string RequiresCaptureText = "requires_capture";
    private const string CanceledText = "canceled";
    private const string SucceededText = "succeeded";

    /// <summary>
    /// An object passed as error takes precedence over the intent's own last_payment_error. With
    /// neither, Error is None whatever the status, so read it together with the status.
    /// </summary>
    public static StripePaymentIntent FromJson(JsonElement element, JsonElement error = default)
    {
        var id = StripeJson.RequiredId(element);
        var lastError = StripeJson.Object(element, "last_payment_error");
        var problem = error.ValueKind == JsonValueKind.Object ? error : lastError;
        // Error is classified from both codes, while ErrorCode keeps only the first.
        var rawCode = StripeErrorCodes.Read(StripeJson.String(problem, "code"));
        var rawDecline = StripeErrorCodes.Read(StripeJson.String(problem, "decline_code"));
        var refusal = problem.ValueKind == JsonValueKind.Object
            ? StripeRefusalCodes.Classify(rawCode, rawDecline)
            : StripePaymentError.None;

        // ActionUrl stays null unless next_action holds a redirect_to_url object.
        var redirect = StripeJson.Object(StripeJson.Object(element, "next_action"), "redirect_to_url");

        return new StripePaymentIntent(
            id,
            ParseStatus(StripeJson.String(element, "status")),
            AmountReceived: StripeJson.Long(element, "amount_received"),
            Currency: StripeJson.String(element, "currency"),
            CustomerId: StripeJson.String(element, "customer"),
            ChargeKey: StripeJson.String(StripeJson.Object(element, "metadata"), "hostChargeKey"),
            Error: refusal,
            ErrorCode: rawCode,
            ActionUrl: StripeJson.String(redirect, "url"));
    }

    /// <summary>
    /// A missing data array throws, and a missing has_more reads as false, meaning no further page.
    /// </summary>
    public static StripePaymentIntentPage PageFromJson(JsonElement element)
        => new(
            StripeJson.Items(element, "data", item => FromJson(item)),
            StripeJson.Bool(element, "has_more"));

    /// <summary>
    /// This is an exact, case-sensitive match, and null or any other text gives Unknown. The
    /// setup-session reader also uses it for setup-intent statuses.
    /// </summary>
    internal static StripeIntentStatus ParseStatus(string? value)
        => value switch
        {
            RequiresPaymentMethodText => StripeIntentStatus.RequiresPaymentMethod,
            RequiresConfirmationText => StripeIntentStatus.RequiresConfirmation,
            RequiresActionText => StripeIntentStatus.RequiresAction,
            ProcessingText => StripeIntentStatus.Processing,
            RequiresCaptureText => StripeIntentStatus.RequiresCapture,
            CanceledText => StripeIntentStatus.Canceled,
            SucceededText => StripeIntentStatus.Succeeded,
            _ => StripeIntentStatus.Unknown
        };
}
