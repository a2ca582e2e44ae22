/*
 * Holds whether rulers are shown and which length unit they use, as notifying properties for
 * binding. Each change through a setter is saved via SettingSaves. The values start as shown and
 * in millimetres until InitialiseAsync loads the stored ones. InitialiseAsync writes the fields
 * directly, so loading raises notifications without saving anything back. UnitLabel re-translates
 * the unit's abbreviation whenever the unit or the translation culture changes.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;

using Microsoft.Extensions.Logging;

using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Settings;

using ReactiveUI;

namespace rallezo.Utilities;

/// <summary>
/// Whether the editor has its rulers on show, and in which unit their ticks are numbered. Both are read from and saved to
/// the settings.
/// </summary>
public sealed class RulerPreferences : ReactiveObject
{
    /// <param name="translationSource">The label is taken from it, and re-derived when its culture changes.</param>
    public RulerPreferences(ISettingsService settingsService, ILogger<RulerPreferences> logger, TranslationSource translationSource)
    {
        _settingsService = settingsService;
        _logger = logger;

        NextUnitCommand = ReactiveCommand.Create(NextUnit);

        // The label follows both the unit and the language.
        UnitLabel = System.Reactive.Linq.Observable.CombineLatest(
            this.WhenAnyValue(r => r.Unit),
            translationSource.WhenAnyValue(t => t.CurrentCulture),
            (unit, _) => translationSource[unit switch
            {
                LengthUnit.cm => "CentimetersAbbreviation",
                LengthUnit.inch => "InchesAbbreviation",
                _ => "MillimetersAbbreviation",
            }]);
    }

    private readonly ISettingsService _settingsService;
    private readonly ILogger<RulerPreferences> _logger;

    private bool _showRulers = true;
    private LengthUnit _unit = LengthUnit.mm;

    /// <summary> What a press on the unit's label does - the units in order, back to the first after the last. </summary>
    public ICommand NextUnitCommand { get; }

    /// <summary> The unit's abbreviation, in the language it is shown in. </summary>
    public IObservable<string> UnitLabel { get; }

    public bool ShowRulers
    {
        get => _showRulers;
        set
        {
            // The guard keeps an unchanged value from triggering a save, not only from triggering
            // a notification.
            if (_showRulers == value)
                return;

            this.RaiseAndSetIfChanged(ref _showRulers, value);

            // The returned task is not awaited here. SettingSaves logs its own failures and queues
            // this write behind any other save.
            this.SaveAsync("AppearanceSettings.ShowRulers", value);
        }
    }

    public LengthUnit Unit
    {
        get => _unit;
        set
        {
            if (_unit == value)
                return;

            // Fired before the setting is saved, not after.
            this.RaiseAndSetIfChanged(ref _unit, value);
            this.SaveAsync("AppearanceSettings.RulerUnit", value);
        }
    }

    /// <summary>
    /// The cycle runs millimetres → centimetres → inches → millimetres, and any other value goes to
    /// millimetres.
    /// </summary>
    public void NextUnit() => Unit = Unit switch
    {
        LengthUnit.mm => LengthUnit.cm,
        LengthUnit.cm => LengthUnit.inch,
        _ => LengthUnit.mm,
    };

    public async Task InitialiseAsync()
    {
        var showRulers = await ReadAsync("AppearanceSettings.ShowRulers", true);
        // Setting the field instead of the property keeps the loaded value from being saved back.
        this.RaiseAndSetIfChanged(ref _showRulers, showRulers, nameof(ShowRulers));

        var unit = await ReadAsync("AppearanceSettings.RulerUnit", LengthUnit.mm);
        this.RaiseAndSetIfChanged(ref _unit, unit, nameof(Unit));
    }

    private async Task<T> ReadAsync<T>(string key, T fallback)
    {
        try
        {
            // A missing key returns the fallback without logging. A failed read is logged and also
            // returns the fallback.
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
