/*
 * Record bundling the chosen startup route with its token, user, reason and error.
 */
using rallezo.Services.Results;
using rallezo.Services.User.Models;

namespace rallezo.ViewModels.Navigation
{
	public sealed record StartupRouteContext(StartupRoute Route, string AccessToken, UserModel User, RouteReason Reason, ErrorResult Error);
}
