/*
 * Lists the user's devices, and revokes or restores one device by its ID; the revoke and restore
 * calls return no typed content.
 */
using rallezo.Services.UserDevices.Models;
using Refit;

namespace rallezo.Services.UserDevices;

public interface IUserDevicesApi
{
	/// <summary>
	/// A non-nullable bool is always sent in the query string, whether it is true or false.
	/// </summary>
	[Get("/api/user/devices")]
	Task<ApiResponse<List<UserDeviceModel>>> GetDevicesAsync(
		[Header("Authorization")] string? authorization,
		[Query] bool includeRevoked,
		CancellationToken ct);

	/// <summary>
	/// The deviceId GUID fills the {deviceId} route segment by matching the parameter name.
	/// </summary>
	[Post("/api/user/devices/{deviceId}/revoke")]
	Task<ApiResponse<object>> RevokeAsync(
		[Header("Authorization")] string? authorization,
		Guid deviceId,
		CancellationToken ct);

	[Post("/api/user/devices/{deviceId}/unrevoke")]
	Task<ApiResponse<object>> UnrevokeAsync(
		[Header("Authorization")] string? authorization,
		Guid deviceId,
		CancellationToken ct);
}
