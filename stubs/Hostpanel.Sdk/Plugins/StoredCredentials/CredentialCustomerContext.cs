// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>The panel's client for whom a gateway customer is found or created.</summary>
public sealed record CredentialCustomerContext(string ClientReference, string? Email, string? Name);
