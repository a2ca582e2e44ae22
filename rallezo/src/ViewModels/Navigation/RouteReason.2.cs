namespace rallezo.ViewModels.Navigation;

/// <summary>
/// The reason <see cref="StartupRoute"/> was the destination — drives which status message the destination
/// view shows so the user sees <em>why</em> they ended up there.
/// </summary>
public enum RouteReason
{
    /// <summary>
    /// None means the route needs no status message.
    /// </summary>
    None,
    NoCachedUser,
    NoOfflineLicense,
    OfflineLicenseInvalid,
    SilentAuthFailed,
    FetchingUserInfoFailed,
    ProfileIncomplete,
    LicenseFetchFailed,
    LicenseInvalid,
    /// <summary>License matches the user, but this device's UUID is <c>Undiscovered</c> — the server wants the purchase-and-activate flow run on this device.</summary>
    DeviceNotActivated
}
