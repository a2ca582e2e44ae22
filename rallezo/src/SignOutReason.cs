/// <summary>
/// Why the session was signed out. Drives the copy on the Sign In screen so the user sees a message
/// matching their situation rather than a generic "you must sign in" prompt.
/// </summary>
public enum SignOutReason
{
    /// <summary>The user clicked Sign Out themselves — no message should be shown on next launch.</summary>
    UserRequested,

    /// <summary>The server reported this device is no longer activated against the caller's account.</summary>
    CurrentDeviceDeactivated,

    /// <summary>Access token rejected (401/403) even after silent refresh — the account state may have changed.</summary>
    Unauthorized
}
