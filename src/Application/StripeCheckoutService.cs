/*
 * Turns the host's payment requests into Stripe Checkout Session calls through IStripeApi and maps
 * Stripe's answers back into the host's session, status, refund and cancel results. Payment
 * creation checks the instruction, settles the currency against the instance's configured one,
 * builds line items and an idempotency key, and then opens a session. Status checks and
 * cancellation both read the session first; cancellation asks Stripe to expire the session only
 * while it is neither expired nor paid, and reads it again if that request fails. Both refund
 * entry points share OpenRefundAsync, which uses a supplied payment intent directly or looks it up
 * from the session.
 */
using System.Collections.Generic;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application;

internal sealed class StripeCheckoutService
{
    private const int MaxReferenceLength = 200;
    private const string AutoLocale = "auto";
    /// <summary>
    /// Reason that Hold logs when Stripe returns a session whose id is not the one asked for.
    /// </summary>
    private const string SessionIdDiffers = "the session id differs from the requested one";
    private const string DisputeLostRawStatus = "dispute_lost";
    private const string MissingRawStatus = "missing";

    private readonly IStripeApi _api;
    private readonly string _currency;
    private readonly bool _multiCurrency;
    private readonly StripeCheckoutOptions _options;
    private readonly ILogger _logger;

    public StripeCheckoutService(IStripeApi api, string currency, bool multiCurrency, StripeCheckoutOptions options, ILogger logger)
    {
        _api = api;
        _currency = currency;
        _multiCurrency = multiCurrency;
        _options = options;
        _logger = logger;
    }

    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // Zero or negative amounts are refused before any Stripe call.
        if (instruction.AmountMinor <= 0)
            throw new ArgumentOutOfRangeException(nameof(instruction), "A payment needs an amount above zero.");
        // A relative path or a plain http address fails here, so only absolute https return
        // addresses reach Stripe.
        if (!Uri.TryCreate(instruction.ReturnUrl, UriKind.Absolute, out var returnUri) || returnUri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("The return URL must be an absolute https address.", nameof(instruction));

        var currency = ResolveCurrency(instruction.Currency);
        var amount = StripeAmount.ToStripe(instruction.AmountMinor, currency);
        var orderNumber = StripeText.Truncate(instruction.OrderNumber, MaxReferenceLength);
        // A blank description falls back to "Order " plus the already truncated order number, and
        // the result is cut to the line item name limit.
        var description = StripeText.Truncate(
            string.IsNullOrWhiteSpace(instruction.Description) ? "Order " + orderNumber : instruction.Description.Trim(),
            StripeLineItems.MaxNameLength);

        var lines = StripeLineItems.Choose(instruction.Lines, description, amount, currency);
        // The customer reference is sent only when saving the payment method was asked for and the
        // reference passes StripeIds.IsCustomer; otherwise the session gets no customer.
        var customer = instruction.SavePaymentMethod && StripeIds.IsCustomer(instruction.CustomerRef) ? instruction.CustomerRef : null;
        var email = StripeText.Email(instruction.PayerEmail);
        // The shape is the payer email, the options fingerprint and, only when it is non-empty,
        // the line item fingerprint, each on its own line. Together with the order number, amount,
        // currency, return URL and customer, it forms the input to the idempotency key.
        var shape = email + "\n" + _options.Fingerprint();
        var detail = StripeLineItems.Fingerprint(lines, description, amount);
        if (detail.Length > 0) shape += "\n" + detail;
        var idempotencyKey = StripeIdempotency.CheckoutKey(
            orderNumber, instruction.AmountMinor, currency, instruction.ReturnUrl, customer, shape);

        var created = await _api.CreateCheckoutSessionAsync(new StripeCheckoutInstruction(
            orderNumber,
            description,
            instruction.ReturnUrl,
            currency,
            lines,
            LocaleFor(instruction.Language),
            customer,
            email,
            _options,
            idempotencyKey), ct);

        // Without a page address there is nowhere to send the payer, so such a session throws
        // instead of being returned.
        if (string.IsNullOrEmpty(created.Url)) throw new InvalidOperationException("Stripe opened a session without a payment page address.");
        _logger.LogInformation("Opened Stripe Checkout Session {SessionId} for order {OrderNumber}", created.Id, orderNumber);
        return new PaymentSession(created.Id, created.Url);
    }

    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        StripeCheckoutSession session;
        try
        {
            session = await _api.GetCheckoutSessionAsync(gatewayOrderId, ct);
        }
        catch (StripeApiException e) when (e.IsMissingResource)
        {
            _logger.LogWarning("Stripe does not know Checkout Session {SessionId}", gatewayOrderId);
            // A session id that Stripe reports as missing is treated as a failed payment, with the
            // raw status "missing".
            return new GatewayPaymentStatus(GatewayPaymentState.Failed, rawStatus: MissingRawStatus);
        }

        // The raw status joins the session status and the payment status with a slash,
        // lower-cased.
        var raw = $"{session.Status}/{session.PaymentStatus}".ToLowerInvariant();
        if (session.PaymentStatus == StripePaymentStatus.Paid)
            return MapPaidStatus(session, raw, gatewayOrderId);

        // An unpaid session is Failed only once it has expired; in every other state it stays
        // Pending. Both results carry the failure reason that StripeFailureReasons derives.
        var reason = StripeFailureReasons.For(session.Failure);
        return session.Status == StripeCheckoutStatus.Expired
            ? new GatewayPaymentStatus(GatewayPaymentState.Failed, rawStatus: raw) { FailureReason = reason }
            : new GatewayPaymentStatus(GatewayPaymentState.Pending, rawStatus: raw) { FailureReason = reason };
    }

    /// <summary>
    /// Passes no currency or transaction id for OpenRefundAsync's shortcut, and returns only the
    /// refund's id, whatever state Stripe gives it.
    /// </summary>
    public async Task<string> RefundAsync(string gatewayOrderId, long amountMinor, string idempotencyKey, CancellationToken ct)
        => (await OpenRefundAsync(gatewayOrderId, amountMinor, null, null, idempotencyKey, ct)).Id;

    public async Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        // The idempotency key comes from the host's refund id. A refund that Stripe reports as
        // failed or canceled throws instead of returning a Failed result.
        var refund = await OpenRefundAsync(
            instruction.GatewayOrderId, instruction.AmountMinor, instruction.Currency,
            instruction.TransactionId, StripeIdempotency.RefundKey(instruction.RefundId), ct);
        var result = ToRefundResult(refund);
        if (result.State == PaymentRefundState.Failed) throw new InvalidOperationException("Stripe did not take the refund.");
        return result;
    }

    public async Task<PaymentRefundResult> GetRefundStateAsync(string gatewayReference, CancellationToken ct)
        => ToRefundResult(await _api.GetRefundAsync(gatewayReference, ct));

    public async Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct)
    {
        StripeCheckoutSession session;
        try
        {
            session = await _api.GetCheckoutSessionAsync(gatewayOrderId, ct);
        }
        catch (StripeApiException e) when (e.IsMissingResource)
        {
            _logger.LogWarning("Stripe does not know Checkout Session {SessionId}", gatewayOrderId);
            // A session Stripe does not know is reported as AlreadyPaid, with no session id.
            return new PaymentCancelResult(PaymentCancelOutcome.AlreadyPaid, null);
        }

        // An expired or paid session returns at this point, without an expire request.
        var already = CancelResultFor(session);
        if (already != null) return already;

        try
        {
            var expired = await _api.ExpireCheckoutSessionAsync(session.Id, ct);
            _logger.LogInformation("Expired Stripe Checkout Session {SessionId}", expired.Id);
            return new PaymentCancelResult(PaymentCancelOutcome.Cancelled, expired.Id);
        }
        catch (StripeApiException)
        {
            // Another caller may have expired it between the read and this request; confirm
            // before reporting the session refused.
            var reread = CancelResultFor(await _api.GetCheckoutSessionAsync(session.Id, ct));
            // If the new read still shows a session that is open and unpaid, the original Stripe
            // error is rethrown.
            if (reread == null) throw;
            return reread;
        }
    }

    /// <summary>
    /// Expired is checked first, so a session that is both expired and paid reports
    /// AlreadyCancelled. A Complete status counts as paid even when the payment status is not Paid.
    /// Null means the session can still be expired.
    /// </summary>
    private static PaymentCancelResult CancelResultFor(StripeCheckoutSession session)
    {
        if (session.Status == StripeCheckoutStatus.Expired)
            return new PaymentCancelResult(PaymentCancelOutcome.AlreadyCancelled, session.Id);
        if (session.Status == StripeCheckoutStatus.Complete || session.PaymentStatus == StripePaymentStatus.Paid)
            return new PaymentCancelResult(PaymentCancelOutcome.AlreadyPaid, session.Id);
        return null;
    }

    /// <summary>
    /// The session read is skipped only when the transaction id looks like a payment intent, the
    /// currency resolves to an alphabetic code, and the order id looks like a Checkout Session id.
    /// Otherwise the session must be paid and hold a payment intent, and its currency is used, with
    /// the configured currency as the fallback.
    /// </summary>
    private async Task<StripeRefund> OpenRefundAsync(
        string gatewayOrderId, long amountMinor, string currencyNumeric, string transactionId,
        string idempotencyKey, CancellationToken ct)
    {
        if (amountMinor <= 0)
            throw new ArgumentOutOfRangeException(nameof(amountMinor), "A refund needs an amount above zero.");

        var currency = StripeCurrency.FindAlpha(currencyNumeric);
        string intentId;
        string sessionId;
        if (StripeIds.IsPaymentIntent(transactionId) && currency != null && StripeIds.IsCheckoutSession(gatewayOrderId))
        {
            intentId = transactionId;
            sessionId = gatewayOrderId;
        }
        else
        {
            var session = await _api.GetCheckoutSessionAsync(gatewayOrderId, ct);
            if (session.PaymentStatus != StripePaymentStatus.Paid || string.IsNullOrEmpty(session.PaymentIntentId))
                throw new InvalidOperationException("The Stripe session holds no captured payment to refund.");
            intentId = session.PaymentIntentId;
            currency = session.Currency ?? RequireCurrency();
            sessionId = session.Id;
        }

        var refund = await _api.CreateRefundAsync(
            new StripeRefundInstruction(intentId, StripeAmount.ToStripe(amountMinor, currency), sessionId, idempotencyKey), ct);
        _logger.LogInformation("Issued Stripe refund {RefundId} for session {SessionId}", refund.Id, sessionId);
        return refund;
    }

    /// <summary>
    /// Succeeded maps to Completed, Failed or Canceled maps to Failed, and every other status,
    /// including any new one, stays Pending.
    /// </summary>
    private static PaymentRefundResult ToRefundResult(StripeRefund refund) => refund.Status switch
    {
        StripeRefundStatus.Succeeded => PaymentRefundResult.Completed(refund.Id),
        StripeRefundStatus.Failed or StripeRefundStatus.Canceled => PaymentRefundResult.Failed(refund.Id),
        _ => PaymentRefundResult.Pending(refund.Id)
    };

    /// <summary>
    /// A null invoice currency falls back to the configured one. Any other currency must resolve
    /// through StripeCurrency.FindAlpha, and in single-currency mode it must also match the
    /// configured code exactly, including case.
    /// </summary>
    private string ResolveCurrency(string invoiceCurrency)
    {
        if (invoiceCurrency == null) return RequireCurrency();
        var code = StripeCurrency.FindAlpha(invoiceCurrency);
        // A single-currency instance never charges in a currency it was not set up for.
        if (code == null || (!_multiCurrency && !string.Equals(code, _currency, StringComparison.Ordinal)))
            throw new ArgumentException("The currency is not one this Stripe instance charges in.", nameof(invoiceCurrency));
        return code;
    }

    /// <summary>
    /// A configured currency without a numeric code throws InvalidOperationException. This marks it
    /// as a setup problem rather than a bad argument.
    /// </summary>
    private string RequireCurrency()
    {
        if (!StripeCurrency.TryGetNumeric(_currency, out _))
            throw new InvalidOperationException($"Stripe currency '{_currency}' is not one this plugin offers.");
        return _currency;
    }

    /// <summary>
    /// The language is trimmed and matched without regard to case, so " DE " becomes "de". A null
    /// language or one not in the list becomes "auto".
    /// </summary>
    private static string LocaleFor(string language)
        => language is not null && SupportedLocales.Contains(language.Trim()) ? language.Trim().ToLowerInvariant() : AutoLocale;

    /// <summary>
    /// Checks run in this order: a mismatched session id holds the payment, then a lost dispute
    /// reports Reversed before any amount is read, then the received amount is read. The payment id
    /// is the payment intent id, or the session id when Stripe gave none.
    /// </summary>
    private GatewayPaymentStatus MapPaidStatus(StripeCheckoutSession session, string raw, string requestedSessionId)
    {
        if (!string.Equals(session.Id, requestedSessionId, StringComparison.Ordinal))
            return Hold(raw, requestedSessionId, SessionIdDiffers);
        if (session.DisputeLost)
            return new GatewayPaymentStatus(GatewayPaymentState.Reversed, rawStatus: DisputeLostRawStatus);

        // Trust the amount Stripe took, not the amount asked for. A currency this plugin
        // offers no number for holds the payment rather than settling it in a guess.
        if (!StripeReceivedMoney.TryRead(session.Currency, session.AmountTotal, out var received, out var reason))
            return Hold(raw, requestedSessionId, reason);

        return new GatewayPaymentStatus(
            GatewayPaymentState.Paid,
            gatewayPaymentId: session.PaymentIntentId ?? session.Id,
            rawStatus: raw,
            amountMinor: received.AmountMinor,
            currency: received.CurrencyNumeric);
    }

    private GatewayPaymentStatus Hold(string raw, string requestedSessionId, string reason)
    {
        // The reason goes only to the log; the returned Pending status carries no failure reason.
        _logger.LogWarning("Stripe Checkout Session {SessionId} is paid but is held as pending: {Reason}", requestedSessionId, reason);
        return new GatewayPaymentStatus(GatewayPaymentState.Pending, rawStatus: raw);
    }

    // The locales Stripe Checkout can render the page in.
    private static readonly HashSet<string> SupportedLocales = new(StringComparer.OrdinalIgnoreCase)
    {
        "en", "ru", "de", "fr", "es", "it", "pt", "nl", "pl", "cs", "sv", "da", "nb", "fi",
        "ja", "ko", "zh", "tr", "uk", "ro", "bg", "hu", "el"
    };
}
