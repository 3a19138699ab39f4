// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>One line of the invoice being paid: its text, unit price in minor units and quantity.</summary>
public sealed record PaymentInvoiceLine(string Description, long UnitAmountMinor, decimal Quantity);
