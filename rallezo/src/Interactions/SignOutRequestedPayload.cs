/*
 * Sealed record carrying a sign-out reason and an optional message key that is null when omitted.
 */
namespace rallezo.Interactions;

public sealed record SignOutRequestedPayload(
    SignOutReason Reason,
    string? MessageKey = null);
