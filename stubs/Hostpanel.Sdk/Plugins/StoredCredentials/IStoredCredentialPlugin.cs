// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>A gateway that keeps clients' methods to charge later without them.</summary>
public interface IStoredCredentialPlugin
{
    /// <summary>Finds or creates the gateway customer of a client.</summary>
    Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct);

    /// <summary>Opens a session in which the payer saves a method.</summary>
    Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct);

    /// <summary>Reads what a save session stored.</summary>
    Task<SavedMethodResult?> CompleteSaveMethodAsync(string sessionId, CancellationToken ct);

    /// <summary>Charges a saved method once for its key.</summary>
    Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct);

    /// <summary>Finds an earlier charge of a customer by its key.</summary>
    Task<StoredChargeLookup> FindChargeAsync(string? customerRef, string idempotencyKey, CancellationToken ct);

    /// <summary>Lists a customer's saved methods.</summary>
    Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct);

    /// <summary>Makes a saved method the customer's default.</summary>
    Task SetDefaultMethodAsync(string customerRef, string? methodRef, CancellationToken ct);

    /// <summary>Removes a saved method from the customer.</summary>
    Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct);
}
