using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
/// Derives the idempotency keys Stripe uses to collapse a repeated mutation onto
/// the one already applied.
/// </summary>
/// <remarks>
/// A key is a pure function of the identity of the operation and the values that
/// define it. The obligation this class discharges is that two different
/// operations never share a key, and one operation never produces two: get that
/// wrong and either the second real request is turned into a replay of the first,
/// silently charging the wrong amount, or a repeated request is treated as two.
/// </remarks>
internal static class StripeIdempotency
{
    private const string CheckoutPrefix = "checkout-";
    private const string RefundPrefix = "refund-";
    private const string CustomerPrefix = "customer-";
    private const string StoredChargePrefix = "storedcharge-";
    private const string AuthenticationPrefix = "authenticate-";
    /// <summary>
    /// The separator keeps fields from running together, so ("ab", "c") and ("a", "bc") hash
    /// differently.
    /// </summary>
    private const char FieldSeparator = '\n';
    /// <summary>
    /// Keeps the first 16 lower-case hex characters of the SHA-256, which is 64 bits.
    /// </summary>
    private const int DigestLength = 16;

    /// <summary>
    /// The value is a pure function of what the payer is paying - the order they
    /// are buying, what Stripe charges and in which currency, where it returns them,
    /// and which customer it is charging - so a re-presented order that changed any
    /// of these keys a different request.
    /// </summary>
    public static string CheckoutKey(
        string orderNumber,
        long amountMinor,
        string currency,
        string returnUrl,
        string? customerId,
        string? extra = null)
    {
        // The order number is left out of the digest because it appears verbatim in the key. Null
        // and empty customer or extra hash the same. Reordering these fields changes every key.
        List<string> fields =
        [
            amountMinor.ToString(CultureInfo.InvariantCulture),
            currency,
            returnUrl,
            customerId ?? string.Empty,
            extra ?? string.Empty,
        ];
        // Formatting the amount with the invariant culture keeps 1050 as "1050" in every locale,
        // so the same charge always hashes the same.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(FieldSeparator, fields))))
            .ToLowerInvariant()[..DigestLength];
        // Shape: "checkout-" + order number + "-" + 16 hex characters.
        return CheckoutPrefix + orderNumber + "-" + digest;
    }

    /// <summary>
    /// The refund is keyed on the host's refund transaction id and nothing else, so
    /// each distinct refund gets its own key while a replay of one refund keys the
    /// one request.
    /// </summary>
    public static string RefundKey(string refundId)
    {
        // Blank ids throw here, so a key is never only the bare prefix.
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);
        return RefundPrefix + refundId;
    }

    /// <summary>
    /// Keyed on the full identity material so a changed email or name yields a new
    /// key, while an identical repeat collapses onto the one customer. Scoped to the
    /// host's key so two members' identical emails can never collide.
    /// </summary>
    public static string CustomerKey(string clientReference, string? email, string? name)
    {
        // The client reference stays outside the digest and scopes the key through its prefix. A
        // null and an empty email or name give the same key.
        var fields = new[] { email ?? string.Empty, name ?? string.Empty };
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(FieldSeparator, fields))))
            .ToLowerInvariant()[..DigestLength];
        return CustomerPrefix + clientReference + "-" + digest;
    }

    /// <summary>
    /// Keyed on the host's own invocation id, so a repeated request replays on
    /// Stripe rather than producing a second charge. Scoped to a distinct prefix so
    /// no other operation can collide with it.
    /// </summary>
    public static string StoredChargeKey(string hostKey)
    {
        // Blank host keys throw rather than yield a shared "storedcharge-" key.
        ArgumentException.ThrowIfNullOrWhiteSpace(hostKey);
        return StoredChargePrefix + hostKey;
    }

    /// <summary>
    /// Keyed on the host's own per-invocation id, so retries of the one
    /// authentication request replay on Stripe instead of minting a second intent.
    /// A distinct prefix keeps it out of every other operation's key space.
    /// </summary>
    public static string AuthenticationKey(string hostKey)
    {
        // Blank host keys throw rather than yield a shared "authenticate-" key.
        ArgumentException.ThrowIfNullOrWhiteSpace(hostKey);
        return AuthenticationPrefix + hostKey;
    }
}
