// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>An earlier charge found by its key, with its outcome; every detail is null when none was found.</summary>
public sealed record StoredChargeLookup(
    bool Found,
    StoredChargeOutcome? Outcome,
    string? TransactionId,
    long? AmountMinor,
    string? Currency,
    string? ActionUrl);
