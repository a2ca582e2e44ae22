/*
 * Refit client for the user endpoint. GET reads the user and PUT sends an update request; both
 * carry an Authorization header and return an ApiResponse of the user.
 */
using System.Threading;
using System.Threading.Tasks;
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
