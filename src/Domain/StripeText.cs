namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

// Cleaning rules for text that crosses the Stripe boundary; the cap is an explicit argument.
internal static class StripeText
{
    // Longest e-mail address passed on to Stripe; a longer one is dropped rather than rejected.
    private const int MaxEmailLength = 512;

    /// <summary>
    /// A negative max throws from the range slice instead of returning an empty string.
    /// </summary>
    public static string Truncate(string value, int max) =>
        value.Length > max ? value[..max] : value;

    /// <summary>
    /// Trimming comes before the cap, so only the trimmed text counts. Null and whitespace-only
    /// input both give null.
    /// </summary>
    public static string? Clean(string? value, int max) =>
        string.IsNullOrWhiteSpace(value) ? null : Truncate(value.Trim(), max);

    // Deliberately minimal: a non-empty address within the cap, containing an '@' and no whitespace.
    // Anything else is dropped.
    public static string? Email(string? value)
    {
        // The length limit applies after trimming.
        var email = value?.Trim();

        return email is { Length: > 0 and <= MaxEmailLength }
               && email.Contains('@')
               && !email.Any(char.IsWhiteSpace)
            ? email
            : null;
    }
}
