// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>An outgoing request of a plug-in that failed, with the fault that ended it.</summary>
public sealed class PluginHttpException : Exception
{
    /// <summary>Names the fault, and the exception that caused it if any.</summary>
    public PluginHttpException(PluginHttpFault fault, string message, Exception? inner = null)
        : base(message, inner)
    {
        Fault = fault;
    }

    /// <summary>What went wrong.</summary>
    public PluginHttpFault Fault { get; }
}
