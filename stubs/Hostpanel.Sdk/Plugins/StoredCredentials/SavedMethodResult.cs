// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>Whether a save session stored a method, and the method.</summary>
public sealed record SavedMethodResult(bool Saved, SavedMethod? Method);
