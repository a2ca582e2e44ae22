/*
 * Contract for getting Microsoft access tokens, silently or through sign-in UI, and for signing
 * out.
 */
using rallezo.Services.Results;
using System.Threading.Tasks;

namespace rallezo.Services.Auth;

public interface IAuthService
{
    Task<ServiceResult<string>> GetAccessTokenWithMicrosoftSilentAsync();
    Task<ServiceResult<string>> GetAccessTokenWithMicrosoftAsync();
    Task<ServiceResult<EmptyResult>> SignOutAsync();
}
