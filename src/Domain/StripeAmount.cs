using System;

namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>
/// Converts between our minor unit and the amount Stripe takes, which are the same number for
/// most currencies but differ where Stripe takes a zero-decimal currency in hundredths
/// (ISK, UGX). Thousandths currencies (BHD, JOD, KWD, OMR, TND) keep their number but must
/// end in a whole hundredth.
/// </summary>
internal static class StripeAmount
{
    /// <summary>
    /// Stripe takes these in hundredths although they have no decimals, so ISK 500 is sent as
    /// 50000.
    /// </summary>
    private static readonly HashSet<string> TwoDecimalOnStripe = new(
        new[] { "ISK", "UGX" },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These keep their number but must be a multiple of 10: KWD 1230 passes and KWD 1235 throws.
    /// </summary>
    private static readonly HashSet<string> ThreeDecimalOnStripe = new(
        new[] { "BHD", "JOD", "KWD", "OMR", "TND" },
        StringComparer.OrdinalIgnoreCase);

    private const int TwoDecimalFactor = 100;
    private const int ThreeDecimalStep = 10;

    /// <summary>
    /// The amount Stripe takes for <paramref name="amountMinor"/>. For most currencies this is
    /// <paramref name="amountMinor"/> unchanged; the currencies Stripe takes in hundredths
    /// although they have no decimals are multiplied up to it instead.
    /// </summary>
    public static long ToStripe(long amountMinor, string currency)
    {
        // Currency matching ignores case, so "isk" and "ISK" take the same path.
        if (!TwoDecimalOnStripe.Contains(currency))
        {
            // Stripe takes a thousandths currency only in multiples of ten.
            if (ThreeDecimalOnStripe.Contains(currency) && amountMinor % ThreeDecimalStep != 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(amountMinor),
                    "Stripe takes this currency in whole hundredths, so the amount cannot end in a thousandth.");
            }

            return amountMinor;
        }

        try
        {
            // This overflows above long.MaxValue / 100, and the overflow is turned into an
            // argument error below.
            return checked(amountMinor * TwoDecimalFactor);
        }
        catch (OverflowException)
        {
            // A too-large amount fails as the caller's argument error, not as an arithmetic one.
            throw new ArgumentOutOfRangeException(
                nameof(amountMinor),
                "The amount is too large to send to Stripe.");
        }
    }

    /// <summary>
    /// The amount in the installation's minor unit. An amount of a currency Stripe takes in
    /// hundredths is divided back down, or is <c>null</c> when it does not divide evenly;
    /// every other amount is already that minor unit.
    /// </summary>
    public static long? ToMinorUnits(long stripeAmount, string currency)
    {
        // Thousandths currencies come back as they are, with no multiple-of-10 check on the way
        // back.
        if (!TwoDecimalOnStripe.Contains(currency))
        {
            return stripeAmount;
        }

        // ISK 12300 gives 123, while ISK 12350 gives null rather than a rounded amount.
        return stripeAmount % TwoDecimalFactor == 0 ? stripeAmount / TwoDecimalFactor : null;
    }
}
