namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>The display form a processor sends for a saved card — a brand word, a last-four run and
/// an expiry pair. Bounded to what the wire can carry; anything off-shape becomes no display.</summary>
internal static class StripeCardDisplay
{
    /// <summary>
    /// A last-four value must be exactly this many ASCII digits, so "123" or "12a4" gives no
    /// display.
    /// </summary>
    private const int Last4Length = 4;
    /// <summary>
    /// Both year bounds are inclusive: 2000 and 2200 pass, while 1999 and 2201 fail.
    /// </summary>
    private const int FirstExpiryYear = 2000;
    private const int LastExpiryYear = 2200;

    /// <summary>
    /// Lookup is ordinal, so only the exact lowercase word matches; "Visa" or "VISA" gives null.
    /// </summary>
    private static readonly Dictionary<string, string> BrandNames = new(StringComparer.Ordinal)
    {
        ["visa"] = "Visa",
        ["mastercard"] = "Mastercard",
        ["amex"] = "American Express",
        ["diners"] = "Diners Club",
        ["discover"] = "Discover",
        ["jcb"] = "JCB",
        ["unionpay"] = "UnionPay",
        ["cartes_bancaires"] = "Cartes Bancaires",
        ["eftpos_au"] = "EFTPOS",
    };

    /// <summary>The human brand name for a network word; null for a word the table does not hold.</summary>
    public static string Brand(string word) => word != null && BrandNames.TryGetValue(word, out var name) ? name : null;

    /// <summary>The last-four text when it is exactly four decimal digits; null otherwise.</summary>
    public static string Last4(string text) => text is { Length: Last4Length } && text.All(char.IsAsciiDigit) ? text : null;

    /// <summary>True when the number pair names a real expiry month in a plausible expiry year.</summary>
    public static bool IsExpiry(long month, long year) =>
        month is >= 1 and <= 12 && year is >= FirstExpiryYear and <= LastExpiryYear;
}
