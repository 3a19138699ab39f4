// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>How well a plug-in can do its work.</summary>
public enum PluginHealth
{
    /// <summary>Everything works.</summary>
    Healthy,

    /// <summary>It works, with a reservation.</summary>
    Degraded,

    /// <summary>It cannot work.</summary>
    Unhealthy,
}
