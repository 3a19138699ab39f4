namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
/// Validates an SDK error code before the plugin reports it as its own.
/// </summary>
/// <remarks>
/// The failure code has to be treated as external input. An identifier that is
/// not a plain, short machine token is dropped.
/// </remarks>
internal static class StripeErrorCodes
{
    /// <summary>
    /// Codes longer than this are dropped whole rather than cut short.
    /// </summary>
    private const int MaxLength = 64;

    public static string? Read(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaxLength)
        {
            return null;
        }

        // A conventional machine identifier: lower snake case, no whitespace, no
        // markup-capable punctuation.
        foreach (var c in value)
        {
            // Only ASCII lower-case letters, digits and underscore pass. Upper case, hyphens and
            // non-ASCII letters all drop the code.
            if (c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '_'))
            {
                return null;
            }
        }

        return value;
    }
}
