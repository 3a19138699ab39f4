namespace Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

/// <summary>What a webhook event is about.</summary>
internal enum StripeEventKind
{
    /// <summary>An event the plugin does not act on.</summary>
    Ignored,

    /// <summary>A Checkout Session was paid.</summary>
    SessionPaid,

    /// <summary>A Checkout Session finished and its payment is not yet settled.</summary>
    SessionPaymentPending,

    /// <summary>A Checkout Session's delayed payment failed.</summary>
    SessionPaymentFailed,

    /// <summary>A Checkout Session expired.</summary>
    SessionExpired,

    /// <summary>A charge was refunded.</summary>
    RefundSucceeded,

    /// <summary>A refund failed.</summary>
    RefundFailed,

    /// <summary>A refund changed.</summary>
    RefundUpdated,

    /// <summary>A charge was disputed.</summary>
    DisputeCreated,

    /// <summary>A dispute was closed.</summary>
    DisputeClosed,

    /// <summary>A payment attempt failed.</summary>
    PaymentFailed,

    /// <summary>A method was saved.</summary>
    SetupSucceeded,

    /// <summary>Saving a method failed.</summary>
    SetupFailed,
}
