/*
 * Looks up localised strings from the generated Resources class for the current culture and
 * formats them with arguments. A lookup falls back to English, then to the key itself. Changing
 * CurrentCulture notifies indexer bindings and saves the language setting, which InitialiseAsync
 * reads back at startup.
 */
using Microsoft.Extensions.Logging;
using rallezo.Services.Results;
using rallezo.Services.Settings;
using ReactiveUI;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.Lang;


public class TranslationSource(ISettingsService settingsService, ILogger<TranslationSource> logger) 
    : ReactiveObject
{
    private readonly ISettingsService _settingsService = settingsService;
    private ILogger<TranslationSource> _logger = logger;
    /// <summary>
    /// Starts as English, so lookups work even if InitialiseAsync is never called or fails.
    /// </summary>
    private CultureInfo _currentCulture = new("en");

    #region Public Members

    public async Task InitialiseAsync()
    {
        // Any failure, including a stored language name that CultureInfo rejects, is only logged,
        // and the culture stays as it was.
        try
        {
            string? language = await _settingsService.ReadSettingAsync<string>("LocalisationSettings.Language");
            if (language is not null)
            {
                // Going through the setter also rewrites this same setting in the background.
                CurrentCulture = new CultureInfo(language);
            }
        }
        catch
        {
            _logger.LogError("Failed to find language in DB - defaulting to English.");
        }
    }

    public string this[string key] => GetString(key);

    /// <summary>
    /// Builds one line per exception in the chain. Nested ServiceExceptions recurse, while any
    /// other inner exception's Message is passed as a key and comes back unchanged unless it
    /// matches a resource.
    /// </summary>
    public string GetString(ServiceException ex)
    {
        var retval = GetString(ex.ErrorResult);
        if (ex.InnerException is ServiceException exception)
        {
            retval += Environment.NewLine;
            retval += GetString(exception);
        }
        else if (ex.InnerException is not null)
        {
            retval += Environment.NewLine;
            retval += GetString(ex.InnerException.Message);
        }

        return retval;
    }

    public string GetString(ErrorResult errorResult)
    {
        return GetString(errorResult.ErrorKey, [.. errorResult.ErrorParameters]);
    }

    public string GetString(string key, params string[] args)
    {
        string messageTemplate = GetTranslatedString(key) ?? key;

        try
        {
            if (args.Length > 0)
            {
                // Each argument that is itself a resource key is translated too; for example, args
                // ["Close"] inserts the translated caption.
                string[] translatedArgs = [.. args.Select(arg => GetTranslatedString(arg) ?? arg)];
                return string.Format(_currentCulture, messageTemplate, translatedArgs);
            }
            else
            {
                return messageTemplate;
            }
        }
        catch (FormatException)
        {
            // Raised when the template references more arguments than were given, for example
            // "{1}" with one argument.
            return $"{messageTemplate} [Format error]";
        }
    }

    public string GetStringWithLiteralArguments(string key, params string[] args)
    {
        string messageTemplate = GetTranslatedString(key) ?? key;

        try
        {
            // Unlike GetString, this formats even with no arguments, so a template containing
            // placeholders ends up with the error suffix below.
            return string.Format(_currentCulture, messageTemplate, args);
        }
        catch (FormatException)
        {
            return $"{messageTemplate} [Format error]";
        }
    }

    private string? GetTranslatedString(string key)
    {
        string? value = Resources.ResourceManager.GetString(key, _currentCulture);
        // Empty strings count as missing, so a blank translation falls back to English. A null
        // result makes callers use the key.
        if (string.IsNullOrEmpty(value))
        {
            value = Resources.ResourceManager.GetString(key, new CultureInfo("en")); // Fallback to English
        }
        return value;
    }

    public CultureInfo CurrentCulture
    {
        get => _currentCulture;
        set
        {
            // Only this notification depends on the value changing; the lines below run on every
            // assignment, including the same culture.
            this.RaiseAndSetIfChanged(ref _currentCulture, value);
            // "Item" is the name indexer bindings watch, so every Translation binding re-reads its
            // text.
            this.RaisePropertyChanged("Item");
            Resources.Culture = value;

            // Only the two-letter name is stored, so for example de-DE is saved as "de" and comes
            // back as a neutral culture on the next start.
            var language = value.TwoLetterISOLanguageName;
            _ = Task.Run(async () =>
            {
                await _settingsService.UpdateSettingAsync<string>("LocalisationSettings.Language", language);
            });
        }
    }

    #endregion

}
