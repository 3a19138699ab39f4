// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plug-in that answers HTTP requests the panel relays to it.</summary>
public interface IPluginEndpoints
{
    /// <summary>Answers one relayed request.</summary>
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}
