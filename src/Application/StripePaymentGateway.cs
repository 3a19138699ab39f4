using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Infrastructure;
using Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application;

/// <summary>
/// Stripe gateway plugin, driven by Stripe Checkout: the plugin hands the
/// customer off to a Stripe-hosted payment page and never sees card data.
/// </summary>
public sealed class StripePaymentGateway
    : PaymentGatewayBase, IPaymentCancelPlugin, IPaymentPlugin, IPaymentReturnPlugin,
        IPaymentRefundStatePlugin, IStoredCredentialPlugin, IPluginEndpoints, IPluginStatus
{
    /// <summary>
    /// This is the id handed to the base class. The named HTTP client in the public constructor
    /// uses its own "stripe" literal.
    /// </summary>
    public const string PluginId = "stripe";

    // Accepted key prefixes. Stripe also issues pk_ publishable keys, which are
    // designed to ship in client code and grant nothing - refusing one here replaces a
    // vendor 401 with an admin-readable error, because the failure is unauthenticated
    // and says nothing about which key was entered.
    private static readonly string[] SecretKeyPrefixes = ["sk_", "rk_"];

    private readonly ILogger<StripePaymentGateway> _logger;
    private readonly HttpClient _http;
    // TimeProvider.System in production; a test passes its own clock to drive the
    // time-dependent behaviour of the webhook and the transport.
    private readonly TimeProvider _clock;
    // Kept across calls and rebuilt only when the secret key changes. A volatile field,
    // not a lock: a lost race costs one throwaway transport.
    private volatile StripeTransport? _transport;

    public StripePaymentGateway(
            IConfiguration configuration,
            ILogger<StripePaymentGateway> logger,
            IHttpClientFactory httpClientFactory)
        : this(configuration, logger, httpClientFactory.CreateClient("stripe"))
    {
    }

    /// <summary>Takes the HTTP client directly, and optionally a clock, so tests can supply both.</summary>
    internal StripePaymentGateway(
            IConfiguration configuration,
            ILogger<StripePaymentGateway> logger,
            HttpClient httpClient,
            TimeProvider? clock = null)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _http = httpClient;
        // With no clock given, it uses the system clock.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>ISO 4217 numeric code of the configured currency; "000" when it is unknown.</summary>
    public string CurrencyCode
        => StripeCurrency.TryGetNumeric(ConfiguredAlpha(), out var numeric) ? numeric : StripeCurrency.UnknownNumeric;

    /// <summary>
    /// In multi-currency mode, any numeric code the currency table knows is accepted. Otherwise
    /// only an exact ordinal match with the configured currency is accepted.
    /// </summary>
    public bool AcceptsCurrency(string currencyNumeric)
        => IsMultiCurrency()
            ? StripeCurrency.FindAlpha(currencyNumeric) is not null
            : string.Equals(currencyNumeric, CurrencyCode, StringComparison.Ordinal);

    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
        => await CreateCheckoutService().CreatePaymentAsync(instruction, ct).ConfigureAwait(false);

    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
        => await CreateCheckoutService().GetStatusAsync(gatewayOrderId, ct).ConfigureAwait(false);

    /// <summary>
    /// The return parameters are not read. Status is always fetched from Stripe, so the redirect
    /// query cannot mark a payment as paid.
    /// </summary>
    public async Task<GatewayPaymentStatus> CompleteAsync(
        string gatewayOrderId, IReadOnlyDictionary<string, string> returnParameters, CancellationToken ct)
        => await CreateCheckoutService().GetStatusAsync(gatewayOrderId, ct).ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct)
        => await CreateCheckoutService().RefundAsync(gatewayOrderId, amountMinor, null, ct).ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // Same path as StartRefundAsync, keeping only the gateway reference.
        var result = await CreateCheckoutService().StartRefundAsync(instruction, ct).ConfigureAwait(false);
        return result.GatewayReference;
    }

    /// <inheritdoc/>
    public async Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        return await CreateCheckoutService().StartRefundAsync(instruction, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<PaymentRefundResult> GetRefundStateAsync(
        RefundInstruction instruction, string gatewayReference, CancellationToken ct)
    {
        // The instruction is only null-checked. The lookup goes by gatewayReference alone.
        ArgumentNullException.ThrowIfNull(instruction);
        return await CreateCheckoutService().GetRefundStateAsync(gatewayReference, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct)
        => await CreateCheckoutService().CancelPaymentAsync(gatewayOrderId, ct).ConfigureAwait(false);

    /// <summary>Runs the connection check; a refused secret key is reported rather than thrown.</summary>
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        IStripeApi api;
        try
        {
            // Throws InvalidOperationException when the secret key is blank or has the wrong
            // prefix.
            api = CreateClient();
        }
        catch (InvalidOperationException)
        {
            // The same refusal the payment paths make, reported instead of thrown.
            return StripeConnectionCheck.KeyRefused;
        }

        // Only the presence of the webhook secret is reported here, not whether it is correct.
        var configured = !string.IsNullOrWhiteSpace(GetConfig("webhook_secret"));
        return await new StripeConnectionCheck(api, configured, _logger).RunAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Verifies and dispatches a relayed Stripe webhook event.</summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        // Checked before any configuration is read.
        ArgumentNullException.ThrowIfNull(call);

        // A broken secret key must not take event verification down with it; that
        // fails closed later, inside the handler.
        var endpoint = new StripeWebhookEndpoint(
            GetConfig("webhook_secret"),
            new StripeEventReader(),
            _clock,
            TryCreateClient(),
            _logger);
        // Verification runs even when the client is null. Only handling that needs the API depends
        // on it.
        return await endpoint.HandleAsync(call, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<CredentialCustomerResult> EnsureCustomerAsync(
            CredentialCustomerContext context, CancellationToken ct)
        => await CreateSavedMethodService().EnsureCustomerAsync(context, ct).ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct)
        => await CreateSavedMethodService().BeginSaveMethodAsync(context, ct).ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task<SavedMethodResult?> CompleteSaveMethodAsync(string sessionId, CancellationToken ct)
        => await CreateSavedMethodService().CompleteSaveMethodAsync(sessionId, ct).ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct)
        => await CreateChargeService().ChargeAsync(instruction, ct).ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task<StoredChargeLookup> FindChargeAsync(
        string? customerRef, string idempotencyKey, CancellationToken ct)
        => await CreateChargeService().FindChargeAsync(customerRef, idempotencyKey, ct).ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
        => await CreateSavedMethodService().ListMethodsAsync(customerRef, ct).ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task SetDefaultMethodAsync(string customerRef, string? methodRef, CancellationToken ct)
        => await CreateSavedMethodService().SetDefaultMethodAsync(customerRef, methodRef, ct).ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct)
        => await CreateSavedMethodService().RemoveMethodAsync(customerRef, methodRef, ct).ConfigureAwait(false);

    /// <summary>
    /// Builds the signing client, or null when the secret key cannot be used.
    /// The webhook path needs the answer rather than the usual exception, because
    /// a broken secret key must not stop verification.
    /// </summary>
    private IStripeApi? TryCreateClient()
    {
        try
        {
            return CreateClient();
        }
        catch (InvalidOperationException)
        {
            // Covers only the key refusals from GetTransport. Other exceptions still propagate.
            return null;
        }
    }

    /// <summary>
    /// A new service is built per call, and configuration is read each time, so changed settings
    /// apply to the next call.
    /// </summary>
    private StripeCheckoutService CreateCheckoutService()
        => new(CreateClient(), ConfiguredAlpha(), IsMultiCurrency(), ReadCheckoutOptions(), _logger);

    /// <summary>The Checkout API client over the shared transport.</summary>
    private IStripeApi CreateClient()
        => new StripeApiClient(GetTransport());

    /// <summary>The stored-card client, sharing the signing transport with Checkout.</summary>
    private IStripeStoredApi CreateStoredClient()
        => new StripeStoredClient(GetTransport());

    /// <summary>
    /// Validates the configured key and returns the plugin's one transport, building
    /// it on the first use with that key. Every path out of this plugin goes through
    /// here, so all of them share it.
    /// </summary>
    private StripeTransport GetTransport()
    {
        // The key is trimmed first, so whitespace pasted around it neither fails the prefix check
        // nor counts as a different key. A null setting falls into the blank case.
        var key = GetConfig("secret_key")?.Trim();
        if (string.IsNullOrEmpty(key))
        {
            throw new InvalidOperationException(
                "Stripe is not configured: secret_key is required.");
        }

        // Refused here, before a request is made, rather than shown as a 401 on an
        // otherwise correct setup.
        if (!SecretKeyPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "Stripe secret_key must be a secret (sk_) or restricted (rk_) key.");
        }

        // The volatile field is read once, so the check and the return use the same instance.
        var existing = _transport;
        // A changed secret key never reuses the old transport. It builds a new one below.
        if (existing is not null && existing.UsesKey(key))
        {
            return existing;
        }

        // Two concurrent callers may each build a transport. The last write is kept, and the other
        // is used for that one call only.
        var created = new StripeTransport(_http, key, _clock);
        _transport = created;
        return created;
    }

    /// <summary>The saved-card reuse service, over the same client and settings as Checkout.</summary>
    private StripeSavedMethodService CreateSavedMethodService()
        => new(
            CreateStoredClient(), ReadCheckoutOptions(), ConfiguredAlpha(), _logger);

    /// <summary>The off-session charge service.</summary>
    private StripeStoredChargeService CreateChargeService()
        => new(CreateStoredClient(), ConfiguredAlpha(), IsMultiCurrency(), _logger);

    /// <summary>The checkout features the owner switched on, read as configured values.</summary>
    private StripeCheckoutOptions ReadCheckoutOptions()
        => StripeCheckoutOptions.FromSettings(
            GetConfig("automatic_tax"), GetConfig("three_d_secure"),
            GetConfig("statement_descriptor_suffix"), GetConfig("payment_method_types"));

    /// <summary>
    /// Reads the multi-currency switch. Malformed input reads as off, because turning
    /// multi-currency on is the one that needs the owner to have said so out loud.
    /// </summary>
    private bool IsMultiCurrency()
        => bool.TryParse(GetConfig("multi_currency"), out var enabled) && enabled;

    /// <summary>The configured default currency, uppercased; blank reads as USD.</summary>
    private string ConfiguredAlpha()
    {
        // Blank or whitespace-only reads as USD, and case is normalised, e.g. " eur " gives "EUR".
        var configured = GetConfig("currency")?.Trim();
        return string.IsNullOrEmpty(configured) ? StripeCurrency.DefaultAlpha : configured.ToUpperInvariant();
    }
}
