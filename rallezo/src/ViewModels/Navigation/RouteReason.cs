/*
 * Lists why startup routing picked a route, such as a missing user, a license problem, failed
 * authentication or an unactivated device.
 */
namespace rallezo.ViewModels.Navigation;

public enum RouteReason
{
    None,
    NoCachedUser,
    NoOfflineLicense,
    OfflineLicenseInvalid,
    SilentAuthFailed,
    FetchingUserInfoFailed,
    ProfileIncomplete,
    LicenseFetchFailed,
    LicenseInvalid,
    LicenseCheckFailed,
    DeviceNotActivated,
}
