// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>What cancelling a payment did.</summary>
public enum PaymentCancelOutcome
{
    /// <summary>The payment was cancelled.</summary>
    Cancelled,

    /// <summary>It was cancelled before.</summary>
    AlreadyCancelled,

    /// <summary>It can no longer be cancelled.</summary>
    AlreadyPaid,
}
