// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>What charging a saved method gave.</summary>
public enum StoredChargeOutcome
{
    /// <summary>Paid.</summary>
    Paid,

    /// <summary>Not settled yet.</summary>
    Pending,

    /// <summary>Refused.</summary>
    Declined,

    /// <summary>The payer must act first.</summary>
    RequiresAction,
}
