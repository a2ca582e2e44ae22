/*
 * Lists the screens that startup routing can send the user to.
 */
namespace rallezo.ViewModels.Navigation;

public enum StartupRoute
{
    Home,
    UserDetails,
    Purchasing,
    LicenseCheckFailed,
    Main,
}
