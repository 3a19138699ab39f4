// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>The state of a refund.</summary>
public enum PaymentRefundState
{
    /// <summary>Not settled yet.</summary>
    Pending,

    /// <summary>Paid back.</summary>
    Completed,

    /// <summary>Not paid back.</summary>
    Failed,
}
