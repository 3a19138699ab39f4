// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>A saved method as the panel shows it.</summary>
public sealed record SavedMethod(
    string MethodRef, string? Brand, string? Last4, int ExpiryMonth, int ExpiryYear, bool IsDefault)
{
    /// <summary>Whether it is a card or a bank account.</summary>
    public SavedMethodKind Kind { get; init; }
}
