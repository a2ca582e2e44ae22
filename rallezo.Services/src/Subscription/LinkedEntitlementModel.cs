/*
 * Immutable record describing one entitlement: its subscription id, UTC validity window and trial
 * flag.
 */
using System;

namespace rallezo.Services.Subscription;

public sealed record LinkedEntitlementModel(
    string SubscriptionId,
    DateTime ValidFromUtc,
    DateTime ValidToUtc,
    bool IsTrial
);
