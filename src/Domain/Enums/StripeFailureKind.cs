namespace Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

/// <summary>What kind of failure a Stripe request ended in.</summary>
internal enum StripeFailureKind
{
    /// <summary>Stripe answered with a client error status.</summary>
    HttpStatus,

    /// <summary>Stripe asked for fewer requests (429).</summary>
    RateLimited,

    /// <summary>Stripe answered with a server error status.</summary>
    ServerError,

    /// <summary>No answer came in time.</summary>
    Timeout,

    /// <summary>The request could not be sent or the answer not read.</summary>
    Transport,

    /// <summary>The answer came from another address than Stripe's.</summary>
    RedirectedAway,

    /// <summary>The answer was not a shape the plugin can read.</summary>
    InvalidResponse,

    /// <summary>A search could not settle whether an earlier charge exists.</summary>
    LookupIncomplete,

    /// <summary>Stripe refused a charge with a code the plugin does not know.</summary>
    UnrecognizedRefusal,
}
