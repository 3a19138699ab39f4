namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>HTTPS URL validation for links the panel hands to Stripe.</summary>
internal static class StripeUrls
{
    // Longest URL accepted.
    private const int MaxLength = 2048;

    public static bool IsHttps(string? value) =>
        value is not null && value.Length <= MaxLength && Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps;
}
