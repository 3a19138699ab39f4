using Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Stripe.Domain;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application;

/// <summary>
/// The shared check that a payment method exists and is attached to the given customer.
/// </summary>
internal static class StripeAttachedMethod
{
    /// <summary>Returns the method, or <c>null</c> when it does not exist or is attached to another customer.</summary>
    public static async Task<StripePaymentMethod?> FindAsync(
        IStripeStoredApi api,
        string customerId,
        string methodId,
        CancellationToken ct)
    {
        StripePaymentMethod method;
        try
        {
            method = await api.GetPaymentMethodAsync(methodId, ct);
        }
        catch (StripeApiException ex) when (ex.IsMissingResource)
        {
            return null;
        }

        // A response for another id is treated as a broken response, not as "not found", so it can
        // never pass the ownership check below.
        if (!string.Equals(method.Id, methodId, StringComparison.Ordinal))
        {
            throw StripeApiException.InvalidResponse();
        }

        // Ordinal and exact: a method attached to no customer (null) reads the same as one
        // attached to someone else.
        return string.Equals(method.CustomerId, customerId, StringComparison.Ordinal) ? method : null;
    }
}
