// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>What a charge of a saved method gave: the outcome, the sum taken, or the page the payer must visit.</summary>
public sealed record StoredChargeResult(
    StoredChargeOutcome Outcome,
    string? TransactionId = null,
    long? AmountMinor = null,
    string? Currency = null,
    string? ActionUrl = null);
