namespace rallezo.ViewModels.Navigation;

/// <summary>
/// Where the application should land after splash, given the current cached user, license state,
/// silent auth outcome, and profile completeness. See <c>MainWindowViewModel.DecideAndNavigateAsync</c>.
/// </summary>
public enum StartupRoute
{
    /// <summary>
    /// Home is the landing screen before sign-in; Main is reached only once the checks in the
    /// decision pass.
    /// </summary>
    Home,
    UserDetails,
    Purchasing,
    Main
}
