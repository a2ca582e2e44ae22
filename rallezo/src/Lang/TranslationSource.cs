/*
 * Translates resource keys for the current culture, falling back to English and then to the key
 * itself, and exposes an indexer that views bind to. InitialiseAsync restores the saved language
 * from settings. Changing CurrentCulture afterwards notifies indexer bindings and saves the new
 * language back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using rallezo.Services;
using rallezo.Services.Results;
using rallezo.Services.Settings;
using Microsoft.Extensions.Logging;

namespace rallezo.Lang;

public class TranslationSource : ReactiveObject
{
    private readonly ISettingsService _settingsService;
    private ILogger<TranslationSource> _logger;

    private CultureInfo _currentCulture = new CultureInfo("en"); // Default to English

    public TranslationSource(ISettingsService settingsService, ILogger<TranslationSource> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    public async Task InitialiseAsync()
    {
        try
        {
            var hasSetting = await _settingsService.HasSettingAsync("LocalisationSettings.Language");
            if (!hasSetting)
            {
                return;
            }

            var settingValue = await _settingsService.ReadSettingAsync<string>("LocalisationSettings.Language");
            if (settingValue != null)
            {
                // An unknown culture name makes this constructor throw, and the catch below then
                // leaves English in place.
                CurrentCulture = new CultureInfo(settingValue);
            }
        }
        catch
        {
            _logger.LogError("Failed to find language in DB - defaulting to English.");
        }
    }

    public string this[string key] => GetString(key);

    /// <summary>
    /// Puts the translated message of each nested ServiceException on its own line, recursing until
    /// it reaches an inner exception of another kind. That exception's Message is tried as a key
    /// and is otherwise shown as it is.
    /// </summary>
    public string GetString(ServiceException ex)
    {
        var value = GetString(ex.ErrorResult);

        var innerException = ex.InnerException;
        switch (innerException)
        {
            case ServiceException innerServiceException:
                value += Environment.NewLine;
                value += GetString(innerServiceException);
                break;
            case not null:
                value += Environment.NewLine;
                value += GetString(innerException.Message);
                break;
        }

        return value;
    }

    public string GetString(ErrorResult errorResult) => GetString(errorResult.ErrorKey, errorResult.ErrorParameters);

    /// <summary>
    /// Arguments are also translated when they match a key. A "{1}" in the format with only one
    /// argument throws FormatException, so the raw format is returned with a marker. With no
    /// arguments the format is returned unformatted, so its braces stay literal.
    /// </summary>
    public string GetString(string key, params string[] args)
    {
        var format = GetTranslatedString(key) ?? key;

        try
        {
            return args.Length > 0
                ? string.Format(_currentCulture, format, [
                    ..args.Select(arg => GetTranslatedString(arg) ?? arg)
                ])
                : format;
        }
        catch (FormatException)
        {
            return format + " [Format error]";
        }
    }

    public string GetStringWithLiteralArguments(string key, params string[] args)
    {
        var format = GetTranslatedString(key) ?? key;

        try
        {
            return string.Format(_currentCulture, format, args);
        }
        catch (FormatException)
        {
            return format + " [Format error]";
        }
    }

    private string? GetTranslatedString(string key)
    {
        var value = Resources.ResourceManager.GetString(key, _currentCulture);
        // An empty result counts as missing, so a blank translation falls back to English, and
        // null is returned when neither culture has the key.
        if (string.IsNullOrEmpty(value))
        {
            value = Resources.ResourceManager.GetString(key, new CultureInfo("en"));
        }

        return value;
    }

    public CultureInfo CurrentCulture
    {
        get => _currentCulture;
        set
        {
            this.RaiseAndSetIfChanged(ref _currentCulture, value);
            // "Item" is the indexer's property name, so every "[Key]" binding re-reads. This
            // notification and the save below run even when the culture did not change.
            this.RaisePropertyChanged("Item");
            Resources.Culture = value;

            var language = value.TwoLetterISOLanguageName;
            // This task is not awaited, so the setter returns at once; only the two-letter code is
            // stored, for example "de" for de-DE.
            Task.Run(async () => { await _settingsService.UpdateSettingAsync("LocalisationSettings.Language", language); });
        }
    }
}
