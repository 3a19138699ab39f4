// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why an outgoing request of a plug-in failed.</summary>
public enum PluginHttpFault
{
    /// <summary>No answer came in time.</summary>
    Timeout,

    /// <summary>The body was longer than allowed.</summary>
    OversizedResponse,

    /// <summary>The answer came from another address than the one asked.</summary>
    RedirectedAway,

    /// <summary>Any other transport failure.</summary>
    Transport,
}
