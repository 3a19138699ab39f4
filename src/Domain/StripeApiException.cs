/*
 * Describes a failed Stripe request by its failure kind, HTTP status and Stripe's error type and
 * code, which also make up the message. The static factories build failures the provider detects
 * itself; each uses a fixed error type, and the status is 0 unless one is given.
 */
using System;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

public sealed partial class StripeApiException : Exception
{
    /// <summary>Names the kind of failure, the HTTP status (0 when none) and Stripe's error type and code.</summary>
    internal StripeApiException(StripeFailureKind kind, int httpStatus, string? errorType, string? errorCode)
        : base($"Stripe request failed: {kind}, HTTP {httpStatus}, type {errorType ?? "none"}, code {errorCode ?? "none"}.")
    {
        Kind = kind;
        HttpStatus = httpStatus;
        ErrorType = errorType;
        ErrorCode = errorCode;
    }

    internal StripeFailureKind Kind { get; }

    public int HttpStatus { get; }

    public string? ErrorType { get; }

    public string? ErrorCode { get; }

    /// <summary>
    /// Either signal alone counts, so a 404 without a body code and a resource_missing code under
    /// another status both read as missing.
    /// </summary>
    public bool IsMissingResource
        => HttpStatus == 404 || string.Equals(ErrorCode, "resource_missing", StringComparison.Ordinal);

    internal static StripeApiException InvalidResponse(int httpStatus = 0)
        => new(StripeFailureKind.InvalidResponse, httpStatus, "invalid_response", null);

    internal static StripeApiException LookupIncomplete()
        => new(StripeFailureKind.LookupIncomplete, 0, "lookup_incomplete", null);

    internal static StripeApiException UnrecognizedRefusal(string errorCode)
        => new(StripeFailureKind.UnrecognizedRefusal, 0, "unrecognized_refusal", errorCode);
}
