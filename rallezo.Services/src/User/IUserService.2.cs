/*
 * Fetches and updates the user with an explicit access token, returning ServiceResult values.
 */
using rallezo.Services.Results;
using rallezo.Services.User.Models;

namespace rallezo.Services.User;

public interface IUserService
{
    Task<ServiceResult<UserModel>> GetUserAsync(string accessToken);

    Task<ServiceResult<UserModel>> UpdateUserAsync(string accessToken, UpdateUserRequest request);
}
