// Stand-in for Stripe's API, which these machines cannot reach: not Stripe's code, written from the plug-in's calls.

using System.Text.Json.Nodes;

namespace StripeStandIn;

/// <summary>An error answer of the stand-in, shaped as Stripe shapes its errors.</summary>
internal sealed class StripeStandInException : Exception
{
    /// <summary>The HTTP status, Stripe's error type and code, and the payment intent a card error carries.</summary>
    public StripeStandInException(int status, string type, string? code, string message, JsonObject? paymentIntent = null)
        : base(message)
    {
        Status = status;
        Type = type;
        Code = code;
        PaymentIntent = paymentIntent;
    }

    /// <summary>The HTTP status.</summary>
    public int Status { get; }

    /// <summary>Stripe's error type.</summary>
    public string Type { get; }

    /// <summary>Stripe's error code, if any.</summary>
    public string? Code { get; }

    /// <summary>The decline code of a card error, if any.</summary>
    public string? DeclineCode { get; init; }

    /// <summary>The payment intent a card error carries.</summary>
    public JsonObject? PaymentIntent { get; }

    /// <summary>The body Stripe sends: <c>{"error": {...}}</c>.</summary>
    public string Body() => new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["type"] = Type,
            ["code"] = Code,
            ["decline_code"] = DeclineCode,
            ["message"] = Message,
            ["payment_intent"] = PaymentIntent?.DeepClone(),
        },
    }.ToJsonString();
}
