namespace Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

/// <summary>Whether a Checkout Session's payment was made.</summary>
internal enum StripePaymentStatus
{
    /// <summary>The funds were taken.</summary>
    Paid,

    /// <summary>Nothing was taken yet.</summary>
    Unpaid,

    /// <summary>There is nothing to pay.</summary>
    NoPaymentRequired,

    /// <summary>A status the plugin does not know.</summary>
    Unknown,
}
