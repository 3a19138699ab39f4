// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>
/// The HTTP status a plug-in answers a relayed request with and, for an event about a payment, the
/// gateway order id it concerns, which the panel then reads again.
/// </summary>
public sealed record PluginReply(int StatusCode, string? GatewayOrderId = null);
