/*
 * Builds Stripe requests from domain instructions, sends them through the shared transport, and
 * turns each JSON reply into a domain object. Checkout creation assembles a form of bracketed
 * keys: the base fields and line items come first, then the customer or email fields, then the
 * options from AddOptions. Every read goes through a reader wrapper that turns a JsonException
 * into StripeApiException.InvalidResponse with status 0. Each method that splices an id into a URL
 * path or query checks the id's shape first, so malformed input throws before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure;

/// <summary>
///     The single owner of request shaping: the endpoint paths and the form fields live here.
///     The port works in domain types, so what it returns is a <see cref="StripeCheckoutSession" /> rather
///     than <see cref="JsonElement" />; a payload that cannot be read becomes
///     <see cref="StripeApiException.InvalidResponse" />. Malformed ids are rejected with an
///     <see cref="ArgumentException" /> before any request is sent.
/// </summary>
internal sealed class StripeApiClient : IStripeApi
{
    private const string PaymentMode = "payment";
    private const string OffSessionUsage = "off_session";
    private const string SessionsPath = "/v1/checkout/sessions";
    /// <summary>
    /// URL-encoded expand[] parameter that asks Stripe to embed the payment intent, its latest
    /// charge and that charge's dispute in the session reply; only GetCheckoutSessionAsync appends
    /// it.
    /// </summary>
    private const string SessionExpand = "?expand%5B%5D=payment_intent.latest_charge.dispute";
    private const string RefundsPath = "/v1/refunds";
    private const string AccountPath = "/v1/account";
    private const string AnyAuthentication = "any";
    private const string TrueText = "true";
    private const string InclusiveTax = "inclusive";
    private const string AutoUpdate = "auto";

    /// <summary>
    /// The only collaborator; every method sends through it and none keeps other state.
    /// </summary>
    private readonly StripeTransport _transport;

    public StripeApiClient(StripeTransport transport)
    {
        _transport = transport;
    }

    public async Task<StripeCheckoutSession> CreateCheckoutSessionAsync(
        StripeCheckoutInstruction instruction, CancellationToken ct)
    {
        // Success and cancel both return to the same URL. The order number is written to
        // client_reference_id, session metadata and payment intent metadata, so it can be read
        // from either object.
        List<KeyValuePair<string, string>> form =
        [
            new("mode", PaymentMode),
            new("success_url", instruction.ReturnUrl),
            new("cancel_url", instruction.ReturnUrl),
            new("client_reference_id", instruction.OrderNumber),
            new("metadata[orderNumber]", instruction.OrderNumber),
            new("payment_intent_data[metadata][orderNumber]", instruction.OrderNumber),
            new("payment_intent_data[description]", instruction.ProductName),
            new("locale", instruction.Locale)
        ];
        // The loop index becomes the bracket index, so two items give line_items[0][...] and
        // line_items[1][...]. Currency is repeated per line and lowercased, so "EUR" is sent as
        // "eur", and numbers use the invariant culture so no locale separators appear.
        for (var i = 0; i < instruction.Items.Count; i++)
        {
            StripeLineItem line = instruction.Items[i];
            var prefix = $"line_items[{i}]";
            form.Add(new KeyValuePair<string, string>($"{prefix}[quantity]",
                line.Quantity.ToString(CultureInfo.InvariantCulture)));
            form.Add(new KeyValuePair<string, string>($"{prefix}[price_data][currency]",
                instruction.Currency.ToLowerInvariant()));
            form.Add(new KeyValuePair<string, string>($"{prefix}[price_data][unit_amount]",
                line.UnitAmount.ToString(CultureInfo.InvariantCulture)));
            form.Add(new KeyValuePair<string, string>($"{prefix}[price_data][product_data][name]", line.Name));
        }

        if (instruction.CustomerId != null)
        {
            form.Add(new KeyValuePair<string, string>("customer", instruction.CustomerId));
            // Intent to charge the saved card later unattended; Checkout itself always
            // charges once, interactively, carrying the buyer's consent.
            form.Add(new KeyValuePair<string, string>("payment_intent_data[setup_future_usage]",
                OffSessionUsage));
        }
        else if (instruction.PayerEmail != null)
        {
            // With a customer attached Stripe keys the buyer by that customer's email, so a
            // second one would be a stale copy of it.
            form.Add(new KeyValuePair<string, string>("customer_email", instruction.PayerEmail));
        }

        // The receipt address is added whether or not a customer is attached, unlike
        // customer_email above.
        if (instruction.PayerEmail != null)
        {
            form.Add(new KeyValuePair<string, string>("payment_intent_data[receipt_email]",
                instruction.PayerEmail));
        }

        // Runs after the line items so that the tax_behavior keys it writes reuse the same
        // indices.
        AddOptions(form, instruction);

        // The idempotency key travels with the POST, so Stripe can treat a repeated create with
        // the same key as one request.
        return ReadSession(await _transport.SendAsync(HttpMethod.Post, SessionsPath, form,
            instruction.IdempotencyKey, ct));
    }

    public async Task<StripeAccount> GetAccountAsync(CancellationToken ct)
    {
        // A GET sends no form and no idempotency key.
        JsonElement response = await _transport.SendAsync(HttpMethod.Get, AccountPath, null, null, ct);
        try
        {
            return StripeAccountReader.FromJson(response);
        }
        catch (JsonException)
        {
            // A payload the reader cannot parse is reported the same way as in ReadSession and
            // ReadRefund.
            throw StripeApiException.InvalidResponse(0);
        }
    }

    public async Task<StripeCheckoutSession> GetCheckoutSessionAsync(string sessionId, CancellationToken ct)
    {
        // The id is concatenated into the path unescaped, so only an id that passes the shape
        // check is used.
        RequireSessionId(sessionId);
        return ReadSession(await _transport.SendAsync(HttpMethod.Get, SessionsPath + "/" + sessionId
            + SessionExpand, null, null, ct));
    }

    public async Task<StripeCheckoutSession> ExpireCheckoutSessionAsync(string sessionId, CancellationToken ct)
    {
        RequireSessionId(sessionId);
        // The expire call posts an empty field list, whereas the GET calls pass null.
        return ReadSession(await _transport.SendAsync(HttpMethod.Post, SessionsPath + "/" + sessionId + "/expire",
            Array.Empty<KeyValuePair<string, string>>(), null, ct));
    }

    public async Task<StripeRefund> CreateRefundAsync(StripeRefundInstruction instruction, CancellationToken ct)
    {
        // The refund amount is formatted invariantly, and the session id goes into metadata so the
        // refund can be traced back to its session.
        var form = new List<KeyValuePair<string, string>>
        {
            new("payment_intent", instruction.PaymentIntentId),
            new("amount", instruction.Amount.ToString(CultureInfo.InvariantCulture)),
            new("metadata[sessionId]", instruction.SessionId)
        };
        return ReadRefund(await _transport.SendAsync(HttpMethod.Post, RefundsPath, form,
            instruction.IdempotencyKey, ct));
    }

    public async Task<StripeRefund> GetRefundAsync(string refundId, CancellationToken ct)
    {
        // Same shape check as RequireSessionId, because the id is spliced into the path.
        if (!StripeIds.IsRefund(refundId))
        {
            throw new ArgumentException("Not a Stripe refund id.", nameof(refundId));
        }

        return ReadRefund(await _transport.SendAsync(HttpMethod.Get, RefundsPath + "/" + refundId,
            null, null, ct));
    }

    public async Task<string?> FindCheckoutSessionIdAsync(string paymentIntentId, CancellationToken ct)
    {
        if (!StripeIds.IsPaymentIntent(paymentIntentId))
        {
            throw new ArgumentException("Not a Stripe payment intent id.", nameof(paymentIntentId));
        }

        // The limit of 1 means at most the first matching session is returned.
        JsonElement page = await _transport.SendAsync(HttpMethod.Get,
            SessionsPath + "?payment_intent=" + paymentIntentId + "&limit=1", null, null, ct);
        try
        {
            var ids = StripeJson.Items(page, "data", StripeJson.RequiredId);
            // An empty data array means no session refers to this payment intent, which is
            // returned as null rather than an error.
            return ids.Count == 0 ? null : ids[0];
        }
        catch (JsonException)
        {
            throw StripeApiException.InvalidResponse(0);
        }
    }

    private static void AddOptions(List<KeyValuePair<string, string>> form,
        StripeCheckoutInstruction instruction)
    {
        StripeCheckoutOptions options = instruction.Options;
        // Method types are indexed like line items; an empty list adds no key and leaves the
        // choice to Stripe.
        for (var i = 0; i < options.PaymentMethodTypes.Count; i++)
        {
            form.Add(new KeyValuePair<string, string>($"payment_method_types[{i}]",
                options.PaymentMethodTypes[i]));
        }

        if (options.ThreeDSecure == StripeThreeDSecure.Any)
        {
            // If the issuer supports it, Stripe performs the challenge and the live buyer
            // completes it on the hosted page.
            form.Add(new KeyValuePair<string, string>(
                "payment_method_options[card][request_three_d_secure]", AnyAuthentication));
        }

        if (options.StatementDescriptorSuffix != null)
        {
            form.Add(new KeyValuePair<string, string>("payment_intent_data[statement_descriptor_suffix]",
                options.StatementDescriptorSuffix));
        }

        // Every field below applies only when automatic tax is on.
        if (!options.AutomaticTax)
        {
            return;
        }

        form.Add(new KeyValuePair<string, string>("automatic_tax[enabled]", TrueText));
        // Marks each line's unit_amount as tax-inclusive; the indices must match those written in
        // CreateCheckoutSessionAsync. For example, three items give tax_behavior keys 0 through 2.
        for (var i = 0; i < instruction.Items.Count; i++)
        {
            form.Add(new KeyValuePair<string, string>($"line_items[{i}][price_data][tax_behavior]",
                InclusiveTax));
        }

        // Invoice creation is switched on together with automatic tax.
        form.Add(new KeyValuePair<string, string>("invoice_creation[enabled]", TrueText));
        if (instruction.CustomerId != null)
        {
            // Automatic tax with an existing customer needs the address the buyer enters
            // to be written back to that customer.
            form.Add(new KeyValuePair<string, string>("customer_update[address]", AutoUpdate));
            // The buyer's name is written back together with the address.
            form.Add(new KeyValuePair<string, string>("customer_update[name]", AutoUpdate));
        }
    }

    /// <summary>
    /// Shared by the get and expire calls, both of which splice the session id into the path.
    /// </summary>
    private static void RequireSessionId(string sessionId)
    {
        if (!StripeIds.IsCheckoutSession(sessionId))
        {
            throw new ArgumentException("Not a Stripe Checkout Session id.", nameof(sessionId));
        }
    }

    /// <summary>
    /// Converts a refund reply; parse failures become InvalidResponse, as in ReadSession.
    /// </summary>
    private static StripeRefund ReadRefund(JsonElement response)
    {
        try
        {
            return StripeRefundReader.FromJson(response);
        }
        catch (JsonException)
        {
            throw StripeApiException.InvalidResponse(0);
        }
    }

    /// <summary>
    /// Shared by create, get and expire, so all three report an unreadable session payload the same
    /// way.
    /// </summary>
    private static StripeCheckoutSession ReadSession(JsonElement response)
    {
        try
        {
            return StripeCheckoutSessionReader.FromJson(response);
        }
        catch (JsonException)
        {
            throw StripeApiException.InvalidResponse(0);
        }
    }
}
