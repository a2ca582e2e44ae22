/*
 * Keeps the signed-in user for the session and derives display state from it: whether someone is
 * logged in, their initials and a per-user avatar brush. CurrentUser is the one input. Each
 * derived property is a ReactiveUI output property fed by WhenAnyValue on CurrentUser, so all
 * three update together whenever it changes. Clear returns them to their logged-out values.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using Avalonia.Media;
using rallezo.Services.User.Models;
using ReactiveUI;

namespace rallezo.Services.User;

public sealed class UserSessionContext : ReactiveObject, IUserSessionContext
{
    private UserModel? _currentUser;
    public UserModel? CurrentUser
    {
        get => _currentUser;
        // Notifies only when the value differs; records compare by value, so assigning an equal
        // UserModel raises nothing.
        set => this.RaiseAndSetIfChanged(ref _currentUser, value);
    }

    private readonly ObservableAsPropertyHelper<bool> _isLoggedIn;
    public bool IsLoggedIn => _isLoggedIn.Value;

    private readonly ObservableAsPropertyHelper<string?> _profileInitials;
    public string? ProfileInitials => _profileInitials.Value;

    private readonly ObservableAsPropertyHelper<IBrush> _profileBrush;
    public IBrush ProfileBrush => _profileBrush.Value;

    public UserSessionContext()
    {
        _isLoggedIn = this.WhenAnyValue(x => x.CurrentUser)
            .Select(u => u != null)
            .ToProperty(this, nameof(IsLoggedIn));

        _profileInitials = this.WhenAnyValue(x => x.CurrentUser)
            .Select(u => u == null ? null : GetInitials(u))
            .ToProperty(this, nameof(ProfileInitials));

        _profileBrush = this.WhenAnyValue(x => x.CurrentUser)
            .Select(u => (IBrush)(u != null
                ? BrushFromStableKey(u.Id.ToString())
                : new SolidColorBrush(Avalonia.Media.Color.Parse("#B0B0B0"))))
            .ToProperty(this, nameof(ProfileBrush));
    }

    public void Clear() => CurrentUser = null;

    /// <summary>
    /// Takes the first character of each non-blank name; e.g. first name bo with no last name gives
    /// B, and two blank names give ?.
    /// </summary>
    private static string GetInitials(UserModel user)
    {
        var f = !string.IsNullOrWhiteSpace(user?.FirstName) ? user.FirstName[0].ToString() : "";
        var l = !string.IsNullOrWhiteSpace(user?.LastName) ? user.LastName[0].ToString() : "";
        var initials = (f + l);
        return string.IsNullOrWhiteSpace(initials) ? "?" : initials.ToUpper();
    }

    private static IBrush BrushFromStableKey(string key)
    {
        var swatches = new[]
        {
            "#004e7d","#008080","#61a6cf","#39a35f","#295235","#5b4e3e","#c1272d","#e7724a","#eaba5e"
        };
        // The hash is computed by hand so a given Id keeps the same colour across runs; e.g. key
        // ab gives 97, then 97*31+98 = 3105, and 3105 % 9 = 0 picks the first swatch.
        var hash = 0;
        foreach (var ch in key)
            hash = unchecked(hash * 31 + ch);
        var idx = Math.Abs(hash) % swatches.Length;
        return new SolidColorBrush(Avalonia.Media.Color.Parse(swatches[idx]));
    }
}
