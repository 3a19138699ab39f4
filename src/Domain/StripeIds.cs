namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
/// The shapes of the identifiers Stripe mints.
/// </summary>
/// <remarks>
/// A returned identifier may be interpolated into a URL path and a query string.
/// A malformed or hostile one must never be forwarded: it would either fail
/// confusingly at Stripe or smuggle a path transition.
/// </remarks>
internal static class StripeIds
{
    /// <summary>
    /// Prefixes match ordinally and case-sensitively, so "CUS_x" is rejected.
    /// </summary>
    private const string CustomerPrefix = "cus_";

    private const string PaymentMethodPrefix = "pm_";
    private const string PaymentIntentPrefix = "pi_";
    private const string CheckoutSessionPrefix = "cs_";
    private const string RefundPrefix = "re_";

    /// <summary>The body follows the prefix, at most this many characters long.</summary>
    private const int MaxIdBodyLength = 200;
    /// <summary>
    /// The whole reference, with no prefix, must fit in 128 characters.
    /// </summary>
    private const int MaxClientReferenceLength = 128;
    /// <summary>
    /// The whole key must fit in 64 characters, counting every character.
    /// </summary>
    private const int MaxChargeKeyLength = 64;

    /// <summary>True when the value has the shape of a customer identifier.</summary>
    public static bool IsCustomer(string? value) => HasShape(value, CustomerPrefix);

    public static bool IsPaymentMethod(string? value) => HasShape(value, PaymentMethodPrefix);

    public static bool IsPaymentIntent(string? value) => HasShape(value, PaymentIntentPrefix);

    public static bool IsRefund(string? value) => HasShape(value, RefundPrefix);

    public static bool IsCheckoutSession(string? value) => HasShape(value, CheckoutSessionPrefix);

    /// <summary>
    /// A host reference as it may be repeated on a request and stored on an object.
    /// </summary>
    /// <remarks>
    /// What it must never admit is a value Stripe could be made to answer other
    /// than literally with - hence no whitespace and no characters the request
    /// envelope gives meaning to.
    /// </remarks>
    public static bool IsClientReference(string? value)
        => !string.IsNullOrEmpty(value)
            && value.Length <= MaxClientReferenceLength
            && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_');

    /// <summary>
    /// A charge key as it may appear on an object: matched literally, never written
    /// into a request, so it may carry any printable ASCII short of a space.
    /// </summary>
    public static bool IsChargeKey(string? value)
        => !string.IsNullOrEmpty(value)
            && value.Length <= MaxChargeKeyLength
            && value.All(c => c is >= '!' and <= '~');

    /// <summary>
    /// A charge key that may be filtered on. <see cref="IsChargeKey"/> permits any
    /// printable run, which is enough to match a stored value literally, but a key
    /// dropped into Stripe's filter syntax must carry no quote or backslash, so the
    /// value cannot change the filter's meaning.
    /// </summary>
    public static bool IsSearchableChargeKey(string? value)
        => value is not null
            && IsChargeKey(value)
            && value.All(c => c is not ('"' or '\'' or '\\'));

    /// <summary>
    /// Accepts only the exact prefix followed by 1 to 200 ASCII letters, digits or underscores.
    /// This excludes '/', '?', '&amp;', '%' and '.', so the id cannot alter a path or query.
    /// </summary>
    private static bool HasShape(string? value, string prefix)
    {
        if (value is null || !value.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The 200-character limit counts only the body, so "pi_" plus 200 characters passes. "pi_"
        // alone has an empty body and fails.
        var body = value.AsSpan(prefix.Length);
        if (body.Length is > MaxIdBodyLength or 0)
        {
            return false;
        }

        foreach (var c in body)
        {
            // The ASCII-only test rejects non-Latin digits and letters that char.IsLetterOrDigit
            // would accept.
            if (!char.IsAsciiLetterOrDigit(c) && c != '_')
            {
                return false;
            }
        }

        return true;
    }
}
