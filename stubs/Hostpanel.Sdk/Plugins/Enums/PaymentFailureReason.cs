// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>The panel's normalised reason why a payment failed.</summary>
public enum PaymentFailureReason
{
    /// <summary>The account holds too little.</summary>
    NotEnoughFunds,

    /// <summary>The card or method has expired.</summary>
    CardExpired,

    /// <summary>A card detail was wrong.</summary>
    InvalidCardDetails,

    /// <summary>The payer did not pass authentication.</summary>
    AuthenticationFailed,

    /// <summary>The issuer suspects fraud.</summary>
    FraudSuspected,

    /// <summary>A limit of the card was reached.</summary>
    CardLimitExceeded,

    /// <summary>The card or its currency is not taken.</summary>
    CardBrandRejected,

    /// <summary>The method may not be used for this payment.</summary>
    PaymentMethodBlocked,

    /// <summary>The method could not be reached for now.</summary>
    PaymentMethodUnavailable,

    /// <summary>The card was declined.</summary>
    CardDeclined,
}
