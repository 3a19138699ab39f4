// Stand-in for Stripe's API, which these machines cannot reach: not Stripe's code, written from the plug-in's calls.

using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StripeStandIn;

/// <summary>
/// Answers the plug-in's Stripe requests from in-memory state, in Stripe's JSON, so nothing leaves
/// the process. Its public methods play the payer: paying a Checkout Session, saving a method,
/// losing a dispute, and the signed webhook Stripe would send about an object.
/// </summary>
public sealed class StripeStandInHandler : HttpMessageHandler
{
    /// <summary>A card that pays.</summary>
    public const string PayingCard = "4242424242424242";

    /// <summary>A card that is declined with generic_decline.</summary>
    public const string DecliningCard = "4000000000000002";

    /// <summary>A card that is declined with insufficient_funds.</summary>
    public const string InsufficientFundsCard = "4000000000009995";

    /// <summary>A card that needs the payer to authenticate on every charge.</summary>
    public const string AuthenticationCard = "4000002760003184";

    private const string CardDeclined = "card_declined";
    private const string CardError = "card_error";
    private const string InvalidRequest = "invalid_request_error";
    private const string AuthenticationRequired = "authentication_required";
    private const string Succeeded = "succeeded";
    private const string RequiresPaymentMethod = "requires_payment_method";
    private const string PagePrefix = "https://checkout.stripe.com/c/pay/";
    private const string AuthenticationPagePrefix = "https://hooks.stripe.com/3d_secure_2/authenticate/";
    private const int DefaultLimit = 10;
    private const int CardYearsValid = 3;
    private const int CardExpiryMonth = 12;
    private const int IdLength = 24;

    private static readonly Regex SearchClause = new(@"(\w+)(?:\['(\w+)'\])?:'([^']*)'", RegexOptions.CultureInvariant);

    private readonly string _secretKey;
    private readonly TimeProvider _clock;
    private readonly Lock _gate = new();
    // Insertion order is kept (nothing is ever removed), so lists can answer newest first.
    private readonly Dictionary<string, JsonObject> _objects = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _cardNumbers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (int Status, string Body)> _replays = new(StringComparer.Ordinal);

    /// <summary>Accepts only this secret key; the clock stamps objects and webhooks.</summary>
    public StripeStandInHandler(string secretKey, TimeProvider? clock = null)
    {
        _secretKey = secretKey;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Answers one request as Stripe would.</summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var form = request.Content is null
            ? new Dictionary<string, string>()
            : Pairs(await request.Content.ReadAsStringAsync(cancellationToken));
        (int Status, string Body) answer;
        lock (_gate)
        {
            answer = Answer(request, form);
        }

        return new HttpResponseMessage((HttpStatusCode)answer.Status)
        {
            RequestMessage = request,
            Content = new StringContent(answer.Body, Encoding.UTF8, "application/json"),
        };
    }

    /// <summary>The payer pays an open Checkout Session with a card; returns its payment intent id.</summary>
    public string PaySession(string sessionId, string cardNumber)
    {
        lock (_gate)
        {
            var session = Find(sessionId, "checkout.session");
            if (Text(session, "mode") != "payment" || Text(session, "status") != "open")
            {
                throw new InvalidOperationException("The session is not open for payment.");
            }

            var customer = Text(session, "customer");
            var method = NewMethod(cardNumber, customer: null);
            var intent = NewIntent(Long(session, "amount_total")!.Value, Text(session, "currency")!, customer, Text(method, "id")!,
                (JsonObject)session["metadata"]!.DeepClone());
            session["payment_intent"] = Text(intent, "id");
            try
            {
                // On the hosted page the payer is present, so a card that asks for authentication passes.
                Attempt(intent, method, offSession: false, returnUrl: null);
            }
            catch (StripeStandInException)
            {
                // The page shows the decline; the session stays open with the failed attempt.
                return Text(intent, "id")!;
            }

            // A card paid for on a session that names a customer is saved to that customer.
            method["customer"] = customer;
            session["status"] = "complete";
            session["payment_status"] = "paid";
            return Text(intent, "id")!;
        }
    }

    /// <summary>
    /// The payer completes a setup session with a card number or a SEPA IBAN, which is saved to the
    /// session's customer unchecked, as a card that declines only when charged is; returns its id.
    /// </summary>
    public string CompleteSetup(string sessionId, string cardNumberOrIban)
    {
        lock (_gate)
        {
            var session = Find(sessionId, "checkout.session");
            if (Text(session, "mode") != "setup" || Text(session, "status") != "open")
            {
                throw new InvalidOperationException("The session is not open for setup.");
            }

            var method = NewMethod(cardNumberOrIban, Text(session, "customer"));
            var setup = Find(Text(session, "setup_intent")!, "setup_intent");
            setup["status"] = Succeeded;
            setup["payment_method"] = Text(method, "id");
            session["status"] = "complete";
            return Text(method, "id")!;
        }
    }

    /// <summary>The payer's bank wins a dispute of the intent's charge; returns the dispute id.</summary>
    public string LoseDispute(string paymentIntentId)
    {
        lock (_gate)
        {
            var charge = Find(Text(Find(paymentIntentId, "payment_intent"), "latest_charge")!, "charge");
            var dispute = Store("du_", "dispute", new JsonObject
            {
                ["charge"] = Text(charge, "id"),
                ["payment_intent"] = paymentIntentId,
                ["amount"] = Long(charge, "amount"),
                ["currency"] = Text(charge, "currency"),
                ["status"] = "lost",
            });
            charge["dispute"] = Text(dispute, "id");
            return Text(dispute, "id")!;
        }
    }

    /// <summary>The body and Stripe-Signature header of an event about one of the stand-in's objects, signed as Stripe signs.</summary>
    public (byte[] Body, string Signature) Webhook(string eventType, string objectId, string webhookSecret)
    {
        string body;
        lock (_gate)
        {
            body = new JsonObject
            {
                ["id"] = NewId("evt_"),
                ["object"] = "event",
                ["type"] = eventType,
                ["created"] = Now(),
                ["data"] = new JsonObject { ["object"] = Find(objectId, null).DeepClone() },
            }.ToJsonString();
        }

        var timestamp = Now().ToString(CultureInfo.InvariantCulture);
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(webhookSecret), Encoding.UTF8.GetBytes($"{timestamp}.{body}"));
        return (Encoding.UTF8.GetBytes(body), $"t={timestamp},v1={Convert.ToHexStringLower(mac)}");
    }

    private (int Status, string Body) Answer(HttpRequestMessage request, Dictionary<string, string> form)
    {
        // Only a Bearer header with the exact key passes here, while Stripe also accepts the key
        // as the Basic-auth user name.
        if (request.Headers.Authorization is not { Scheme: "Bearer" } auth || auth.Parameter != _secretKey)
        {
            return (401, new StripeStandInException(401, InvalidRequest, null, "Invalid API Key provided.").Body());
        }

        // A repeated POST with the same key gets the first answer again.
        var key = request.Method == HttpMethod.Post && request.Headers.TryGetValues("Idempotency-Key", out var keys)
            ? keys.First()
            : null;
        if (key is not null && _replays.TryGetValue(key, out var first))
        {
            return first;
        }

        var uri = request.RequestUri!;
        var path = uri.AbsolutePath.Trim('/').Split('/');
        (int Status, string Body) answer;
        try
        {
            answer = (200, Route(request.Method == HttpMethod.Get, path, Pairs(uri.Query.TrimStart('?')), form).ToJsonString());
        }
        catch (StripeStandInException e)
        {
            answer = (e.Status, e.Body());
        }
        catch (FormatException)
        {
            answer = (400, BadRequest("A parameter has the wrong format.").Body());
        }

        if (key is not null)
        {
            _replays[key] = answer;
        }

        return answer;
    }

    private JsonNode Route(bool get, string[] path, Dictionary<string, string> query, Dictionary<string, string> form)
        => (path, get) switch
        {
            (["v1", "account"], true) => new JsonObject { ["id"] = "acct_standin", ["object"] = "account", ["charges_enabled"] = true },
            (["v1", "checkout", "sessions"], false) => CreateSession(form),
            (["v1", "checkout", "sessions"], true) => List(
                Of("checkout.session").Where(o => Text(o, "payment_intent") == query.GetValueOrDefault("payment_intent")), query),
            (["v1", "checkout", "sessions", var id], true) => Expand(Find(id, "checkout.session"), query),
            (["v1", "checkout", "sessions", var id, "expire"], false) => Expire(id),
            (["v1", "refunds"], false) => CreateRefund(form),
            (["v1", "refunds", var id], true) => Find(id, "refund"),
            (["v1", "customers"], false) => Store("cus_", "customer", new JsonObject
            {
                ["email"] = form.GetValueOrDefault("email"),
                ["name"] = form.GetValueOrDefault("name"),
                ["metadata"] = Metadata(form),
                ["invoice_settings"] = new JsonObject { ["default_payment_method"] = null },
            }),
            (["v1", "customers", "search"], true) => Search("customer", query),
            (["v1", "customers", var id], true) => Find(id, "customer"),
            (["v1", "customers", var id], false) => SetDefault(id, form),
            (["v1", "payment_methods"], true) => List(Of("payment_method").Where(o =>
                Text(o, "customer") == Required(query, "customer") && Text(o, "type") == Required(query, "type")), query),
            (["v1", "payment_methods", var id], true) => Find(id, "payment_method"),
            (["v1", "payment_methods", var id, "detach"], false) => Detach(id),
            (["v1", "payment_intents"], true) => List(
                Of("payment_intent").Where(o => Text(o, "customer") == Required(query, "customer")).Reverse(), query),
            (["v1", "payment_intents", "search"], true) => Search("payment_intent", query),
            (["v1", "payment_intents"], false) => CreateIntent(form),
            (["v1", "payment_intents", var id, "confirm"], false) => Confirm(id, form),
            _ => throw new StripeStandInException(404, InvalidRequest, null, "Unrecognized request URL."),
        };

    private JsonObject CreateSession(Dictionary<string, string> form)
    {
        var mode = Required(form, "mode");
        var session = new JsonObject
        {
            ["mode"] = mode,
            ["status"] = "open",
            ["customer"] = form.GetValueOrDefault("customer"),
            ["success_url"] = Required(form, "success_url"),
            ["metadata"] = Metadata(form),
        };
        if (mode == "setup")
        {
            var setup = Store("seti_", "setup_intent", new JsonObject
            {
                ["status"] = RequiresPaymentMethod,
                ["customer"] = form.GetValueOrDefault("customer"),
                ["payment_method"] = null,
            });
            session["setup_intent"] = Text(setup, "id");
            session["payment_status"] = "no_payment_required";
            session["currency"] = form.GetValueOrDefault("currency");
        }
        else if (mode == "payment")
        {
            long total = 0;
            string? currency = null;
            // Only price_data line items are read and the last item's currency is kept; Stripe
            // also accepts a saved price id per line.
            for (var i = 0; form.TryGetValue($"line_items[{i}][quantity]", out var quantity); i++)
            {
                total += long.Parse(quantity, CultureInfo.InvariantCulture)
                    * long.Parse(Required(form, $"line_items[{i}][price_data][unit_amount]"), CultureInfo.InvariantCulture);
                currency = Required(form, $"line_items[{i}][price_data][currency]");
            }

            session["amount_total"] = currency is null ? throw BadRequest("line_items is required in payment mode.") : total;
            session["currency"] = currency;
            session["payment_status"] = "unpaid";
            session["payment_intent"] = null;
            session["client_reference_id"] = form.GetValueOrDefault("client_reference_id");
            session["customer_email"] = form.GetValueOrDefault("customer_email");
        }
        else
        {
            throw BadRequest("mode must be payment or setup.");
        }

        Store("cs_", "checkout.session", session);
        session["url"] = PagePrefix + Text(session, "id");
        return session;
    }

    private JsonObject Expire(string id)
    {
        var session = Find(id, "checkout.session");
        if (Text(session, "status") != "open")
        {
            throw BadRequest("Only an open Checkout Session can be expired.");
        }

        session["status"] = "expired";
        return session;
    }

    private JsonObject CreateRefund(Dictionary<string, string> form)
    {
        var intent = Find(Required(form, "payment_intent"), "payment_intent");
        if (Text(intent, "status") != Succeeded)
        {
            throw BadRequest("This PaymentIntent has no successful charge to refund.");
        }

        var charge = Find(Text(intent, "latest_charge")!, "charge");
        var left = Long(charge, "amount")!.Value - Long(charge, "amount_refunded")!.Value;
        var amount = form.TryGetValue("amount", out var text) ? long.Parse(text, CultureInfo.InvariantCulture) : left;
        if (amount <= 0 || amount > left)
        {
            throw BadRequest($"The refund amount is greater than the unrefunded amount ({left}).", left == 0 ? "charge_already_refunded" : null);
        }

        // Refunds succeed at once here, while Stripe can leave one pending first.
        charge["amount_refunded"] = Long(charge, "amount_refunded") + amount;
        charge["refunded"] = amount == left;
        return Store("re_", "refund", new JsonObject
        {
            ["amount"] = amount,
            ["currency"] = Text(charge, "currency"),
            ["charge"] = Text(charge, "id"),
            ["payment_intent"] = Text(intent, "id"),
            ["status"] = Succeeded,
            ["metadata"] = Metadata(form),
        });
    }

    private JsonObject SetDefault(string id, Dictionary<string, string> form)
    {
        var customer = Find(id, "customer");
        // Only the default payment method is updated; other customer fields in the form are
        // ignored, unlike Stripe.
        if (form.TryGetValue("invoice_settings[default_payment_method]", out var methodId))
        {
            if (Text(Find(methodId, "payment_method"), "customer") != id)
            {
                throw BadRequest("The customer does not have a payment method with that id.");
            }

            customer["invoice_settings"]!["default_payment_method"] = methodId;
        }

        return customer;
    }

    private JsonObject Detach(string id)
    {
        var method = Find(id, "payment_method");
        if (Text(method, "customer") is null)
        {
            throw BadRequest("The payment method is not attached to a customer.");
        }

        method["customer"] = null;
        return method;
    }

    private JsonObject CreateIntent(Dictionary<string, string> form)
    {
        var customer = Required(form, "customer");
        var method = Find(Required(form, "payment_method"), "payment_method");
        if (Text(method, "customer") != customer)
        {
            throw BadRequest("The payment method is not attached to this customer.");
        }

        var intent = NewIntent(long.Parse(Required(form, "amount"), CultureInfo.InvariantCulture), Required(form, "currency"),
            customer, Text(method, "id")!, Metadata(form));
        intent["description"] = form.GetValueOrDefault("description");
        if (form.GetValueOrDefault("confirm") == "true")
        {
            // A return_url sent with a confirming create is ignored here, though Stripe accepts
            // it.
            Attempt(intent, method, form.GetValueOrDefault("off_session") == "true", returnUrl: null);
        }

        return intent;
    }

    private JsonObject Confirm(string id, Dictionary<string, string> form)
    {
        var intent = Find(id, "payment_intent");
        if (Text(intent, "status") is not (RequiresPaymentMethod or "requires_confirmation" or "requires_action"))
        {
            throw BadRequest("This PaymentIntent cannot be confirmed in its state.", "payment_intent_unexpected_state");
        }

        var method = Find(form.GetValueOrDefault("payment_method") ?? Text(intent, "payment_method")!, "payment_method");
        intent["payment_method"] = Text(method, "id");
        Attempt(intent, method, offSession: false, form.GetValueOrDefault("return_url"));
        return intent;
    }

    /// <summary>Charges the method as Stripe's test mode does, or throws the 402 card error carrying the intent.</summary>
    private void Attempt(JsonObject intent, JsonObject method, bool offSession, string? returnUrl)
    {
        intent["last_payment_error"] = null;
        intent["next_action"] = null;
        if (Text(method, "type") == "sepa_debit")
        {
            // A SEPA debit stays processing for good and makes no charge, so it can be neither
            // refunded nor disputed here; Stripe later moves it on to succeeded or failed.
            intent["status"] = "processing";
            return;
        }

        var number = _cardNumbers[Text(method, "id")!];
        if (number == AuthenticationCard && returnUrl is not null)
        {
            intent["status"] = "requires_action";
            intent["next_action"] = new JsonObject
            {
                ["type"] = "redirect_to_url",
                ["redirect_to_url"] = new JsonObject
                {
                    ["url"] = AuthenticationPagePrefix + Text(intent, "id"),
                    ["return_url"] = returnUrl,
                },
            };
            return;
        }

        // Refusal refuses every all-digit number it does not name, including cards that Stripe's
        // test mode accepts.
        if (Refusal(number, offSession) is { } refusal)
        {
            intent["status"] = RequiresPaymentMethod;
            intent["last_payment_error"] = new JsonObject
            {
                ["type"] = CardError,
                ["code"] = refusal.Code,
                ["decline_code"] = refusal.DeclineCode,
            };
            throw new StripeStandInException(402, CardError, refusal.Code, "The card was not charged.", intent)
            {
                DeclineCode = refusal.DeclineCode,
            };
        }

        var charge = Store("ch_", "charge", new JsonObject
        {
            ["amount"] = Long(intent, "amount"),
            ["amount_refunded"] = 0L,
            ["currency"] = Text(intent, "currency"),
            ["payment_intent"] = Text(intent, "id"),
            ["refunded"] = false,
            ["dispute"] = null,
        });
        intent["status"] = Succeeded;
        intent["amount_received"] = Long(intent, "amount");
        intent["latest_charge"] = Text(charge, "id");
    }

    /// <summary>Why a card is refused, or null when it pays; a card that asks for authentication is refused only off-session.</summary>
    private static (string Code, string? DeclineCode)? Refusal(string number, bool offSession) => number switch
    {
        PayingCard => null,
        DecliningCard => (CardDeclined, "generic_decline"),
        InsufficientFundsCard => (CardDeclined, "insufficient_funds"),
        AuthenticationCard => offSession ? (AuthenticationRequired, null) : null,
        _ when !number.All(char.IsAsciiDigit) => null,
        _ => ("incorrect_number", null),
    };

    private JsonObject NewMethod(string cardNumberOrIban, string? customer)
    {
        var details = cardNumberOrIban.Replace(" ", string.Empty, StringComparison.Ordinal);
        var card = details.All(char.IsAsciiDigit);
        var method = Store("pm_", "payment_method", new JsonObject
        {
            ["type"] = card ? "card" : "sepa_debit",
            ["customer"] = customer,
        });
        if (card)
        {
            method["card"] = new JsonObject
            {
                ["brand"] = details[0] switch { '4' => "visa", '5' => "mastercard", _ => "unknown" },
                ["last4"] = details[^4..],
                ["exp_month"] = CardExpiryMonth,
                ["exp_year"] = _clock.GetUtcNow().Year + CardYearsValid,
            };
            _cardNumbers[Text(method, "id")!] = details;
        }
        else
        {
            method["sepa_debit"] = new JsonObject { ["country"] = details[..2], ["last4"] = details[^4..] };
        }

        return method;
    }

    private JsonObject NewIntent(long amount, string currency, string? customer, string methodId, JsonObject metadata)
        => Store("pi_", "payment_intent", new JsonObject
        {
            ["amount"] = amount,
            ["amount_received"] = 0L,
            ["currency"] = currency.ToLowerInvariant(),
            ["customer"] = customer,
            ["payment_method"] = methodId,
            ["status"] = "requires_confirmation",
            ["latest_charge"] = null,
            ["last_payment_error"] = null,
            ["next_action"] = null,
            ["metadata"] = metadata,
        });

    /// <summary>Objects of a type answering every clause of a search query such as <c>customer:'cus_1' AND metadata['k']:'v'</c>.</summary>
    private JsonObject Search(string type, Dictionary<string, string> query)
    {
        // Every clause must hold, so an OR is not honoured, and new objects are found at once;
        // Stripe's search supports OR and can lag behind recent writes.
        var clauses = SearchClause.Matches(Required(query, "query"));
        if (clauses.Count == 0)
        {
            throw BadRequest("The search query cannot be read.");
        }

        return List(Of(type).Where(o => clauses.All(clause => (clause.Groups[2].Success
            ? Text(o["metadata"] as JsonObject, clause.Groups[2].Value)
            : Text(o, clause.Groups[1].Value)) == clause.Groups[3].Value)), query);
    }

    private static JsonObject List(IEnumerable<JsonObject> items, Dictionary<string, string> query)
    {
        // The limit has no bounds and there is no paging cursor, while Stripe takes limits from 1
        // to 100 and pages with starting_after.
        var limit = query.TryGetValue("limit", out var text) ? int.Parse(text, CultureInfo.InvariantCulture) : DefaultLimit;
        var all = items.ToList();
        return new JsonObject
        {
            ["object"] = "list",
            ["data"] = new JsonArray(all.Take(limit).Select(o => o.DeepClone()).ToArray()),
            ["has_more"] = all.Count > limit,
        };
    }

    /// <summary>A copy of the object with the ids along the expand[] path replaced by the objects they name.</summary>
    private JsonObject Expand(JsonObject stored, Dictionary<string, string> query)
    {
        var copy = (JsonObject)stored.DeepClone();
        var node = copy;
        foreach (var field in query.GetValueOrDefault("expand[]", string.Empty).Split('.'))
        {
            if (Text(node, field) is not { } id || !_objects.TryGetValue(id, out var target))
            {
                break;
            }

            var inner = (JsonObject)target.DeepClone();
            node[field] = inner;
            node = inner;
        }

        return copy;
    }

    private IEnumerable<JsonObject> Of(string type) => _objects.Values.Where(o => Text(o, "object") == type);

    private JsonObject Find(string id, string? type)
        => _objects.TryGetValue(id, out var found) && (type is null || Text(found, "object") == type)
            ? found
            : throw new StripeStandInException(404, InvalidRequest, "resource_missing", $"No such object: '{id}'");

    private JsonObject Store(string prefix, string type, JsonObject fields)
    {
        var id = NewId(prefix);
        fields["id"] = id;
        fields["object"] = type;
        fields["created"] = Now();
        _objects[id] = fields;
        return fields;
    }

    private long Now() => _clock.GetUtcNow().ToUnixTimeSeconds();

    private static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..IdLength];

    private static JsonObject Metadata(Dictionary<string, string> form)
    {
        var metadata = new JsonObject();
        foreach (var (name, value) in form.Where(pair => pair.Key.StartsWith("metadata[", StringComparison.Ordinal)))
        {
            metadata[name["metadata[".Length..^1]] = value;
        }

        return metadata;
    }

    private static string Required(Dictionary<string, string> values, string name)
        => values.TryGetValue(name, out var value) ? value : throw BadRequest($"Missing required param: {name}.");

    private static StripeStandInException BadRequest(string message, string? code = null)
        => new(400, InvalidRequest, code, message);

    private static string? Text(JsonObject? node, string name)
        => node?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static long? Long(JsonObject node, string name)
        => node[name] is JsonValue value && value.TryGetValue<long>(out var number) ? number : null;

    /// <summary>Form or query pairs, keys and values decoded.</summary>
    private static Dictionary<string, string> Pairs(string encoded)
        => encoded.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair.ElementAtOrDefault(1) ?? string.Empty));
}
