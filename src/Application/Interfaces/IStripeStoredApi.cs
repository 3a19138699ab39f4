using Renrelia.Hostpanel.Plugins.Stripe.Domain;

namespace Renrelia.Hostpanel.Plugins.Stripe.Application.Interfaces;

/// <summary>The Stripe calls behind customers, saved methods and off-session charges.</summary>
internal interface IStripeStoredApi
{
    /// <summary>The customers that carry this client reference.</summary>
    Task<IReadOnlyList<StripeCustomer>> SearchCustomersAsync(string clientReference, CancellationToken ct);

    /// <summary>Creates a customer for a client.</summary>
    Task<StripeCustomer> CreateCustomerAsync(StripeCustomerInstruction instruction, CancellationToken ct);

    /// <summary>Reads a customer.</summary>
    Task<StripeCustomer> GetCustomerAsync(string customerId, CancellationToken ct);

    /// <summary>Makes a method the customer's default.</summary>
    Task<StripeCustomer> SetDefaultMethodAsync(string customerId, string methodId, CancellationToken ct);

    /// <summary>Opens a Checkout Session in setup mode.</summary>
    Task<StripeSetupSession> CreateSetupSessionAsync(StripeSetupInstruction instruction, CancellationToken ct);

    /// <summary>Reads a setup session with the method it saved.</summary>
    Task<StripeSetupSession> GetSetupSessionAsync(string sessionId, CancellationToken ct);

    /// <summary>Reads a payment method.</summary>
    Task<StripePaymentMethod> GetPaymentMethodAsync(string methodId, CancellationToken ct);

    /// <summary>The customer's storable methods.</summary>
    Task<IReadOnlyList<StripePaymentMethod>> ListPaymentMethodsAsync(string customerId, CancellationToken ct);

    /// <summary>Detaches a method from its customer.</summary>
    Task<StripePaymentMethod> DetachPaymentMethodAsync(string methodId, CancellationToken ct);

    /// <summary>The first page of the customer's payment intents.</summary>
    Task<StripePaymentIntentPage> ListPaymentIntentsAsync(string customerId, CancellationToken ct);

    /// <summary>The customer's payment intents that carry this charge key.</summary>
    Task<StripePaymentIntentPage> SearchPaymentIntentsAsync(string customerId, string chargeKey, CancellationToken ct);

    /// <summary>Creates and confirms an off-session payment intent.</summary>
    Task<StripePaymentIntent> CreatePaymentIntentAsync(StripeIntentInstruction instruction, CancellationToken ct);

    /// <summary>Confirms a payment intent with a return address.</summary>
    Task<StripePaymentIntent> ConfirmPaymentIntentAsync(StripeConfirmInstruction instruction, CancellationToken ct);
}
