namespace Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

/// <summary>A refund's status.</summary>
internal enum StripeRefundStatus
{
    /// <summary>Under way.</summary>
    Pending,

    /// <summary>It waits for an action.</summary>
    RequiresAction,

    /// <summary>Paid back.</summary>
    Succeeded,

    /// <summary>Not paid back.</summary>
    Failed,

    /// <summary>Cancelled.</summary>
    Canceled,

    /// <summary>A status the plugin does not know.</summary>
    Unknown,
}
