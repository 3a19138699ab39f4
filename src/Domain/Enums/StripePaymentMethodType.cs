namespace Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

/// <summary>A payment-method type, as Stripe names it.</summary>
internal enum StripePaymentMethodType
{
    /// <summary>A card.</summary>
    Card,

    /// <summary>A SEPA direct debit.</summary>
    SepaDebit,

    /// <summary>A Bacs direct debit.</summary>
    BacsDebit,

    /// <summary>A type the plugin does not know.</summary>
    Other,
}
