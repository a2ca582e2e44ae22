/*
 * Loads four pagination-related settings from the settings service into bindable properties and
 * writes them back to the same keys. InitialiseAsync reads each key in turn and assigns it through
 * the property setters, so every loaded value raises a change notification. SaveData writes the
 * current property values back under those keys. One of the four values, the PDF annotation flag,
 * is stored under a GeneralSettings key rather than a PaginationSettings one, so it shares storage
 * with any other reader of that key.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Settings;

namespace rallezo.ViewModels.Settings;
public class PaginationSettingsViewModel : SettingsTabViewModelBase
{
    private readonly ISettingsService _settingsService;
    private PaginationDisplayMode _defaultDisplayMode;
    private ImagePageSize _defaultImagePageSize;
    private bool _displayTwoPagePartsAsTwoUp;
    private bool _renderPdfAnotations;

    public PaginationSettingsViewModel(
        ISettingsService settingsService,
        TranslationSource translationSource)
        : base(translationSource, "PaginationSettings", "PaginationSettingsToolTip")
    {
        _icon = "mdi-cogs";
        _settingsService = settingsService;
    }

    public PaginationDisplayMode DefaultDisplayMode
    {
        get => _defaultDisplayMode;
        set => this.RaiseAndSetIfChanged(ref _defaultDisplayMode, value);
    }

    public ImagePageSize DefaultImagePageSize
    {
        get => _defaultImagePageSize;
        set => this.RaiseAndSetIfChanged(ref _defaultImagePageSize, value);
    }

    public bool DisplayTwoPagePartsAsTwoUp
    {
        get => _displayTwoPagePartsAsTwoUp;
        set => this.RaiseAndSetIfChanged(ref _displayTwoPagePartsAsTwoUp, value);
    }

    public bool RenderPdfAnotations
    {
        get => _renderPdfAnotations;
        set => this.RaiseAndSetIfChanged(ref _renderPdfAnotations, value);
    }

    /// <summary>
    /// Each read is awaited before the next starts, so the four values arrive one at a time and the
    /// view may briefly show a mix of loaded and default values.
    /// </summary>
    public async override Task InitialiseAsync()
    {
        DefaultDisplayMode = await _settingsService.ReadSettingAsync<PaginationDisplayMode>("PaginationSettings.DefaultDisplayMode");
        DefaultImagePageSize = await _settingsService.ReadSettingAsync<ImagePageSize>("PaginationSettings.DefaultImagePageSize");
        DisplayTwoPagePartsAsTwoUp = await _settingsService.ReadSettingAsync<bool>("PaginationSettings.DisplayTwoPagePartsAsTwoUp");
        // The key prefix differs from the other three, so this edits the same stored value as
        // anything else that uses GeneralSettings.RenderPdfAnotations.
        RenderPdfAnotations = await _settingsService.ReadSettingAsync<bool>("GeneralSettings.RenderPdfAnotations");
    }

    /// <summary>
    /// Writes all four values whether or not they changed. If InitialiseAsync never ran, the enum
    /// defaults (value zero) and false are saved.
    /// </summary>
    public async override Task SaveData()
    {
        await _settingsService.UpdateSettingAsync("PaginationSettings.DefaultDisplayMode", DefaultDisplayMode);
        await _settingsService.UpdateSettingAsync("PaginationSettings.DefaultImagePageSize", DefaultImagePageSize);
        await _settingsService.UpdateSettingAsync("PaginationSettings.DisplayTwoPagePartsAsTwoUp", DisplayTwoPagePartsAsTwoUp);
        await _settingsService.UpdateSettingAsync("GeneralSettings.RenderPdfAnotations", RenderPdfAnotations);
    }
}
