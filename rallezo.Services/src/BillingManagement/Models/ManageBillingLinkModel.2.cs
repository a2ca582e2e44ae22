/*
 * Billing API response that carries the management link URL.
 */
using System.Text.Json.Serialization;

namespace rallezo.Services.BillingManagement.Models;

public sealed record ManageBillingLinkModel(string Url);
