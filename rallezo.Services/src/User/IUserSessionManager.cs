/*
 * Holds the session context and the online state, with an observable that reports online changes.
 * Loading the cached user, refreshing, profile updates and sign-out run through it. Refresh and
 * profile update each come in two forms, with and without an explicit access token.
 */
using System;
using System.Threading.Tasks;
using rallezo.Services.Results;
using rallezo.Services.User.Models;

namespace rallezo.Services.User;

public interface IUserSessionManager
{
    IUserSessionContext UserSessionContext          { get; }
    bool                IsOnline                    { get; }
    IObservable<bool>   IsOnlineChanged             { get; }

    Task<UserModel?>                     TryLoadCachedUserAsync();
    Task<ServiceResult<UserModel>>       RefreshUserAsync();
    Task<ServiceResult<UserModel>>       RefreshUserAsync(string accessToken);
    Task<ServiceResult<UserModel>>       UpdateProfileAsync(UpdateUserRequest request);
    Task<ServiceResult<UserModel>>       UpdateProfileAsync(string accessToken, UpdateUserRequest request);
    Task<ServiceResult<EmptyResult>>     SignOutAsync();
}
