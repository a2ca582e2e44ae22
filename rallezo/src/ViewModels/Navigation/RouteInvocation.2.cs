namespace rallezo.ViewModels.Navigation;

/// <summary>
/// Why <see cref="MainWindowViewModel.DecideAndNavigateAsync"/> was called. Lets the router distinguish a
/// post-activation apply from a user edit so the right messages surface and route decisions stay coherent.
/// </summary>
public enum RouteInvocation
{
    /// <summary>App cold-start — restore cached user and run the full decide/validate cycle.</summary>
    AppStartup,

    /// <summary>User typed a license key and clicked Activate — silent auth, fetch user, fetch license in sequence.</summary>
    UserInitiatedLogin,

    /// <summary>
    /// Returning from the purchasing browser tab after a successful charge — silent auth, <em>poll</em>
    /// the license server until activation lands, then route to Main. The defining job here is to bridge
    /// the gap between "payment accepted" and "license active" without bouncing the user back to
    /// PurchasingScreen on a transient "not yet active" response.
    /// </summary>
    PostPurchaseActivation,

    /// <summary>User clicked Save on the details dialog — patch the portal user, then re-check the profile.</summary>
    UserSubmittedDetails
}
