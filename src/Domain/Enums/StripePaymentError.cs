namespace Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

/// <summary>How a charge attempt's error reads to the plugin.</summary>
internal enum StripePaymentError
{
    /// <summary>The intent carries no error.</summary>
    None,

    /// <summary>The payer must authenticate.</summary>
    AuthenticationRequired,

    /// <summary>It failed for a reason that can pass.</summary>
    Retryable,

    /// <summary>It was finally declined.</summary>
    Declined,

    /// <summary>A code the plugin does not know.</summary>
    Unrecognized,
}
