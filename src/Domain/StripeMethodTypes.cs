using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>The Stripe wire word ↔ typed mapping for payment-method types, kept in one place.</summary>
internal static class StripeMethodTypes
{
    // The only invoice currency a saved SEPA debit is charged in.
    private const string SepaCurrency = "EUR";

    /// <summary>
    /// Serves both directions: Word looks types up here and Parse scans it in reverse, so each word
    /// must be unique or Parse returns whichever entry comes first.
    /// </summary>
    private static readonly Dictionary<StripePaymentMethodType, string> Words = new()
    {
        [StripePaymentMethodType.Card] = "card",
        [StripePaymentMethodType.SepaDebit] = "sepa_debit",
        [StripePaymentMethodType.BacsDebit] = "bacs_debit",
    };

    /// <summary>The payment-method types offered to buyers.</summary>
    public static IReadOnlyList<StripePaymentMethodType> Offered { get; } =
    [
        StripePaymentMethodType.Card,
        StripePaymentMethodType.SepaDebit,
        StripePaymentMethodType.BacsDebit,
    ];

    /// <summary>The payment-method types that can be saved for later charges.</summary>
    public static IReadOnlyList<StripePaymentMethodType> Storable { get; } =
    [
        StripePaymentMethodType.Card,
        StripePaymentMethodType.SepaDebit,
    ];

    /// <summary>
    /// Throws for Other and for any type without an entry here, so a type that Parse produced from
    /// an unknown word cannot be turned back into a word.
    /// </summary>
    public static string Word(StripePaymentMethodType type) =>
        Words.TryGetValue(type, out var word)
            ? word
            : throw new ArgumentOutOfRangeException(nameof(type), type, "The type has no Stripe word.");

    /// <summary>
    /// Matching is ordinal and case-sensitive. A null, unknown or differently cased word yields
    /// Other, which IsOffered then reports as not offered.
    /// </summary>
    public static StripePaymentMethodType Parse(string word)
    {
        foreach (var (type, typeWord) in Words)
        {
            if (string.Equals(word, typeWord, StringComparison.Ordinal))
            {
                return type;
            }
        }

        return StripePaymentMethodType.Other;
    }

    /// <summary>True when the Stripe word names an offered type.</summary>
    public static bool IsOffered(string word) => Offered.Contains(Parse(word));

    /// <summary>True for the storable subset.</summary>
    public static bool IsStorable(StripePaymentMethodType type) => Storable.Contains(type);

    /// <summary>
    ///     Whether a saved method of this type can be charged for this invoice currency:
    ///     Card in any currency, SEPA only with a EUR invoice. Other methods are never
    ///     chargeable.
    /// </summary>
    public static bool CanCharge(StripePaymentMethodType type, string currency) =>
        type switch
        {
            StripePaymentMethodType.Card => true,
            StripePaymentMethodType.SepaDebit => string.Equals(currency, SepaCurrency, StringComparison.Ordinal),
            _ => false,
        };
}
