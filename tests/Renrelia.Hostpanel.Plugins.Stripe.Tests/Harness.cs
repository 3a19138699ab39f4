using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Stripe.Application;
using StripeStandIn;

namespace Renrelia.Hostpanel.Plugins.Stripe.Tests;

/// <summary>The gateway as the panel joins it: settings, an HTTP client on the Stripe stand-in, and a clock.</summary>
internal sealed class Harness
{
    public const string SecretKey = "sk_test_harness";
    public const string WebhookSecret = "whsec_harness";
    public const string ReturnUrl = "https://panel.test/return";
    public const string Euro = "978";

    /// <summary>Builds the gateway with EUR, both secrets, and any settings given over them.</summary>
    public Harness(params (string Key, string? Value)[] settings)
    {
        Stripe = new StripeStandInHandler(SecretKey, Clock);
        Recorder = new RecordingHandler(Stripe);
        var values = new Dictionary<string, string?>
        {
            ["secret_key"] = SecretKey,
            ["webhook_secret"] = WebhookSecret,
            ["currency"] = "EUR",
        };
        foreach (var (key, value) in settings)
        {
            values[key] = value;
        }

        Gateway = new StripePaymentGateway(
            new ConfigurationBuilder().AddInMemoryCollection(values).Build(),
            NullLogger<StripePaymentGateway>.Instance,
            new HttpClient(Recorder),
            Clock);
    }

    public FakeTimeProvider Clock { get; } = new(new DateTimeOffset(2026, 12, 15, 0, 0, 0, TimeSpan.Zero));

    public StripeStandInHandler Stripe { get; }

    public RecordingHandler Recorder { get; }

    public StripePaymentGateway Gateway { get; }

    /// <summary>An invoice of 25.00 in two lines.</summary>
    public static PaymentInstruction Invoice(string? customerRef = null, string currency = Euro, long amount = 2500) => new()
    {
        OrderNumber = "INV-1",
        AmountMinor = amount,
        Currency = currency,
        Description = "Hosting",
        ReturnUrl = ReturnUrl,
        Lines = amount == 2500 ? [new PaymentInvoiceLine("Web hosting", 2000, 1), new PaymentInvoiceLine("Domain", 250, 2)] : null,
        Language = " DE ",
        PayerEmail = "payer@example.com",
        CustomerRef = customerRef,
        SavePaymentMethod = customerRef is not null,
    };

    /// <summary>Opens a payment and has the payer pay it with the card; returns the session id.</summary>
    public async Task<string> PayAsync(string card = StripeStandInHandler.PayingCard, PaymentInstruction? invoice = null)
    {
        var session = await Gateway.CreatePaymentAsync(invoice ?? Invoice(), default);
        Stripe.PaySession(session.GatewayOrderId, card);
        return session.GatewayOrderId;
    }

    /// <summary>The customer of the client "client-1".</summary>
    public async Task<string> CustomerAsync()
        => (await Gateway.EnsureCustomerAsync(new CredentialCustomerContext("client-1", "payer@example.com", "Ada"), default)).CustomerRef;

    /// <summary>Saves a card or IBAN to the customer through a hosted setup page; returns the method's id.</summary>
    public async Task<string> SaveAsync(string customerRef, string cardOrIban)
    {
        var setup = await Gateway.BeginSaveMethodAsync(new SaveMethodContext(customerRef, ReturnUrl), default);
        Stripe.CompleteSetup(setup.SessionId, cardOrIban);
        return (await Gateway.CompleteSaveMethodAsync(setup.SessionId, default))!.Method!.MethodRef;
    }

    /// <summary>A charge of 15.00 in EUR with this key.</summary>
    public static StoredChargeInstruction Charge(string customerRef, string methodRef, string key, string? returnUrl = ReturnUrl) => new()
    {
        CustomerRef = customerRef,
        MethodRef = methodRef,
        AmountMinor = 1500,
        Currency = Euro,
        InvoiceReference = "INV-2",
        IdempotencyKey = key,
        ReturnUrl = returnUrl,
    };
}
