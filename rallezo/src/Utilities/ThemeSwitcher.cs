/*
 * Holds the chosen AppTheme as a notifying property and maps it onto
 * Application.RequestedThemeVariant. InitialiseAsync applies the stored theme, or FollowWindows
 * when none is stored or reading fails. SetAsync applies the theme first, so the UI switches
 * before the save through SettingSaves finishes.
 */
using Microsoft.Extensions.Logging;

using rallezo.Domain.Entities;
using rallezo.Services.Settings;

using ReactiveUI;

using Avalonia;
using Avalonia.Styling;

namespace rallezo.Utilities;

/// <summary>
/// Remembers which colour scheme the user picked for the whole application, and applies it through
/// <see cref="Avalonia.Application.RequestedThemeVariant"/>.
/// </summary>
public sealed class ThemeSwitcher : ReactiveObject
{
    public ThemeSwitcher(ISettingsService settingsService, ILogger<ThemeSwitcher> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    private readonly ISettingsService _settingsService;
    private readonly ILogger<ThemeSwitcher> _logger;

    private AppTheme _theme;

    public AppTheme Theme
    {
        get => _theme;
        private set => this.RaiseAndSetIfChanged(ref _theme, value);
    }

    /// <summary>
    /// Applies the scheme saved last time - or follows the system when there is none or it cannot be read.
    /// </summary>
    public async Task InitialiseAsync()
    {
        try
        {
            if (await _settingsService.HasSettingAsync("AppearanceSettings.Theme") is true)
            {
                Apply(await _settingsService.ReadSettingAsync<AppTheme>("AppearanceSettings.Theme"));
                // Returning here skips the FollowWindows fallback below.
                return;
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not read the theme - following Windows.");
        }

        Apply(AppTheme.FollowWindows);
    }

    public async Task SetAsync(AppTheme theme)
    {
        Apply(theme);

        await SettingSaves.SaveAsync(_settingsService, _logger, "AppearanceSettings.Theme", theme);
    }

    private void Apply(AppTheme theme)
    {
        Theme = theme;

        // Without a running Application only Theme changes, and no variant is requested.
        if (Application.Current is not { } application)
            return;

        // ThemeVariant.Default leaves the choice to the platform. Any value other than
        // FollowWindows or Dark gives Light.
        application.RequestedThemeVariant = theme switch
        {
            AppTheme.FollowWindows => ThemeVariant.Default,
            AppTheme.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Light,
        };
    }
}
