// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>What the panel asks a gateway to collect for one invoice.</summary>
public sealed record PaymentInstruction
{
    /// <summary>The panel's order or invoice number.</summary>
    public required string OrderNumber { get; init; }

    /// <summary>The sum to collect, in the currency's minor units.</summary>
    public required long AmountMinor { get; init; }

    /// <summary>The ISO 4217 numeric code of the invoice's currency; null for the gateway's own.</summary>
    public string? Currency { get; init; }

    /// <summary>What is being paid for, as the payer reads it.</summary>
    public string? Description { get; init; }

    /// <summary>Where the payer comes back to.</summary>
    public required string ReturnUrl { get; init; }

    /// <summary>The invoice's lines, when the panel has them.</summary>
    public IReadOnlyList<PaymentInvoiceLine>? Lines { get; init; }

    /// <summary>The payer's language, as a two-letter code.</summary>
    public string? Language { get; init; }

    /// <summary>The payer's e-mail address.</summary>
    public string? PayerEmail { get; init; }

    /// <summary>The gateway's customer reference of the payer, when one is known.</summary>
    public string? CustomerRef { get; init; }

    /// <summary>Whether the payer asked to keep the method for later charges.</summary>
    public bool SavePaymentMethod { get; init; }
}
