namespace Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

/// <summary>A Checkout Session's own lifecycle.</summary>
internal enum StripeCheckoutStatus
{
    /// <summary>Still open for the payer.</summary>
    Open,

    /// <summary>The payer finished it.</summary>
    Complete,

    /// <summary>It expired or was expired.</summary>
    Expired,

    /// <summary>A status the plugin does not know.</summary>
    Unknown,
}
