/*
 * Gets and updates the user for an access token, wrapping each result in a ServiceResult.
 */
using System.Threading.Tasks;
using rallezo.Services.Results;
using rallezo.Services.User.Models;

namespace rallezo.Services.User;

public interface IUserService
{
    Task<ServiceResult<UserModel>> GetUserAsync(string accessToken);
    Task<ServiceResult<UserModel>> UpdateUserAsync(string accessToken, UpdateUserRequest request);
}
