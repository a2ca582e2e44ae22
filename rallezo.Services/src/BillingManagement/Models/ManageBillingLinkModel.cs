/*
 * Response body from the billing API carrying the management link's URL.
 */
namespace rallezo.Services.BillingManagement.Models;

public sealed record ManageBillingLinkModel(string Url);
