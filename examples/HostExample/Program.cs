// Does the panel's part: loads the Stripe plug-in over the Stripe stand-in and walks each job once.
// Any setting can be overridden on the command line, e.g. --currency USD --multi_currency true.

using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Stripe.Application;
using StripeStandIn;

const string ReturnUrl = "https://panel.example/return";

// Sources added later win, so each command-line pair replaces the in-memory default with the same
// key; adding the command line first would let the defaults override it.
var settings = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["secret_key"] = "sk_test_standin",
        ["webhook_secret"] = "whsec_standin",
        ["currency"] = "EUR",
        ["multi_currency"] = "false",
        ["automatic_tax"] = "false",
        ["three_d_secure"] = "automatic",
        ["statement_descriptor_suffix"] = "HOSTING",
        ["payment_method_types"] = "card,sepa_debit",
    })
    .AddCommandLine(args)
    .Build();

// Stripe, for the account the configured key belongs to.
var stripe = new StripeStandInHandler(settings["secret_key"] ?? string.Empty);
// The gateway is a singleton, so every job below goes through one instance built from this
// configuration.
var services = new ServiceCollection()
    .AddSingleton<IConfiguration>(settings)
    .AddLogging(logging => logging.AddSimpleConsole().AddFilter("System.Net.Http", LogLevel.Warning))
    .AddSingleton<StripePaymentGateway>();
services.AddHttpClient(StripePaymentGateway.PluginId).ConfigurePrimaryHttpMessageHandler(() => stripe);
// await using disposes the provider, with the singletons it created, when the program ends.
await using var provider = services.BuildServiceProvider();
var gateway = provider.GetRequiredService<StripePaymentGateway>();
var ct = CancellationToken.None;
var currency = gateway.CurrencyCode;

void Show(string job, object? result) => Console.WriteLine($"{job}: {result}");

Show("8 currency", $"{currency}, accepts 840: {gateway.AcceptsCurrency("840")}");
Show("6 connection", await gateway.GetStatusAsync(ct));

// The second call repeats the client id without email or name, so the printed pair shows whether
// the same customer reference comes back.
var customer = (await gateway.EnsureCustomerAsync(new CredentialCustomerContext("client-42", "payer@example.com", "Ada Payer"), ct)).CustomerRef;
Show("9 customer", $"{customer}, again {(await gateway.EnsureCustomerAsync(new CredentialCustomerContext("client-42", null, null), ct)).CustomerRef}");

// The amount equals the lines: 2000 × 1 + 250 × 2 = 2500.
PaymentInstruction Invoice(string number) => new()
{
    OrderNumber = number,
    AmountMinor = 2500,
    Currency = currency,
    Description = "Hosting",
    ReturnUrl = ReturnUrl,
    Lines = [new PaymentInvoiceLine("Web hosting", 2000, 1), new PaymentInvoiceLine("Domain", 250, 2)],
    Language = "de",
    PayerEmail = "payer@example.com",
    CustomerRef = customer,
    SavePaymentMethod = true,
};

var payment = await gateway.CreatePaymentAsync(Invoice("INV-1001"), ct);
Show("1 payment", payment);
Show("2 before paying", await gateway.GetStatusAsync(payment.GatewayOrderId, ct));
stripe.PaySession(payment.GatewayOrderId, StripeStandInHandler.PayingCard);
var paid = await gateway.CompleteAsync(payment.GatewayOrderId, new Dictionary<string, string>(), ct);
Show("2 on return", paid);

// The genuine event is signed with the configured webhook_secret, and the forged one keeps the
// same body with a made-up timestamp and signature, so only the signature differs.
var (body, signature) = stripe.Webhook("checkout.session.completed", payment.GatewayOrderId, settings["webhook_secret"]!);
Show("7 webhook", await gateway.HandleAsync(new PluginCall(body, [new("Stripe-Signature", signature)]), ct));
Show("7 forged webhook", await gateway.HandleAsync(new PluginCall(body, [new("Stripe-Signature", "t=1,v1=00")]), ct));

var refund = new RefundInstruction
{
    RefundId = "R-1", GatewayOrderId = payment.GatewayOrderId, TransactionId = paid.GatewayPaymentId, AmountMinor = 500, Currency = currency,
};
Show("3 refund", await gateway.StartRefundAsync(refund, ct));
var reference = await gateway.RefundAsync(refund, ct);
Show("3 same refund again", reference);
Show("3 refund by order", await gateway.RefundAsync(payment.GatewayOrderId, 300, ct));
Show("4 refund state", await gateway.GetRefundStateAsync(refund, reference, ct));

stripe.LoseDispute(paid.GatewayPaymentId!);
Show("2 after a lost dispute", await gateway.GetStatusAsync(payment.GatewayOrderId, ct));

var declined = await gateway.CreatePaymentAsync(Invoice("INV-1002"), ct);
stripe.PaySession(declined.GatewayOrderId, StripeStandInHandler.InsufficientFundsCard);
Show("2 declined attempt", await gateway.GetStatusAsync(declined.GatewayOrderId, ct));
Show("5 cancel", await gateway.CancelPaymentAsync(declined.GatewayOrderId, ct));
Show("5 cancel again", await gateway.CancelPaymentAsync(declined.GatewayOrderId, ct));
Show("5 cancel paid", await gateway.CancelPaymentAsync(payment.GatewayOrderId, ct));
Show("2 expired", await gateway.GetStatusAsync(declined.GatewayOrderId, ct));

var save = await gateway.BeginSaveMethodAsync(new SaveMethodContext(customer, ReturnUrl), ct);
Show("10 save page", save);
// Asked before the payer finishes, the setup is not complete yet, which is why the later results
// are asserted non-null with !.
Show("10 not yet saved", await gateway.CompleteSaveMethodAsync(save.SessionId, ct));
stripe.CompleteSetup(save.SessionId, StripeStandInHandler.AuthenticationCard);
var card = (await gateway.CompleteSaveMethodAsync(save.SessionId, ct))!;
Show("10 saved card", card);
var sepa = await gateway.BeginSaveMethodAsync(new SaveMethodContext(customer, ReturnUrl), ct);
stripe.CompleteSetup(sepa.SessionId, "DE89370400440532013000");
var account = (await gateway.CompleteSaveMethodAsync(sepa.SessionId, ct))!;
Show("10 saved SEPA account", account);

await gateway.SetDefaultMethodAsync(customer, account.Method!.MethodRef, ct);
Show("12 default set to", account.Method.MethodRef);
var methods = await gateway.ListMethodsAsync(customer, ct);
foreach (var method in methods)
{
    Show("11 saved method", method);
}

StoredChargeInstruction Charge(string methodRef, string key, string? returnUrl = ReturnUrl) => new()
{
    CustomerRef = customer, MethodRef = methodRef, AmountMinor = 1500, Currency = currency,
    InvoiceReference = "INV-2001", IdempotencyKey = key, ReturnUrl = returnUrl,
};

// The card ending in 4242 was saved to the customer when the first invoice was paid; First throws
// if no listed method has those digits.
var paidMethod = methods.First(method => method.Last4 == "4242").MethodRef;
Show("14 charge", await gateway.ChargeAsync(Charge(paidMethod, "charge-1"), ct));
Show("14 same key again", await gateway.ChargeAsync(Charge(paidMethod, "charge-1"), ct));
Show("14 authentication", await gateway.ChargeAsync(Charge(card.Method!.MethodRef, "charge-2"), ct));
Show("14 authentication, no return address", await gateway.ChargeAsync(Charge(card.Method.MethodRef, "charge-3", null), ct));
Show("14 SEPA", await gateway.ChargeAsync(Charge(account.Method.MethodRef, "charge-4"), ct));
var declining = await gateway.BeginSaveMethodAsync(new SaveMethodContext(customer, ReturnUrl), ct);
// The declining card is saved unchecked and refused only when charged; CompleteSetup returns the
// new method's id directly.
var decliningMethod = stripe.CompleteSetup(declining.SessionId, StripeStandInHandler.DecliningCard);
Show("14 declined", await gateway.ChargeAsync(Charge(decliningMethod, "charge-5"), ct));
Show("15 find", await gateway.FindChargeAsync(customer, "charge-1", ct));
Show("15 find unknown", await gateway.FindChargeAsync(customer, "charge-9", ct));

await gateway.RemoveMethodAsync(customer, account.Method.MethodRef, ct);
await gateway.RemoveMethodAsync(customer, account.Method.MethodRef, ct);
Show("13 removed twice, left", (await gateway.ListMethodsAsync(customer, ct)).Count);
