// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>The gateway's customer reference of a client.</summary>
public sealed record CredentialCustomerResult(string CustomerRef);
