using System;
using System.Collections.Generic;
using System.Linq;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application;

/// <summary>
/// The breakdown a checkout session is built from: the real invoice lines when they
/// fit Stripe's rules, otherwise one line covering the whole amount.
/// </summary>
internal static class StripeLineItems
{
    /// <summary>Stripe's ceiling for a line item name.</summary>
    public const int MaxNameLength = 250;

    /// <summary>Stripe's ceiling on line items in one session.</summary>
    public const int MaxItems = 100;

    /// <summary>
    /// The lines to send. Every whole-order fallback funnels through here rather than
    /// constructing one directly so there's exactly one doorway out, and it's the one
    /// place that can also hand back a real price breakdown instead.
    /// </summary>
    public static IReadOnlyList<StripeLineItem> Choose(
        IReadOnlyList<PaymentInvoiceLine> lines, string productName, long amount, string currency)
        => TryFromInvoice(lines, amount, currency) ?? [Whole(productName, amount)];

    /// <summary>
    /// A text form of the lines, empty when they are just the single whole-order line.
    /// Each name is prefixed with its length so no name can pass for a separator.
    /// </summary>
    public static string Fingerprint(IReadOnlyList<StripeLineItem> items, string productName, long amount)
    {
        // The fallback line gets an empty fingerprint. So does an invoice whose single line
        // happens to equal it in name, price and quantity.
        if (items is { Count: 1 } && items[0] == Whole(productName, amount))
        {
            return string.Empty;
        }

        // A 7-character name priced 1000 with quantity 2 reads "7:Hosting|1000x2", and lines are
        // joined with ';'.
        return string.Join(';', items.Select(item => $"{item.Name.Length}:{item.Name}|{item.UnitAmount}x{item.Quantity}"));
    }

    private static StripeLineItem Whole(string productName, long amount) => new(productName, amount, Quantity: 1);

    /// <returns>null when an invoice line can't be shown to Stripe faithfully.</returns>
    private static List<StripeLineItem>? TryFromInvoice(
        IReadOnlyList<PaymentInvoiceLine> lines, long amount, string currency)
    {
        // An empty invoice, or one with more lines than Stripe allows in a session, gets the
        // single whole-order line.
        if (lines is not { Count: > 0 and <= MaxItems })
        {
            return null;
        }

        var items = new List<StripeLineItem>(lines.Count);
        var total = 0L;
        try
        {
            foreach (var line in lines)
            {
                var item = TryRead(line, currency);
                if (item is null)
                {
                    return null;
                }
                items.Add(item);
                // Checked, so an oversized product falls back instead of wrapping into a total
                // that might happen to match.
                total = checked(total + (item.UnitAmount * item.Quantity));
            }
        }
        catch (OverflowException)
        {
            return null;
        }

        // The lines must add up exactly. Lines of 1000 and 500 against an amount of 1600 fall back
        // rather than charge a different sum.
        return total == amount ? items : null;
    }

    private static StripeLineItem? TryRead(PaymentInvoiceLine line, string currency)
    {
        // Whole numbers only because Quantity is an integer. A fractional line is rare
        // (a per-unit credit) and a fallback, when it happens, is the safe direction.
        if (string.IsNullOrWhiteSpace(line.Description)
            || line.UnitAmountMinor <= 0
            || line.Quantity < 1m
            || line.Quantity != decimal.Truncate(line.Quantity)
            || line.Quantity > long.MaxValue)
        {
            // Zero or negative prices (credits, discounts) are refused, since each line must be a
            // positive charge. The range check comes before the cast below so the cast cannot
            // overflow.
            return null;
        }

        try
        {
            // StripeAmount throws on an amount it can't express in this currency; the
            // checkout then falls back to the whole-order line instead of failing.
            return new StripeLineItem(
                StripeText.Truncate(line.Description.Trim(), MaxNameLength),
                StripeAmount.ToStripe(line.UnitAmountMinor, currency),
                (long)line.Quantity);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
