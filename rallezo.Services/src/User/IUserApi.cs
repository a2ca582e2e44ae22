/*
 * Reads and updates the user profile, and each call returns the user model.
 */
using rallezo.Services.User.Models;
using Refit;

namespace rallezo.Services.User;

public interface IUserApi
{
    [Get("/api/user")]
    Task<ApiResponse<UserModel>> GetAsync([Header("Authorization")] string? authorization, CancellationToken cancellationToken);

    /// <summary>
    /// The request object is serialized into the PUT body, and error statuses come back in the
    /// ApiResponse instead of being thrown.
    /// </summary>
    [Put("/api/user")]
    Task<ApiResponse<UserModel>> UpdateAsync(
        [Header("Authorization")] string? authorization,
        [Body(BodySerializationMethod.Serialized)] UpdateUserRequest request, 
        CancellationToken cancellationToken);
}
