// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>What cancelling a payment did, and the gateway's reference of it.</summary>
public sealed record PaymentCancelResult(PaymentCancelOutcome Outcome, string? GatewayReference);
