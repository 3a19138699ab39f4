// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>An opened payment: the gateway's order id and the page the payer is sent to.</summary>
public sealed record PaymentSession(string GatewayOrderId, string PaymentUrl);
