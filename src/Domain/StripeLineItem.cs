namespace Renrelia.Hostpanel.Plugins.Stripe.Domain;

/// <summary>One invoice line item: its name, unit amount and quantity.</summary>
internal sealed record StripeLineItem(string Name, long UnitAmount, long Quantity);
