/*
 * Reports the Stripe connection's health by reading the account through IStripeApi. A Stripe API
 * error becomes a report based on its HTTP status: 401 is Unhealthy, 403 is Degraded, and anything
 * else is Unhealthy. Errors of any other type are not caught here. A readable account that cannot
 * take charges is Degraded. Otherwise the result is Healthy or Degraded, depending on whether a
 * webhook secret is configured. KeyRefused is a shared, prebuilt report that RunAsync itself never
 * returns.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application;

// A restricted key is the advised setup, so a 403 reading the account is not a failure:
// the key may still be perfectly able to create a Checkout Session.

internal sealed class StripeConnectionCheck
{
    private const int UnauthorizedStatus = 401;
    private const int ForbiddenStatus = 403;

    public static PluginStatusReport KeyRefused { get; } =
        new(PluginHealth.Unhealthy, "The secret key is not set, or it is not a secret (sk_) or restricted (rk_) key.");

    private readonly IStripeApi _api;
    private readonly bool _webhookConfigured;
    private readonly ILogger _logger;

    public StripeConnectionCheck(IStripeApi api, bool webhookConfigured, ILogger logger)
    {
        _api = api;
        _webhookConfigured = webhookConfigured;
        _logger = logger;
    }

    public async Task<PluginStatusReport> RunAsync(CancellationToken ct)
    {
        StripeAccount account;
        try
        {
            account = await _api.GetAccountAsync(ct);
        }
        catch (StripeApiException e)
        {
            _logger.LogWarning("The Stripe connection check failed with HTTP status {Status}", e.HttpStatus);
            return e.HttpStatus switch
            {
                UnauthorizedStatus => new PluginStatusReport(PluginHealth.Unhealthy, "Stripe does not accept the secret key."),
                ForbiddenStatus => new PluginStatusReport(PluginHealth.Degraded,
                    "The key is accepted but may not read the account, so its permissions could not be checked."),
                _ => new PluginStatusReport(PluginHealth.Unhealthy, "Stripe could not be reached or answered with an error.")
            };
        }

        // The charges check comes first, so an account that cannot take payments reports this
        // message whether or not a webhook secret is set.
        if (!account.ChargesEnabled)
            return new PluginStatusReport(PluginHealth.Degraded, "The Stripe account cannot take payments yet.");
        return _webhookConfigured
            ? new PluginStatusReport(PluginHealth.Healthy, "Connected to Stripe.")
            : new PluginStatusReport(PluginHealth.Degraded, "Connected, but webhook_secret is not set, so Stripe events are not verified.");
    }
}
