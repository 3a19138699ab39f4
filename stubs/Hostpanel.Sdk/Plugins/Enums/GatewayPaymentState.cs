// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>The state of a payment at the gateway.</summary>
public enum GatewayPaymentState
{
    /// <summary>Not settled yet.</summary>
    Pending,

    /// <summary>Paid.</summary>
    Paid,

    /// <summary>Failed or abandoned.</summary>
    Failed,

    /// <summary>Paid, then taken back.</summary>
    Reversed,
}
