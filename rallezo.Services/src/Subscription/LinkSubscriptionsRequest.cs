/*
 * Request record that carries a single B2B key string for linking subscriptions.
 */
namespace rallezo.Services.Subscription;

public sealed record LinkSubscriptionsRequest(
    string B2BKey
);
