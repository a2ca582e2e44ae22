/*
 * Saves, loads and clears a single cached user, each cancellable; loading returns a nullable user.
 */
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.User.Models;

namespace rallezo.Services.User;

public interface IUserCache
{
    Task SaveAsync(UserModel user, CancellationToken ct = default);
    Task<UserModel?> TryLoadAsync(CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
