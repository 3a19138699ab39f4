// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>How the payer saves a method.</summary>
public enum SaveMethodMode
{
    /// <summary>On a page the gateway hosts.</summary>
    Hosted,
}
