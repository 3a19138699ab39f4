using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>The money Stripe actually received: one integer amount in a currency that exists.</summary>
/// <remarks>
/// <see cref="TryRead"/> rejects what the panel could not keep: an unknown currency, or a missing, zero or negative amount.
/// </remarks>
/// <param name="AmountMinor">Strictly positive, in the currency's smallest unit.</param>
/// <param name="CurrencyNumeric">Always a 3-digit ISO 4217 code, looked up from the currency, never echoed from the event.</param>
internal sealed record StripeReceivedMoney(long AmountMinor, string CurrencyNumeric)
{
    /// <summary>
    /// Each rejection message is returned as it stands, so both texts are exact strings that
    /// callers may see.
    /// </summary>
    private const string CurrencyUnknown = "the received currency is missing or unknown";

    private const string AmountNotPositive = "the received amount is missing or not positive";

    /// <summary>Reads what Stripe says it received, or explains why that could not be booked.</summary>
    public static bool TryRead(
        string? currency, long? stripeAmount,
        [NotNullWhen(true)] out StripeReceivedMoney? money, [NotNullWhen(false)] out string? rejection)
    {
        money = null;
        rejection = null;

        // The currency is checked first, so an unknown currency is reported even when the amount
        // is also bad.
        if (currency is null || !StripeCurrency.TryGetNumeric(currency, out var numeric))
        {
            rejection = CurrencyUnknown;
            return false;
        }

        // A null from the conversion is rejected the same way as a missing amount.
        var amount = stripeAmount is { } value ? StripeAmount.ToMinorUnits(value, currency) : null;

        if (amount is not { } amountMinor || amountMinor <= 0)
        {
            rejection = AmountNotPositive;
            return false;
        }

        // The numeric code comes from the lookup, not from the caller's currency text.
        money = new StripeReceivedMoney(amountMinor, numeric);
        return true;
    }
}
