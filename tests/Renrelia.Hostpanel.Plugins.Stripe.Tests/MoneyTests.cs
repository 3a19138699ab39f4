/*
 * Checks how StripeAmount converts between panel minor units and the units sent to Stripe, how
 * StripeReceivedMoney reads amounts Stripe reports back, and how the gateway applies its currency
 * settings. The conversions are called directly; the last tests go through a Harness and its
 * request recorder.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;

namespace Renrelia.Hostpanel.Plugins.Stripe.Tests;

/// <summary>Amounts in Stripe's units, the money Stripe received, and single against multi-currency.</summary>
public sealed class MoneyTests
{
    /// <summary>
    /// ISK and UGX are sent at a hundred times the minor amount, with the code matched in any case;
    /// KWD and EUR pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData(500, "ISK", 50000)]
    [InlineData(500, "ugx", 50000)]
    [InlineData(1230, "KWD", 1230)]
    [InlineData(1234, "EUR", 1234)]
    public void ConvertsToStripesUnits(long minor, string currency, long stripe)
        => Assert.Equal(stripe, StripeAmount.ToStripe(minor, currency));

    [Fact]
    public void RefusesAmountsStripeCannotExpress()
    {
        // 1235 KWD is refused although 1230 is accepted, and long.MaxValue / 10 would overflow
        // once multiplied by 100.
        Assert.Throws<ArgumentOutOfRangeException>(() => StripeAmount.ToStripe(1235, "KWD"));
        Assert.Throws<ArgumentOutOfRangeException>(() => StripeAmount.ToStripe(long.MaxValue / 10, "ISK"));
        // Reading back, 12350 ISK is not a whole multiple of 100, so it yields null, while 12300
        // gives 123.
        Assert.Null(StripeAmount.ToMinorUnits(12350, "ISK"));
        Assert.Equal(123, StripeAmount.ToMinorUnits(12300, "ISK"));
    }

    /// <summary>
    /// TryRead succeeds only for a known currency and a present, non-zero amount that converts back
    /// exactly. On success, money carries the minor amount and numeric code; on failure, only
    /// rejection is set.
    /// </summary>
    [Theory]
    [InlineData("isk", 50000L, 500L, "352")]
    [InlineData("xxx", 100L, null, null)]
    [InlineData(null, 100L, null, null)]
    [InlineData("eur", 0L, null, null)]
    [InlineData("eur", null, null, null)]
    [InlineData("isk", 12350L, null, null)]
    public void ReadsOnlyMoneyItCanBook(string? currency, long? stripeAmount, long? minor, string? numeric)
    {
        var read = StripeReceivedMoney.TryRead(currency, stripeAmount, out var money, out var rejection);

        Assert.Equal(minor is not null, read);
        Assert.Equal(minor, money?.AmountMinor);
        Assert.Equal(numeric, money?.CurrencyNumeric);
        Assert.Equal(read, rejection is null);
    }

    [Fact]
    public async Task ChargesAHundredthsCurrencyInStripesUnitsAndReadsItBackInMinorUnits()
    {
        var harness = new Harness(("multi_currency", "true"));
        var sessionId = await harness.PayAsync(invoice: Harness.Invoice(currency: "352", amount: 500));

        var status = await harness.Gateway.GetStatusAsync(sessionId, default);

        // 500 ISK must go out as 50000 in the checkout request and come back as 500 with numeric
        // code 352.
        Assert.Contains("[unit_amount]=50000", harness.Recorder.Requests.First(r => r.StartsWith("POST /v1/checkout", StringComparison.Ordinal)));
        Assert.Equal((GatewayPaymentState.Paid, 500L, "352"), (status.State, status.AmountMinor, status.Currency));
    }

    [Fact]
    public async Task ASingleCurrencyInstanceRefusesAnotherCurrencyBeforeAnyRequest()
    {
        var harness = new Harness();

        // The other currency is refused with ArgumentException, and the empty recorder shows that
        // no request was made.
        await Assert.ThrowsAsync<ArgumentException>(() => harness.Gateway.CreatePaymentAsync(Harness.Invoice(currency: "840"), default));
        Assert.Empty(harness.Recorder.Requests);
    }

    [Fact]
    public void ReadsTheConfiguredCurrencyTrimmedAndUppercasedAndUnknownAsZeros()
    {
        // A blank setting yields 840, gbp is trimmed and uppercased to 826, and an unknown code
        // reads as 000.
        Assert.Equal("840", new Harness(("currency", " ")).Gateway.CurrencyCode);
        Assert.Equal("826", new Harness(("currency", " gbp ")).Gateway.CurrencyCode);
        Assert.Equal("000", new Harness(("currency", "XYZ")).Gateway.CurrencyCode);
    }
}
