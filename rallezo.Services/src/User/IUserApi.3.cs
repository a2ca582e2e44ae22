/*
 * Refit client for the current user's record at /api/user. GET reads it, and PUT sends an
 * UpdateUserRequest, both returning the resulting UserModel.
 */
using rallezo.Services.User.Models;
using Refit;

namespace rallezo.Services.User;

public interface IUserApi
{
    [Get("/api/user")]
    Task<ApiResponse<UserModel>> GetAsync(
        [Header("Authorization")] string authorization,
        CancellationToken cancellationToken = default);

    [Put("/api/user")]
    Task<ApiResponse<UserModel>> UpdateAsync(
        [Header("Authorization")] string authorization,
        [Body] UpdateUserRequest request,
        CancellationToken cancellationToken = default);
}
