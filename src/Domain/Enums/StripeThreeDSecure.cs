namespace Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

/// <summary>When Checkout asks the card holder to authenticate.</summary>
internal enum StripeThreeDSecure
{
    /// <summary>When Stripe or the issuer asks for it.</summary>
    Automatic,

    /// <summary>Whenever the card supports it.</summary>
    Any,
}
