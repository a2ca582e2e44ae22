/*
 * Besides CurrentUser, it exposes a logged-in flag, profile initials and an Avalonia brush for
 * display, plus Clear.
 */
using Avalonia.Media;
using rallezo.Services.User.Models;
using ReactiveUI;

namespace rallezo.Services.User;

/// <summary>
/// Observable holder for the currently signed-in user.
/// </summary>
public interface IUserSessionContext : IReactiveObject
{
    UserModel? CurrentUser { get; set; }

    bool IsLoggedIn { get; }

    string ProfileInitials { get; }

    IBrush ProfileBrush { get; }

    void Clear();
}
