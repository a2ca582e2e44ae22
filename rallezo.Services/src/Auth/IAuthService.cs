/*
 * Gets a Microsoft access token silently or interactively and signs out, each reporting its
 * outcome as a ServiceResult.
 */
using rallezo.Services.Results;
using System.Threading.Tasks;

namespace rallezo.Services.Auth
{
    public interface IAuthService
    {
        Task<ServiceResult<string>> GetAccessTokenWithMicrosoftSilentAsync();
        Task<ServiceResult<string>> GetAccessTokenWithMicrosoftAsync();
        Task<ServiceResult<EmptyResult>> SignOutAsync();
    }
}
