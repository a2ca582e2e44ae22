/*
 * Coordinates the user session: owns the session context, tracks online state both as a value and
 * as an observable, loads a cached user, refreshes or updates the profile, and signs out.
 */
using System.Reactive.Subjects;
using rallezo.Services.Results;
using rallezo.Services.User.Models;

namespace rallezo.Services.User;

public interface IUserSessionManager
{
    IUserSessionContext UserSessionContext { get; }

    bool IsOnline { get; }
    
    IObservable<bool> IsOnlineChanged { get; }
    
    Task<UserModel?> TryLoadCachedUserAsync();
    
    Task<ServiceResult<UserModel>> RefreshUserAsync();

    Task<ServiceResult<UserModel>> RefreshUserAsync(string accessToken);

    Task<ServiceResult<UserModel>> UpdateProfileAsync(UpdateUserRequest request);

    Task<ServiceResult<UserModel>> UpdateProfileAsync(string accessToken, UpdateUserRequest request);

    Task<ServiceResult<EmptyResult>> SignOutAsync();
}
