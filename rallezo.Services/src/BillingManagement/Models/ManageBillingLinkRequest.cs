/*
 * Request body naming the entitlement whose billing link is wanted.
 */
namespace rallezo.Services.BillingManagement.Models;

public sealed record ManageBillingLinkRequest(Guid? EntitlementId);
