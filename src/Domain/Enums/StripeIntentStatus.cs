namespace Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

/// <summary>A payment or setup intent's status.</summary>
internal enum StripeIntentStatus
{
    /// <summary>It waits for a method, often after a failed attempt.</summary>
    RequiresPaymentMethod,

    /// <summary>It waits to be confirmed.</summary>
    RequiresConfirmation,

    /// <summary>It waits for the payer to act.</summary>
    RequiresAction,

    /// <summary>It is being processed.</summary>
    Processing,

    /// <summary>It is authorised and waits to be captured.</summary>
    RequiresCapture,

    /// <summary>It was cancelled.</summary>
    Canceled,

    /// <summary>It succeeded.</summary>
    Succeeded,

    /// <summary>A status the plugin does not know.</summary>
    Unknown,
}
