// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>A customer who saves a method, and where the payer comes back to.</summary>
public sealed record SaveMethodContext(string CustomerRef, string ReturnUrl);
