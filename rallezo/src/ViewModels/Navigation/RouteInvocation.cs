namespace rallezo.ViewModels.Navigation;

/// <summary>
/// What triggered the startup navigation.
/// </summary>
public enum RouteInvocation
{
    /// <summary>
    /// App start.
    /// </summary>
    AppStartup,

    /// <summary>
    /// User clicked Login.
    /// </summary>
    UserInitiatedLogin,

    /// <summary>
    /// Return from a purchase.
    /// </summary>
    PostPurchaseActivation,

    /// <summary>
    /// User submitted details.
    /// </summary>
    UserSubmittedDetails,

    /// <summary>
    /// User retried the license check.
    /// </summary>
    UserRetriedLicenseCheck,
}
