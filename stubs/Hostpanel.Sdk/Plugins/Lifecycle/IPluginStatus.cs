// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>A plug-in that can check its own connection.</summary>
public interface IPluginStatus
{
    /// <summary>Checks the plug-in's connection and reports its health.</summary>
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}
