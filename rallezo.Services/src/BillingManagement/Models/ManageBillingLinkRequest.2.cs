/*
 * Request body asking the billing API for a management link, optionally for one entitlement.
 */
using System;
using System.Text.Json.Serialization;

namespace rallezo.Services.BillingManagement.Models;

public sealed record ManageBillingLinkRequest(Guid? EntitlementId);
