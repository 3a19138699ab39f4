/*
 * Turns each stored-payment operation into one call on the shared StripeTransport and maps the
 * JSON reply into domain records through the Json readers. Each method that takes an id first
 * checks its shape through Require, so a malformed id throws ArgumentException before any request
 * is sent. Read wraps each reader so that a JsonException becomes
 * StripeApiException.InvalidResponse(0). Most calls use SendAsync, which throws on a failed reply.
 * The two payment-intent mutations use ExchangeAsync so that IntentFrom can still return the
 * intent from a card decline.
 */
using System.Globalization;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure;

/// <summary>The client for Stripe's stored-payment resources.</summary>
internal sealed class StripeStoredClient : IStripeStoredApi
{
    private const string SetupMode = "setup";

    // Stripe takes a Boolean form field as lowercase text.
    private const string TrueText = "true";

    // The error type of a declined card, which still carries the payment intent.
    private const string CardErrorType = "card_error";

    // The status Stripe gives a declined card.
    private const int PaymentRequiredStatus = 402;

    // The largest page Stripe returns.
    private const string PageSize = "100";

    // The page size of a search.
    private const string SearchSize = "10";

    private const string CustomersPath = "/v1/customers";
    private const string SessionsPath = "/v1/checkout/sessions";
    private const string MethodsPath = "/v1/payment_methods";
    private const string IntentsPath = "/v1/payment_intents";

    /// <summary>
    /// Every request from this client goes through this transport, which adds the bearer key and
    /// the pinned version header and turns a failed reply into a StripeApiException.
    /// </summary>
    private readonly StripeTransport _transport;

    /// <summary>Wraps the shared transport.</summary>
    /// <param name="transport">The HTTP transport.</param>
    public StripeStoredClient(StripeTransport transport)
    {
        _transport = transport;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<StripeCustomer>> SearchCustomersAsync(
        string clientReference,
        CancellationToken ct)
    {
        // The shape check comes first because the reference is placed between single quotes in the
        // search query text; a value that fails it throws and no request is made.
        Require(StripeIds.IsClientReference(clientReference), nameof(clientReference));

        // The whole query is escaped as one value, so its brackets, quotes and colon travel intact
        // inside the query string.
        var query = Uri.EscapeDataString($"metadata['clientReference']:'{clientReference}'");

        // The search is capped at SearchSize and no further page is requested, so the list holds
        // at most ten customers.
        var path = $"{CustomersPath}/search?query={query}&limit={SearchSize}";

        return Read(
            await _transport.SendAsync(HttpMethod.Get, path, null, null, ct),
            StripeCustomerReader.ListFromJson);
    }

    /// <inheritdoc />
    public async Task<StripeCustomer> CreateCustomerAsync(
        StripeCustomerInstruction instruction,
        CancellationToken ct)
    {
        // The metadata key written here is the one SearchCustomersAsync queries on. Email and name
        // are added only when present, so a null never goes out as an empty field; the idempotency
        // key is sent as a header with the create.
        var form = new List<KeyValuePair<string, string>>
        {
            new("metadata[clientReference]", instruction.ClientReference),
        };

        if (instruction.Email is not null)
        {
            form.Add(new KeyValuePair<string, string>("email", instruction.Email));
        }

        if (instruction.Name is not null)
        {
            form.Add(new KeyValuePair<string, string>("name", instruction.Name));
        }

        return Read(
            await _transport.SendAsync(
                HttpMethod.Post,
                CustomersPath,
                form,
                instruction.IdempotencyKey,
                ct),
            StripeCustomerReader.FromJson);
    }

    /// <inheritdoc />
    public async Task<StripeCustomer> GetCustomerAsync(string customerId, CancellationToken ct)
    {
        Require(StripeIds.IsCustomer(customerId), nameof(customerId));

        var element = await _transport.SendAsync(
            HttpMethod.Get,
            CustomersPath + "/" + customerId,
            null,
            null,
            ct);

        return Read(element, StripeCustomerReader.FromJson);
    }

    /// <inheritdoc />
    public async Task<StripeCustomer> SetDefaultMethodAsync(
        string customerId,
        string methodId,
        CancellationToken ct)
    {
        Require(StripeIds.IsCustomer(customerId), nameof(customerId));
        Require(StripeIds.IsPaymentMethod(methodId), nameof(methodId));

        // Posting to the customer's own path updates that customer, and the reply is read back as
        // a customer like any other.
        var form = new List<KeyValuePair<string, string>>
        {
            new("invoice_settings[default_payment_method]", methodId),
        };

        var element = await _transport.SendAsync(
            HttpMethod.Post,
            CustomersPath + "/" + customerId,
            form,
            null,
            ct);

        return Read(element, StripeCustomerReader.FromJson);
    }

    /// <inheritdoc />
    public async Task<StripeSetupSession> CreateSetupSessionAsync(
        StripeSetupInstruction instruction,
        CancellationToken ct)
    {
        Require(StripeIds.IsCustomer(instruction.CustomerId), nameof(instruction));

        // One ReturnUrl serves as both success_url and cancel_url, so the customer lands on the
        // same page whether they finish or cancel.
        var form = new List<KeyValuePair<string, string>>
        {
            new("mode", SetupMode),
            new("customer", instruction.CustomerId),
            new("success_url", instruction.ReturnUrl),
            new("cancel_url", instruction.ReturnUrl),
        };

        // Each method type becomes an indexed field: two types give payment_method_types[0] and
        // payment_method_types[1], and an empty list adds none.
        for (var index = 0; index < instruction.MethodTypes.Count; index++)
        {
            form.Add(new KeyValuePair<string, string>(
                $"payment_method_types[{index}]",
                StripeMethodTypes.Word(instruction.MethodTypes[index])));
        }

        // Currency is optional here and is lowercased invariantly when given, so "EUR" is sent as
        // "eur".
        if (instruction.Currency is not null)
        {
            form.Add(new KeyValuePair<string, string>(
                "currency",
                instruction.Currency.ToLowerInvariant()));
        }

        var element = await _transport.SendAsync(
            HttpMethod.Post,
            SessionsPath,
            form,
            null,
            ct);

        return Read(element, StripeSetupSessionReader.FromJson);
    }

    /// <inheritdoc />
    public async Task<StripeSetupSession> GetSetupSessionAsync(
        string sessionId,
        CancellationToken ct)
    {
        Require(StripeIds.IsCheckoutSession(sessionId), nameof(sessionId));

        // The expand parameter asks Stripe to embed the setup intent and its payment method as
        // objects in the session reply rather than as bare ids.
        var path = $"{SessionsPath}/{sessionId}"
            + "?expand[]=setup_intent.payment_method";

        var element = await _transport.SendAsync(HttpMethod.Get, path, null, null, ct);

        return Read(element, StripeSetupSessionReader.FromJson);
    }

    /// <inheritdoc />
    public async Task<StripePaymentMethod> GetPaymentMethodAsync(
        string methodId,
        CancellationToken ct)
    {
        Require(StripeIds.IsPaymentMethod(methodId), nameof(methodId));

        var element = await _transport.SendAsync(
            HttpMethod.Get,
            MethodsPath + "/" + methodId,
            null,
            null,
            ct);

        return Read(element, StripePaymentMethodReader.FromJson);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<StripePaymentMethod>> ListPaymentMethodsAsync(
        string customerId,
        CancellationToken ct)
    {
        Require(StripeIds.IsCustomer(customerId), nameof(customerId));

        var methods = new List<StripePaymentMethod>();

        // Makes one list request per storable type, since each call filters by a single type. Each
        // call reads one page of up to PageSize items, and the results are appended in the order
        // of StripeMethodTypes.Storable.
        foreach (var type in StripeMethodTypes.Storable)
        {
            var path = $"{MethodsPath}?customer={customerId}"
                + $"&type={StripeMethodTypes.Word(type)}&limit={PageSize}";

            var element = await _transport.SendAsync(HttpMethod.Get, path, null, null, ct);

            methods.AddRange(Read(
                element,
                list => StripeJson.Items(list, "data", StripePaymentMethodReader.FromJson)));
        }

        return methods;
    }

    /// <inheritdoc />
    public async Task<StripePaymentMethod> DetachPaymentMethodAsync(
        string methodId,
        CancellationToken ct)
    {
        Require(StripeIds.IsPaymentMethod(methodId), nameof(methodId));

        // An empty form rather than null, so the POST carries an empty form-encoded body;
        // CreateRequest sets content only when the form is not null.
        var element = await _transport.SendAsync(
            HttpMethod.Post,
            MethodsPath + "/" + methodId + "/detach",
            Array.Empty<KeyValuePair<string, string>>(),
            null,
            ct);

        return Read(element, StripePaymentMethodReader.FromJson);
    }

    /// <inheritdoc />
    public async Task<StripePaymentIntentPage> ListPaymentIntentsAsync(
        string customerId,
        CancellationToken ct)
    {
        Require(StripeIds.IsCustomer(customerId), nameof(customerId));

        // Reads one page of up to PageSize intents into a StripePaymentIntentPage.
        var path = $"{IntentsPath}?customer={customerId}&limit={PageSize}";
        var element = await _transport.SendAsync(HttpMethod.Get, path, null, null, ct);

        return Read(element, StripePaymentIntentReader.PageFromJson);
    }

    /// <inheritdoc />
    public async Task<StripePaymentIntentPage> SearchPaymentIntentsAsync(
        string customerId,
        string chargeKey,
        CancellationToken ct)
    {
        Require(StripeIds.IsCustomer(customerId), nameof(customerId));
        Require(StripeIds.IsSearchableChargeKey(chargeKey), nameof(chargeKey));

        // Finds intents by the hostChargeKey metadata that CreatePaymentIntentAsync writes,
        // restricted to this customer. Both values are shape-checked first because they sit inside
        // quotes in the query.
        var query = Uri.EscapeDataString(
            $"customer:'{customerId}' AND metadata['hostChargeKey']:'{chargeKey}'");

        var path = $"{IntentsPath}/search?query={query}&limit={SearchSize}";
        var element = await _transport.SendAsync(HttpMethod.Get, path, null, null, ct);

        return Read(element, StripePaymentIntentReader.PageFromJson);
    }

    /// <inheritdoc />
    public async Task<StripePaymentIntent> CreatePaymentIntentAsync(
        StripeIntentInstruction instruction,
        CancellationToken ct)
    {
        Require(StripeIds.IsCustomer(instruction.CustomerId), nameof(instruction));
        Require(StripeIds.IsPaymentMethod(instruction.MethodId), nameof(instruction));

        // amount uses the invariant culture, so 1999 goes as "1999" with no separators. confirm
        // and off_session make this one call both create and confirm the charge against the saved
        // method, and reference INV-7 gives the description "Invoice INV-7".
        var form = new List<KeyValuePair<string, string>>
        {
            new("amount", instruction.Amount.ToString(CultureInfo.InvariantCulture)),
            new("currency", instruction.Currency.ToLowerInvariant()),
            new("customer", instruction.CustomerId),
            new("payment_method", instruction.MethodId),
            new("payment_method_types[0]", StripeMethodTypes.Word(instruction.MethodType)),
            new("confirm", TrueText),
            new("off_session", TrueText),
            new("description", "Invoice " + instruction.InvoiceReference),
            new("metadata[hostChargeKey]", instruction.ChargeKey),
            new("metadata[invoiceReference]",
                instruction.InvoiceReference),
        };

        // Uses ExchangeAsync rather than SendAsync because a declined card comes back as a failed
        // reply, and IntentFrom needs that reply rather than an exception.
        var reply = await _transport.ExchangeAsync(
            HttpMethod.Post,
            IntentsPath,
            form,
            instruction.IdempotencyKey,
            ct);

        return IntentFrom(reply);
    }

    /// <inheritdoc />
    public async Task<StripePaymentIntent> ConfirmPaymentIntentAsync(
        StripeConfirmInstruction instruction,
        CancellationToken ct)
    {
        Require(StripeIds.IsPaymentIntent(instruction.IntentId), nameof(instruction));
        Require(StripeIds.IsPaymentMethod(instruction.MethodId), nameof(instruction));

        var form = new List<KeyValuePair<string, string>>
        {
            new("payment_method", instruction.MethodId),
            new("return_url", instruction.ReturnUrl),
        };

        // Confirms an existing intent with the given method. Like creation, it goes through
        // ExchangeAsync and IntentFrom, so a decline still yields the intent.
        var path = IntentsPath + "/" + instruction.IntentId + "/confirm";

        var reply = await _transport.ExchangeAsync(
            HttpMethod.Post,
            path,
            form,
            instruction.IdempotencyKey,
            ct);

        return IntentFrom(reply);
    }

    /// <summary>
    /// Every shape check shares this message, whichever id failed; the parameter name is what tells
    /// them apart.
    /// </summary>
    private static void Require(bool valid, string parameter)
    {
        if (!valid)
        {
            throw new ArgumentException("The id has the wrong shape.", parameter);
        }
    }

    /// <summary>
    /// Only a JsonException from the reader is turned into InvalidResponse, with status 0 because
    /// the HTTP status is not at hand here; any other exception passes through unchanged.
    /// </summary>
    private static T Read<T>(JsonElement response, Func<JsonElement, T> reader)
    {
        try
        {
            return reader(response);
        }
        catch (JsonException)
        {
            throw StripeApiException.InvalidResponse(0);
        }
    }

    private static StripePaymentIntent IntentFrom(StripeReply reply)
    {
        if (reply.IsSuccess)
        {
            return Read(
                reply.RequireSuccess(),
                element => StripePaymentIntentReader.FromJson(element));
        }

        var error = StripeJson.Object(reply.Body, "error");
        var intent = StripeJson.Object(error, "payment_intent");

        // A reply counts as a decline only when all three hold: status 402, error.type exactly
        // "card_error", and an error.payment_intent object. For example, 402 with card_error and
        // an intent returns that intent, while 402 with another error type, or with no intent
        // object, throws.
        var declined = reply.Status == PaymentRequiredStatus
            && string.Equals(
                StripeJson.String(error, "type"),
                CardErrorType,
                StringComparison.Ordinal)
            && intent.ValueKind == JsonValueKind.Object;

        if (!declined)
        {
            // Any other failed reply throws the exception the reply itself builds.
            throw reply.Failure();
        }

        // The reader gets both the declined intent and the error object it came with.
        return Read(intent, element => StripePaymentIntentReader.FromJson(element, error));
    }
}
