namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
/// Maps ISO 4217 alpha currency codes (`USD`) onto their numeric codes (`840`).
///
/// The table is deliberately the set of currencies the host ships money in; a
/// currency absent from it is not silently mapped, because a wrong mapping moves
/// money to the wrong place in the books.
/// </summary>
internal static class StripeCurrency
{
    /// <summary>The default alpha currency code.</summary>
    public const string DefaultAlpha = "USD";

    /// <summary>The numeric code standing for an unknown currency.</summary>
    public const string UnknownNumeric = "000";

    /// <summary>
    /// Lookups ignore case, so "usd" and "USD" both map to "840".
    /// </summary>
    private static readonly Dictionary<string, string> NumericByAlpha =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["USD"] = "840", ["EUR"] = "978", ["GBP"] = "826", ["CAD"] = "124",
            ["AUD"] = "036", ["NZD"] = "554", ["CHF"] = "756", ["SEK"] = "752",
            ["NOK"] = "578", ["DKK"] = "208", ["PLN"] = "985", ["CZK"] = "203",
            ["HUF"] = "348", ["RON"] = "946", ["BGN"] = "975", ["ISK"] = "352",
            ["JPY"] = "392", ["KRW"] = "410", ["CNY"] = "156", ["HKD"] = "344",
            ["SGD"] = "702", ["THB"] = "764", ["MYR"] = "458", ["PHP"] = "608",
            ["IDR"] = "360", ["INR"] = "356", ["VND"] = "704", ["AED"] = "784",
            ["SAR"] = "682", ["ILS"] = "376", ["TRY"] = "949", ["BRL"] = "986",
            ["MXN"] = "484", ["CLP"] = "152", ["ZAR"] = "710", ["AMD"] = "051",
            ["GEL"] = "981", ["UAH"] = "980", ["KZT"] = "398", ["UGX"] = "800",
            ["BHD"] = "048", ["JOD"] = "400", ["KWD"] = "414", ["OMR"] = "512",
            ["TND"] = "788",
        };

    /// <summary>
    /// A list built once from the table's keys when the type is first used.
    /// </summary>
    public static IReadOnlyList<string> AllAlpha { get; } = NumericByAlpha.Keys.ToList();

    /// <summary>
    /// Surrounding whitespace is trimmed before lookup. Null, blank or absent codes return false.
    /// </summary>
    public static bool TryGetNumeric(string? alpha, out string numeric)
    {
        if (alpha is not null && NumericByAlpha.TryGetValue(alpha.Trim(), out var n))
        {
            numeric = n;
            return true;
        }

        // On failure the out value is empty, not UnknownNumeric. Callers must go by the return
        // value.
        numeric = string.Empty;
        return false;
    }

    /// <summary>
    /// Reverse lookup by linear scan. The match is exact and ordinal, so "36" does not find "036".
    /// An unlisted code returns null.
    /// </summary>
    public static string? FindAlpha(string numeric)
    {
        foreach (var (alpha, n) in NumericByAlpha)
        {
            if (string.Equals(n, numeric, StringComparison.Ordinal)) return alpha;
        }

        return null;
    }
}
