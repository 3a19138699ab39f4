using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Stripe.Infrastructure.Json;

/// <summary>
/// The small steps the response readers share, so that a malformed or missing field is the
/// same kind of failure wherever it appears. A missing field reads as <c>null</c> rather than
/// throwing: the caller decides what an absent field means, and Stripe writes optional fields
/// out with an explicit <c>null</c> instead of leaving them off.
/// </summary>
internal static class StripeJson
{
    /// <summary>
    /// The object's identifier, failing when it has none. Every resource Stripe answers with
    /// has one, so an answer without it is not a shape the provider can read.
    /// </summary>
    public static string RequiredId(JsonElement element)
        => String(element, "id") ?? throw new JsonException("The Stripe response has no id.");

    /// <summary>
    /// Null for a non-object element, an absent name, or a value that is not a string, including
    /// JSON null and numbers.
    /// </summary>
    public static string? String(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Also null for a number that is not a whole value within the range of long, such as 12.5.
    /// </summary>
    public static long? Long(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt64(out var number)
            ? number
            : null;

    /// <summary>
    /// The array a name holds, or an invalid element when it holds something else or nothing.
    /// </summary>
    public static JsonElement Array(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Array
            ? value
            : default;

    /// <summary>
    /// The array a name holds, read item by item.
    /// </summary>
    /// <exception cref="JsonException">
    /// Thrown when the response carries no such array: a list that cannot be read has to fail
    /// rather than read as empty, because an empty list is itself an answer.
    /// </exception>
    public static IReadOnlyList<T> Items<T>(JsonElement element, string name, Func<JsonElement, T> reader)
    {
        var items = Array(element, name);
        if (items.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException($"The Stripe response has no {name} array.");
        }

        // ToList runs the reader at once, so an exception from any item surfaces here.
        return items.EnumerateArray().Select(reader).ToList();
    }

    /// <summary>
    /// Only a literal true counts. False, null, an absent name or the string "true" all read as
    /// false.
    /// </summary>
    public static bool Bool(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The default element returned on a miss can be passed back in, because every helper checks
    /// ValueKind first, so lookups can chain.
    /// </summary>
    public static JsonElement Object(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Object
            ? value
            : default;
}
