/*
 * Bundles the chosen startup route with its access token, user, reason and any error.
 */
using rallezo.Services.Results;
using rallezo.Services.User.Models;

namespace rallezo.ViewModels.Navigation;

public sealed record StartupRouteContext(
    StartupRoute Route,
    string? AccessToken,
    UserModel? User,
    RouteReason Reason = RouteReason.None,
    ErrorResult? Error = null);
