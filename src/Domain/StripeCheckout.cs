using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>The processor-operational choices a retailer tunes beside the provider settings — the same
/// value on the one-time, renewal and auto-tax-id paths, and part of the renewal's grouping key.</summary>
/// <remarks>
/// The list is stored as passed. Record equality compares it by reference, so two options with
/// equal method words can still be unequal; Fingerprint compares content.
/// </remarks>
internal sealed record StripeCheckoutOptions(
    bool AutomaticTax,
    StripeThreeDSecure ThreeDSecure,
    string StatementDescriptorSuffix,
    IReadOnlyList<string> PaymentMethodTypes)
{
    /// <summary>
    /// Each of these characters is dropped from the suffix on its own, and the rest of the text is
    /// kept.
    /// </summary>
    private static readonly char[] RefusedSuffixCharacters = ['<', '>', '\\', '\'', '"', '*'];

    /// <summary>
    /// Matched after trimming and ignoring case, so " ANY " selects Any; every other value, null
    /// included, gives Automatic.
    /// </summary>
    private const string AnyText = "any";

    /// <summary>The longest statement-descriptor suffix the processor accepts.</summary>
    public const int MaxSuffixLength = 22;

    /// <summary>Every knob at the processor's default — automatic authentication, no automatic tax, no
    /// suffix, and the processor's dynamic method set.</summary>
    public static StripeCheckoutOptions Default { get; } = new(
        AutomaticTax: false,
        ThreeDSecure: StripeThreeDSecure.Automatic,
        StatementDescriptorSuffix: null,
        PaymentMethodTypes: Array.Empty<string>());

    /// <summary>Whether the processor computes tax on the created session; the retailer registration is
    /// its own opt-in rule.</summary>
    public bool AutomaticTax { get; init; } = AutomaticTax;

    /// <summary>The authentication mode the retailer asked for; `Any` applies only where the card is
    /// authenticated on every attempt.</summary>
    public StripeThreeDSecure ThreeDSecure { get; init; } = ThreeDSecure;

    /// <summary>The bounded, inert statement-descriptor suffix; null when there is none.</summary>
    public string StatementDescriptorSuffix { get; init; } = StatementDescriptorSuffix;

    /// <summary>The explicitly fixed payment methods; empty means the processor's dynamic method set.</summary>
    public IReadOnlyList<string> PaymentMethodTypes { get; init; } = PaymentMethodTypes;

    /// <summary>The options from the persisted settings; malformed input folds to the default and
    /// unknown method words are refused rather than sent.</summary>
    public static StripeCheckoutOptions FromSettings(
        string automaticTax, string threeDSecure, string statementDescriptorSuffix, string paymentMethodTypes)
    {
        // Lowercasing runs before the filter and Distinct, so "Card, card ,,ideal" gives at most
        // card then ideal, in first-seen order, which Fingerprint reflects. Null or blank input
        // gives an empty list, meaning the dynamic method set.
        var words = (paymentMethodTypes ?? string.Empty).Split(
            ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(type => type.ToLowerInvariant()).Where(StripeMethodTypes.IsOffered).Distinct(StringComparer.Ordinal).ToArray();
        // Tax is on only for text bool.TryParse reads as true; null or unparsable text folds to
        // false.
        return new StripeCheckoutOptions(
            AutomaticTax: bool.TryParse(automaticTax, out var tax) && tax,
            ThreeDSecure: string.Equals(threeDSecure?.Trim(), AnyText, StringComparison.OrdinalIgnoreCase)
                ? StripeThreeDSecure.Any
                : StripeThreeDSecure.Automatic,
            StatementDescriptorSuffix: CleanSuffix(statementDescriptorSuffix),
            PaymentMethodTypes: words);
    }

    /// <summary>The chosen methods a saved method may be created from — every setup-safe chosen method
    /// (cards alongside) that charges the renewal currency.</summary>
    public IReadOnlyList<StripePaymentMethodType> SavedMethodTypes(string currency) =>
        StripeMethodTypes.Storable.Where(type => type == StripePaymentMethodType.Card || (
            PaymentMethodTypes.Contains(StripeMethodTypes.Word(type), StringComparer.Ordinal) &&
            StripeMethodTypes.CanCharge(type, currency))).ToArray();

    /// <summary>The rendered options; a renewal schedule persists it verbatim so a transit change is
    /// detected rather than re-priced.</summary>
    public string Fingerprint() => string.Join(
        '|', AutomaticTax, ThreeDSecure, StatementDescriptorSuffix ?? string.Empty, string.Join(',', PaymentMethodTypes));

    private static string CleanSuffix(string value)
    {
        // Null, empty or whitespace-only input is no suffix.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var kept = new string(value
            .Where(character => !RefusedSuffixCharacters.Contains(character) && !char.IsControl(character)).ToArray());
        // Trimming before the cut keeps leading spaces from using the 22 characters; trimming
        // after drops a space the cut leaves at the end.
        var cleaned = StripeText.Truncate(kept.Trim(), MaxSuffixLength).Trim();
        // A suffix with no ASCII letter, such as "12345", becomes no suffix.
        return cleaned.Any(char.IsAsciiLetter) ? cleaned : null;
    }
}

/// <summary>The composed checkout request.</summary>
internal sealed record StripeCheckoutInstruction(
    string OrderNumber,
    string ProductName,
    string ReturnUrl,
    string Currency,
    IReadOnlyList<StripeLineItem> Items,
    string Locale,
    string CustomerId,
    string PayerEmail,
    StripeCheckoutOptions Options,
    string IdempotencyKey);

/// <summary>The processor's reply for a session.</summary>
internal sealed record StripeCheckoutSession(
    string Id,
    string Url,
    StripeCheckoutStatus Status,
    StripePaymentStatus PaymentStatus,
    string PaymentIntentId,
    long? AmountTotal,
    string Currency,
    bool DisputeLost = false,
    StripeAttemptFailure Failure = null);
