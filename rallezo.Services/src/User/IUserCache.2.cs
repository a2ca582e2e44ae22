/*
 * Local persistence of the user record, whose load returns a nullable result that callers must
 * check.
 */
using rallezo.Services.User.Models;

namespace rallezo.Services.User;

public interface IUserCache
{
    Task SaveAsync(UserModel user, CancellationToken ct = default);

    Task<UserModel?> TryLoadAsync(CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);
}
