// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>An opened save: its session id, how the payer saves, and the secret or page for it.</summary>
public sealed record SaveMethodSession(string SessionId, SaveMethodMode Mode, string? ClientSecret, string? RedirectUrl);
