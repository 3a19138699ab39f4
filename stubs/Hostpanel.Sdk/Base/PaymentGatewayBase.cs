// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a payment gateway plug-in: its id and the settings the panel gives it.</summary>
public abstract class PaymentGatewayBase
{
    private readonly IConfiguration _configuration;

    /// <summary>Keeps the plug-in's id, settings and logger.</summary>
    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _configuration = configuration;
    }

    /// <summary>The plug-in's setting of that name, or null when it is not set.</summary>
    protected string? GetConfig(string key) => _configuration[key];
}
