using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;
using Renrelia.Hostpanel.Plugins.Stripe.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure;

/// <summary>
///     A response that carries a status and therefore no business meaning yet,
///     converting a failure into the exception that explains it.
/// </summary>
internal sealed record StripeReply(int Status, JsonElement Body)
{
    private const int FirstSuccess = 200;
    private const int FirstNonSuccess = 300;
    private const int FirstServerError = 500;
    private const int TooManyRequests = 429;

    /// <summary>
    /// Any status from 200 to 299 counts as success. 3xx does not.
    /// </summary>
    public bool IsSuccess => Status >= FirstSuccess && Status < FirstNonSuccess;

    /// <summary>
    ///     Throws when the request did not succeed; otherwise the body, checked to be the
    ///     JSON object Stripe promises. Callers then read plain elements with the
    ///     <see cref="StripeJson" /> vocabulary.
    /// </summary>
    public JsonElement RequireSuccess()
    {
        if (!IsSuccess)
        {
            throw Failure();
        }

        // A success reply whose body is not an object still fails, and the failure keeps the real
        // status.
        if (Body.ValueKind != JsonValueKind.Object)
        {
            throw StripeApiException.InvalidResponse(Status);
        }

        return Body;
    }

    public StripeApiException Failure()
    {
        JsonElement error = StripeJson.Object(Body, "error");
        return new StripeApiException(KindOf(Status), Status,
            StripeErrorCodes.Read(StripeJson.String(error, "type")),
            StripeErrorCodes.Read(StripeJson.String(error, "code")));
    }

    /// <summary>
    /// The 500 check runs first. Otherwise 503 would not become ServerError, 429 becomes
    /// RateLimited, and any other status, such as 402, becomes HttpStatus.
    /// </summary>
    private static StripeFailureKind KindOf(int status) =>
        status >= FirstServerError ? StripeFailureKind.ServerError
        : status == TooManyRequests ? StripeFailureKind.RateLimited
        : StripeFailureKind.HttpStatus;
}
