/*
 * Reactive, loggable holder of the signed-in user that also exposes display data such as initials
 * and a profile brush.
 */
using Avalonia.Media;
using rallezo.Services.User.Models;
using ReactiveUI;
using Splat;

namespace rallezo.Services.User;

public interface IUserSessionContext : IReactiveObject, IEnableLogger
{
    UserModel? CurrentUser { get; set; }

    bool IsLoggedIn { get; }

    string ProfileInitials { get; }

    IBrush? ProfileBrush { get; }

    void Clear();
}
