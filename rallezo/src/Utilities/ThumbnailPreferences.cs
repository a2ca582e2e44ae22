/*
 * Turns three stored choices into numbers written into Application.Resources, where bound views
 * read them. InitialiseAsync loads all three and applies them once. Each Set method stores its
 * value, applies at once and then saves. FollowWindow attaches a window, which caps the preview
 * height to that window's height and re-applies it on every resize.
 */
using Avalonia;
using Avalonia.Controls;

using Microsoft.Extensions.Logging;

using rallezo.Domain.Entities;
using rallezo.Services.Settings;

using ReactiveUI;

namespace rallezo.Utilities;

/// <summary>
/// How tall a thumbnail is, both in the sidebar and in the preview. Works through the application's own resources rather than
/// through its window: those are the numbers the preview's <c>Height</c> and the delay's <c>Delay</c> are bound to.
///
/// The preview follows both the chosen <see cref="PreviewSize">size</see> and the window's <see cref="Window.Height">height</see>:
/// while the window is small it is smaller than the chosen size.
/// </summary>
public sealed partial class ThumbnailPreferences : ReactiveObject
{
    public ThumbnailPreferences(ISettingsService settingsService, ILogger<ThumbnailPreferences> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    private readonly ISettingsService _settingsService;

    private readonly ILogger<ThumbnailPreferences> _logger;

    /// <summary>
    /// The window last passed to FollowWindow, whose height caps the preview.
    /// </summary>
    private Window? _window;

    public ThumbnailSize PreviewSize { get; private set; } = ThumbnailSize.Medium;

    public PreviewDelay PreviewDelay { get; private set; } = PreviewDelay.Normal;

    public ThumbnailSize PageThumbnailSize { get; private set; } = ThumbnailSize.Medium;

    /// <summary>
    /// Small gives 300, Large 600, ExtraLarge 800, and Medium or any other value 450.
    /// </summary>
    private static double PreviewHeight(ThumbnailSize size) => size switch
    {
        ThumbnailSize.Small => 300,
        ThumbnailSize.Large => 600,
        ThumbnailSize.ExtraLarge => 800,
        _ => 450,
    };

    /// <summary>
    /// Delays are in milliseconds. Normal and any unlisted value give 800.
    /// </summary>
    private static int DelayMilliseconds(PreviewDelay delay) => delay switch
    {
        PreviewDelay.Quick => 400,
        PreviewDelay.Patient => 1600,
        _ => 800,
    };

    /// <summary>
    /// This is public and static, so heights can be worked out without an instance. Medium and any
    /// unlisted value give 200.
    /// </summary>
    public static double ThumbnailHeight(ThumbnailSize size) => size switch
    {
        ThumbnailSize.Small => 150,
        ThumbnailSize.Large => 280,
        ThumbnailSize.ExtraLarge => 360,
        _ => 200,
    };

    public double PageThumbnailHeight => ThumbnailHeight(PageThumbnailSize);

    public async Task InitialiseAsync()
    {
        PreviewSize = await ReadAsync("AppearanceSettings.PreviewSize", ThumbnailSize.Medium);
        PreviewDelay = await ReadAsync("AppearanceSettings.PreviewDelay", PreviewDelay.Normal);
        PageThumbnailSize = await ReadAsync("AppearanceSettings.PageThumbnailSize", ThumbnailSize.Medium);

        Apply();
    }

    /// <remarks>
    /// Takes the window rather than <i>being</i> one: the preview's height is re-applied whenever the window's size changes.
    /// </remarks>
    public void FollowWindow(Window window)
    {
        _window = window;
        // Every resize re-applies all the resources. The preview cap uses the window passed most
        // recently.
        window.SizeChanged += (_, _) => Apply();
        Apply();
    }

    public async Task SetPreviewSizeAsync(ThumbnailSize size)
    {
        PreviewSize = size;
        Apply();
        await SaveAsync("AppearanceSettings.PreviewSize", size);
    }

    public async Task SetPreviewDelayAsync(PreviewDelay delay)
    {
        PreviewDelay = delay;
        Apply();
        await SaveAsync("AppearanceSettings.PreviewDelay", delay);
    }

    public async Task SetPageThumbnailSizeAsync(ThumbnailSize size)
    {
        PageThumbnailSize = size;
        Apply();
        await SaveAsync("AppearanceSettings.PageThumbnailSize", size);
    }

    private void Apply()
    {
        // Without a running Application no resources are written, but the property values set
        // before this call still stand.
        if (Application.Current is not { } application)
            return;

        var height = PreviewHeight(PreviewSize);

        // Kept within the window: no taller than its height less 80 points, but never below 150.
        if (_window is { } window && window.Bounds.Height > 0)
            height = Math.Min(height, Math.Max(150, window.Bounds.Height - 80));

        application.Resources["PagePreviewHeight"] = height;
        // The delay is stored as an int number of milliseconds.
        application.Resources["PagePreviewDelay"] = DelayMilliseconds(PreviewDelay);
        application.Resources["PageThumbnailHeight"] = PageThumbnailHeight;

        // A booklet page is twice a page thumbnail's height, so Medium gives 400.
        application.Resources["BookletPageHeight"] = PageThumbnailHeight * 2;
    }

    private async Task<T> ReadAsync<T>(string key, T fallback)
    {
        try
        {
            // A missing key returns the fallback without logging. Only a failed read is logged.
            if (await _settingsService.HasSettingAsync(key) is true)
                return await _settingsService.ReadSettingAsync<T>(key);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not read {Key} - using the usual one.", key);
        }

        return fallback;
    }

    private Task SaveAsync<T>(string key, T value) => SettingSaves.SaveAsync(_settingsService, _logger, key, value);
}
