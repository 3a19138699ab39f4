// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>A plug-in's health and the reason for it, as the panel shows it.</summary>
public sealed record PluginStatusReport(PluginHealth Health, string Message);
