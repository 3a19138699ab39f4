namespace Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

/// <summary>What checking a webhook's Stripe-Signature header found.</summary>
internal enum StripeSignatureVerdict
{
    /// <summary>It matches and is recent.</summary>
    Valid,

    /// <summary>There is no header.</summary>
    Missing,

    /// <summary>The header cannot be read.</summary>
    Malformed,

    /// <summary>No signature matches the body.</summary>
    Mismatch,

    /// <summary>It matches but is too old or too far ahead.</summary>
    Expired,
}
