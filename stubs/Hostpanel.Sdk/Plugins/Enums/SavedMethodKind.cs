// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>The kind of a saved method.</summary>
public enum SavedMethodKind
{
    /// <summary>A card.</summary>
    Card,

    /// <summary>A bank account.</summary>
    BankAccount,
}
