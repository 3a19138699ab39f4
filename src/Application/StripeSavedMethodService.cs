/*
 * Keeps a payer's saved Stripe payment methods in step with the host through IStripeStoredApi. It
 * finds or creates the customer for a client reference, opens a hosted setup session, reads back
 * the finished session, lists methods, sets a default and detaches a method. Ids are shape-checked
 * before any call. Replies are compared with what was asked, and a mismatch raises
 * StripeApiException.InvalidResponse rather than being passed on. The expected order is
 * EnsureCustomerAsync, whose customer id the later calls need, then BeginSaveMethodAsync, then
 * CompleteSaveMethodAsync with the session id that call returned.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application;

internal sealed class StripeSavedMethodService
{
    /// <summary>
    /// Shared result for each path that ends without a stored method; being static readonly, it is
    /// built once and reused.
    /// </summary>
    private static readonly SavedMethodResult NotSaved = new(
        false,
        null);

    /// <summary>
    /// Length caps handed to StripeText.Clean for the customer's email and name before they reach
    /// Stripe.
    /// </summary>
    private const int MaxEmailLength = 512;
    private const int MaxNameLength = 256;

    private readonly IStripeStoredApi _api;
    private readonly StripeCheckoutOptions _options;
    /// <summary>
    /// The instance currency, which decides which method types a setup session offers.
    /// </summary>
    private readonly string _currency;
    private readonly ILogger _logger;

    public StripeSavedMethodService(
        IStripeStoredApi api,
        StripeCheckoutOptions options,
        string currency,
        ILogger logger)
    {
        _api = api;
        _options = options;
        _currency = currency;
        _logger = logger;
    }

    /// <summary>
    /// Looks up a customer by search before creating one, so repeated calls for one reference
    /// normally return the same customer.
    /// </summary>
    public async Task<CredentialCustomerResult> EnsureCustomerAsync(
        CredentialCustomerContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var reference = context.ClientReference;
        if (!StripeIds.IsClientReference(reference))
        {
            throw new ArgumentException(
                "The client reference has a shape the plugin cannot look a customer up by.",
                nameof(context));
        }

        // Only well-formed customer ids whose stored reference matches exactly count, and the
        // oldest by Created wins, so duplicates always resolve to the same customer.
        var found = (await _api.SearchCustomersAsync(reference, ct))
            .Where(customer =>
                StripeIds.IsCustomer(customer.Id)
                && string.Equals(customer.ClientReference, reference, StringComparison.Ordinal))
            .OrderBy(customer => customer.Created)
            .FirstOrDefault();

        if (found is not null)
        {
            return new CredentialCustomerResult(found.Id);
        }

        var email = StripeText.Clean(context.Email, MaxEmailLength);
        var name = StripeText.Clean(context.Name, MaxNameLength);
        // The key is derived from reference, email and name, so a retried create with identical
        // details reuses one request at Stripe, while changed details give a new key.
        var key = StripeIdempotency.CustomerKey(reference, email, name);

        var customer = await _api.CreateCustomerAsync(
            new StripeCustomerInstruction(reference, email, name, key),
            ct);

        // A created customer with a malformed id or another reference is rejected instead of being
        // returned for this client.
        if (!StripeIds.IsCustomer(customer.Id)
            || !string.Equals(customer.ClientReference, reference, StringComparison.Ordinal))
        {
            throw StripeApiException.InvalidResponse();
        }

        _logger.LogInformation("Created Stripe customer {CustomerId}", customer.Id);

        return new CredentialCustomerResult(customer.Id);
    }

    /// <summary>
    /// Returns the session id and the https page the payer is sent to; the id is later passed to
    /// CompleteSaveMethodAsync.
    /// </summary>
    public async Task<SaveMethodSession> BeginSaveMethodAsync(
        SaveMethodContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        RequireCustomer(context.CustomerRef, nameof(context));

        if (!StripeUrls.IsHttps(context.ReturnUrl))
        {
            throw new ArgumentException(
                "The return URL must be an absolute https address.",
                nameof(context));
        }

        var types = _options.SavedMethodTypes(_currency);
        // Currency is sent only when more than one method type is offered; with a single type it
        // is null.
        var currency = types.Count > 1 ? _currency : null;

        var setup = await _api.CreateSetupSessionAsync(
            new StripeSetupInstruction(context.CustomerRef, context.ReturnUrl, types, currency),
            ct);

        if (!StripeIds.IsCheckoutSession(setup.Id) || !StripeUrls.IsHttps(setup.Url))
        {
            throw StripeApiException.InvalidResponse();
        }

        _logger.LogInformation(
            "Opened Stripe setup session {SessionId} for customer {CustomerId}",
            setup.Id,
            context.CustomerRef);

        return new SaveMethodSession(setup.Id, SaveMethodMode.Hosted, null, setup.Url);
    }

    /// <summary>
    /// Expected outcomes such as a malformed id, an unknown session, an unfinished session or an
    /// unsuitable method return NotSaved, while replies that contradict the request or lack a
    /// customer or method throw.
    /// </summary>
    public async Task<SavedMethodResult> CompleteSaveMethodAsync(
        string sessionId,
        CancellationToken ct)
    {
        if (!StripeIds.IsCheckoutSession(sessionId))
        {
            _logger.LogWarning("A save session id of the wrong shape was asked about");
            return NotSaved;
        }

        StripeSetupSession setup;
        try
        {
            setup = await _api.GetSetupSessionAsync(sessionId, ct);
        }
        catch (StripeApiException ex) when (ex.IsMissingResource)
        {
            _logger.LogWarning("Stripe does not know setup session {SessionId}", sessionId);
            return NotSaved;
        }

        if (!string.Equals(setup.Id, sessionId, StringComparison.Ordinal))
        {
            throw StripeApiException.InvalidResponse();
        }

        // Both checks must pass: a complete session whose setup intent has not succeeded still
        // yields NotSaved.
        if (setup.Status != StripeCheckoutStatus.Complete
            || setup.SetupStatus != StripeIntentStatus.Succeeded)
        {
            return NotSaved;
        }

        // A finished, succeeded session that names no valid customer or no method is treated as a
        // malformed reply.
        if (setup.CustomerId is not { } customerRef
            || !StripeIds.IsCustomer(customerRef)
            || setup.Method is not { } method)
        {
            throw StripeApiException.InvalidResponse();
        }

        if (!StripeMethodTypes.IsStorable(method.Type)
            || !string.Equals(method.CustomerId, customerRef, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "Stripe setup session {SessionId} stored no card or bank account attached to its customer",
                sessionId);
            return NotSaved;
        }

        // Fetched only for its default method, so the result can flag whether the new method is
        // the default.
        var customer = await _api.GetCustomerAsync(customerRef, ct);

        return new SavedMethodResult(
            true,
            ToSavedMethod(method, customer.DefaultMethodId));
    }

    /// <summary>
    /// All or nothing: a single method of an unstorable type or belonging to another customer fails
    /// the whole call instead of being skipped.
    /// </summary>
    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(
        string customerRef,
        CancellationToken ct)
    {
        RequireCustomer(customerRef, nameof(customerRef));

        var customer = await _api.GetCustomerAsync(customerRef, ct);
        if (!string.Equals(customer.Id, customerRef, StringComparison.Ordinal))
        {
            throw StripeApiException.InvalidResponse();
        }

        var methods = await _api.ListPaymentMethodsAsync(customerRef, ct);
        if (methods.Any(method =>
                !StripeMethodTypes.IsStorable(method.Type)
                || !string.Equals(method.CustomerId, customerRef, StringComparison.Ordinal)))
        {
            throw StripeApiException.InvalidResponse();
        }

        return methods.Select(method => ToSavedMethod(method, customer.DefaultMethodId)).ToList();
    }

    /// <summary>
    /// The method must already be attached to this customer and be storable, otherwise
    /// ArgumentException. Afterwards, Stripe's reply must show this customer with this method as
    /// its default.
    /// </summary>
    public async Task SetDefaultMethodAsync(
        string customerRef,
        string methodRef,
        CancellationToken ct)
    {
        RequireCustomer(customerRef, nameof(customerRef));
        RequireMethod(methodRef, nameof(methodRef));

        var found = await StripeAttachedMethod.FindAsync(_api, customerRef, methodRef, ct);
        if (found is null || !StripeMethodTypes.IsStorable(found.Type))
        {
            throw new ArgumentException(
                "The payment method is not a card or bank account attached to the customer.",
                nameof(methodRef));
        }

        var customer = await _api.SetDefaultMethodAsync(customerRef, methodRef, ct);

        if (!string.Equals(customer.Id, customerRef, StringComparison.Ordinal)
            || !string.Equals(customer.DefaultMethodId, methodRef, StringComparison.Ordinal))
        {
            throw StripeApiException.InvalidResponse();
        }
    }

    /// <summary>
    /// Returns quietly when the method is not attached to the customer, so removing twice is
    /// harmless. After detaching, the reply must show no customer.
    /// </summary>
    public async Task RemoveMethodAsync(
        string customerRef,
        string methodRef,
        CancellationToken ct)
    {
        RequireCustomer(customerRef, nameof(customerRef));
        RequireMethod(methodRef, nameof(methodRef));

        var found = await StripeAttachedMethod.FindAsync(_api, customerRef, methodRef, ct);
        if (found is null)
        {
            return;
        }

        var detached = await _api.DetachPaymentMethodAsync(methodRef, ct);
        if (detached.CustomerId is not null)
        {
            throw StripeApiException.InvalidResponse();
        }

        _logger.LogInformation(
            "Detached Stripe payment method {MethodId} from customer {CustomerId}",
            methodRef,
            customerRef);
    }

    /// <summary>
    /// Any type other than Card becomes BankAccount, so callers filter to storable types first. A
    /// null default id never equals the method id, so IsDefault is then false.
    /// </summary>
    private static SavedMethod ToSavedMethod(StripePaymentMethod method, string? defaultMethodId)
    {
        if (!StripeIds.IsPaymentMethod(method.Id))
        {
            throw StripeApiException.InvalidResponse();
        }

        return new SavedMethod(
                method.Id,
                StripeCardDisplay.Brand(method.Brand),
                StripeCardDisplay.Last4(method.Last4),
                method.ExpiryMonth,
                method.ExpiryYear,
                string.Equals(defaultMethodId, method.Id, StringComparison.Ordinal))
            {
                Kind = method.Type == StripePaymentMethodType.Card
                    ? SavedMethodKind.Card
                    : SavedMethodKind.BankAccount,
            };
    }

    /// <summary>
    /// Passing the caller's parameter name makes the ArgumentException point at the public method's
    /// own argument.
    /// </summary>
    private static void RequireCustomer(string? value, string parameter)
    {
        if (!StripeIds.IsCustomer(value))
        {
            throw new ArgumentException(
                "The customer reference is not a Stripe customer id.",
                parameter);
        }
    }

    private static void RequireMethod(string? value, string parameter)
    {
        if (!StripeIds.IsPaymentMethod(value))
        {
            throw new ArgumentException(
                "The method reference is not a Stripe payment method id.",
                parameter);
        }
    }
}
