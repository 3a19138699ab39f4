/*
 * Charges a customer's saved Stripe payment method at most once per idempotency key and looks up
 * earlier charges by that key. ChargeAsync validates the instruction and searches the customer's
 * payment intents for one carrying the key. It creates a new intent only when none is found, so a
 * retried call resolves the earlier intent instead of charging again. ResolveAsync maps an intent
 * to a StoredChargeResult and, when Stripe asks for payer authentication without naming a page,
 * confirms with the return URL to get one. FindChargeAsync uses the same lookup and ownership
 * checks but never confirms.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application;

internal sealed class StripeStoredChargeService
{
    private const int MaxInvoiceReferenceLength = 200;

    private readonly IStripeStoredApi _api;
    private readonly string _currency;
    /// <summary>
    /// When false, Validate accepts only the instance currency; when true, any currency
    /// StripeCurrency.FindAlpha recognises.
    /// </summary>
    private readonly bool _multiCurrency;
    private readonly ILogger _logger;

    public StripeStoredChargeService(
        IStripeStoredApi api,
        string currency,
        bool multiCurrency,
        ILogger logger)
    {
        _api = api;
        _currency = currency;
        _multiCurrency = multiCurrency;
        _logger = logger;
    }

    public async Task<StoredChargeResult> ChargeAsync(
        StoredChargeInstruction instruction,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        var currency = Validate(instruction);
        var amount = StripeAmount.ToStripe(instruction.AmountMinor, currency);

        // The key lookup runs before the method check, so a retry after the method was removed
        // still reports the earlier charge instead of declining it.
        var existing = await FindIntentAsync(instruction.CustomerRef, instruction.IdempotencyKey, ct);
        if (existing is not null)
        {
            return await ResolveAsync(existing, instruction, ct);
        }

        var method = await StripeAttachedMethod.FindAsync(
            _api, instruction.CustomerRef, instruction.MethodRef, ct);

        // A method that is missing for this customer or cannot be charged in this currency is
        // reported as Declined, and no intent is created.
        if (method is null
            || !StripeMethodTypes.CanCharge(method.Type, currency))
        {
            _logger.LogWarning(
                "Stripe payment method {MethodId} is not a card or bank account of the customer that can be charged in {Currency}; nothing was charged",
                instruction.MethodRef,
                currency);

            return StripeChargeMapper.Declined;
        }

        // The caller's key goes on the intent, where FindIntentAsync and RequireOwn later match it
        // as ChargeKey. A key derived by StoredChargeKey is sent alongside it.
        var intent = await _api.CreatePaymentIntentAsync(
            new StripeIntentInstruction(
                instruction.CustomerRef,
                instruction.MethodRef,
                method.Type,
                amount,
                currency,
                StripeText.Truncate(instruction.InvoiceReference.Trim(), MaxInvoiceReferenceLength),
                instruction.IdempotencyKey,
                StripeIdempotency.StoredChargeKey(instruction.IdempotencyKey)),
            ct);

        return await ResolveAsync(intent, instruction, ct);
    }

    /// <summary>
    /// Nothing found gives a lookup with every field but the flag null. A found intent is checked
    /// for ownership and mapped the same way ChargeAsync maps it, but it is never confirmed here.
    /// </summary>
    public async Task<StoredChargeLookup> FindChargeAsync(
        string customerRef,
        string idempotencyKey,
        CancellationToken ct)
    {
        if (!StripeIds.IsCustomer(customerRef))
        {
            throw new ArgumentException(
                "The customer reference is not a Stripe customer id.",
                nameof(customerRef));
        }

        if (!StripeIds.IsChargeKey(idempotencyKey))
        {
            throw new ArgumentException(
                "The idempotency key is not usable.",
                nameof(idempotencyKey));
        }

        var intent = await FindIntentAsync(customerRef, idempotencyKey, ct);
        if (intent is null)
        {
            return new StoredChargeLookup(false, null, null, null, null, null);
        }

        RequireOwn(intent, customerRef, idempotencyKey);

        var result = StripeChargeMapper.Map(intent, _logger);

        return new StoredChargeLookup(
            true,
            result.Outcome,
            result.TransactionId,
            result.AmountMinor,
            result.Currency,
            result.ActionUrl);
    }

    /// <summary>
    /// Returns the currency as FindAlpha normalised it. ReturnUrl is optional but must be https
    /// when given, and an amount of 0 or below throws ArgumentOutOfRangeException.
    /// </summary>
    private string Validate(StoredChargeInstruction instruction)
    {
        if (!StripeIds.IsCustomer(instruction.CustomerRef))
        {
            throw new ArgumentException(
                "The customer reference is not a Stripe customer id.",
                nameof(instruction));
        }

        if (!StripeIds.IsPaymentMethod(instruction.MethodRef))
        {
            throw new ArgumentException(
                "The method reference is not a Stripe payment method id.",
                nameof(instruction));
        }

        if (!StripeIds.IsChargeKey(instruction.IdempotencyKey))
        {
            throw new ArgumentException(
                "The idempotency key is not usable.",
                nameof(instruction));
        }

        if (instruction.AmountMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(instruction),
                "A charge needs an amount above zero.");
        }

        if (string.IsNullOrWhiteSpace(instruction.InvoiceReference))
        {
            throw new ArgumentException(
                "A charge needs an invoice reference.",
                nameof(instruction));
        }

        if (instruction.ReturnUrl is not null && !StripeUrls.IsHttps(instruction.ReturnUrl))
        {
            throw new ArgumentException(
                "The return URL must be an absolute https address.",
                nameof(instruction));
        }

        var currency = StripeCurrency.FindAlpha(instruction.Currency);
        // With _multiCurrency false, an instruction in any currency other than the instance one
        // throws, even if FindAlpha knows it.
        if (currency is null
            || (!_multiCurrency && !string.Equals(currency, _currency, StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                "The currency is not the one this Stripe instance charges in.",
                nameof(instruction));
        }

        return currency;
    }

    /// <summary>
    /// A result that is not RequiresAction, or that already carries an action URL, is returned as
    /// is. Otherwise the intent is confirmed once, under a key derived for authentication, so a
    /// retry repeats the same confirm request.
    /// </summary>
    private async Task<StoredChargeResult> ResolveAsync(
        StripePaymentIntent intent,
        StoredChargeInstruction instruction,
        CancellationToken ct)
    {
        RequireOwn(intent, instruction.CustomerRef, instruction.IdempotencyKey);

        var result = StripeChargeMapper.Map(intent, _logger);
        if (result.Outcome != StoredChargeOutcome.RequiresAction
            || result.ActionUrl is not null)
        {
            return result;
        }

        // Without a return address the payer cannot be sent to authenticate, so the charge is
        // reported as Declined.
        if (instruction.ReturnUrl is null)
        {
            _logger.LogWarning(
                "Stripe payment intent {IntentId} needs the payer to authenticate and no return address was given",
                intent.Id);

            return StripeChargeMapper.Declined;
        }

        var confirmed = await _api.ConfirmPaymentIntentAsync(
            new StripeConfirmInstruction(
                intent.Id,
                instruction.MethodRef,
                instruction.ReturnUrl,
                StripeIdempotency.AuthenticationKey(instruction.IdempotencyKey)),
            ct);

        RequireOwn(confirmed, instruction.CustomerRef, instruction.IdempotencyKey);

        var afterConfirm = StripeChargeMapper.Map(confirmed, _logger);
        // Reporting Pending here avoids a RequiresAction result that gives the caller no URL to
        // send the payer to.
        if (afterConfirm.Outcome == StoredChargeOutcome.RequiresAction
            && afterConfirm.ActionUrl is null)
        {
            _logger.LogWarning(
                "Stripe payment intent {IntentId} still names no authentication page",
                intent.Id);

            return StripeChargeMapper.Pending;
        }

        return afterConfirm;
    }

    /// <summary>
    /// The first listed page settles the answer when it holds the key or has no further pages.
    /// Otherwise a search runs, only for keys IsSearchableChargeKey allows. An unfinished lookup
    /// throws LookupIncomplete rather than returning null, because null makes ChargeAsync create a
    /// new intent and could charge twice.
    /// </summary>
    private async Task<StripePaymentIntent?> FindIntentAsync(
        string customerRef,
        string idempotencyKey,
        CancellationToken ct)
    {
        var page = await _api.ListPaymentIntentsAsync(customerRef, ct);

        var match = PickByKey(page, idempotencyKey);
        if (match is not null || !page.HasMore)
        {
            return match;
        }

        if (!StripeIds.IsSearchableChargeKey(idempotencyKey))
        {
            throw StripeApiException.LookupIncomplete();
        }

        var searched = await _api.SearchPaymentIntentsAsync(customerRef, idempotencyKey, ct);
        match = PickByKey(searched, idempotencyKey);

        if (match is null && searched.HasMore)
        {
            throw StripeApiException.LookupIncomplete();
        }

        return match;
    }

    private static StripePaymentIntent? PickByKey(
        StripePaymentIntentPage page,
        string idempotencyKey)
    {
        // Exact ordinal match on the stored key; the first matching intent in page order wins.
        return page.Items.FirstOrDefault(intent =>
            string.Equals(intent.ChargeKey, idempotencyKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// Each intent from list, search, create or confirm must have a well-formed id, belong to this
    /// customer and carry this key, so a reply about another charge is never mapped into a result.
    /// </summary>
    private static void RequireOwn(
        StripePaymentIntent intent,
        string customerRef,
        string idempotencyKey)
    {
        if (!StripeIds.IsPaymentIntent(intent.Id)
            || !string.Equals(intent.CustomerId, customerRef, StringComparison.Ordinal)
            || !string.Equals(intent.ChargeKey, idempotencyKey, StringComparison.Ordinal))
        {
            throw StripeApiException.InvalidResponse();
        }
    }
}
