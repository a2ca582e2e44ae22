/*
 * Display model for one registered device. It splits the combined platform string into platform,
 * OS and architecture parts. From the revoked state it derives a localized tag and the label for
 * the activate or deactivate button. Both are rebuilt whenever the translation culture changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.License;
using rallezo.Services.Results;
using rallezo.Services.UserDevices;
using ReactiveUI;
namespace rallezo.ViewModels.Account;

public sealed partial class UserDeviceItemViewModel : ReactiveObject
{
    /// <summary>
    /// Kept so the localized tag and button label can be read again after a culture change.
    /// </summary>
    private readonly TranslationSource _translationSource;

    /// <summary>
    /// Holds at most one entry, the localized "Deactivated" tag, because the culture subscription
    /// clears the list before adding.
    /// </summary>
    public ObservableCollection<string> Tags { get; } = [];

    public UserDeviceItemViewModel(
        TranslationSource translationSource,
        Guid deviceId,
        string deviceName,
        string platform,
        string appVersion,
        DateTime firstSeenUtc,
        DateTime lastSeenUtc,
        DateTime? revokedUtc)
    {
        _translationSource = translationSource;

        DeviceId = deviceId;
        DeviceName = deviceName;
        Platform = platform;
        AppVersion = appVersion;
        FirstSeenUtc = firstSeenUtc;
        LastSeenUtc = lastSeenUtc;
        RevokedUtc = revokedUtc;

        // Expected format: "platform | os_version | architecture"
        var segments = platform?.Split(" | ");

        // With "a | b | c" Platform becomes "a", OSInfo "b" and Architecture "c". Any other
        // segment count, or a null platform, keeps the raw string in Platform and leaves OSInfo
        // and Architecture unset.
        if (segments?.Length == 3)
        {
            Platform = segments[0];
            OSInfo = segments[1];
            Architecture = segments[2];
        }

        if (IsRevoked)
        {
            Tags.Add(_translationSource["Deactivated"]);
            PrimaryActionText = _translationSource["Activate"];
        }
        else
        {
            PrimaryActionText = _translationSource["Deactivate"];
        }

        // WhenAnyValue emits the current culture on subscription, so this runs once at once,
        // repeating the block above. It runs again on each culture change.
        this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
            .Subscribe((CultureInfo _) =>
            {
                Tags.Clear();

                if (IsRevoked)
                {
                    Tags.Add(_translationSource["Deactivated"]);
                    PrimaryActionText = _translationSource["Activate"];
                }
                else
                {
                    PrimaryActionText = _translationSource["Deactivate"];
                }
            });
    }

    public Guid DeviceId { get; }
    public string DeviceName { get; }

    /// <summary>
    /// A blank or whitespace name falls back to the device Guid's standard string form.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(DeviceName))
                return DeviceName;

            return DeviceId.ToString();
        }
    }

    #region MyRegion

    public string Platform { get; }
    public string OSInfo { get; }
    public string Architecture { get; }

    #endregion

    public string AppVersion { get; }
    public DateTime FirstSeenUtc { get; }
    public DateTime LastSeenUtc { get; }
    public DateTime? RevokedUtc { get; }

    private string _primaryActionText;
    /// <summary>
    /// Raises change notifications so a bound button shows the new label after a culture switch.
    /// </summary>
    public string PrimaryActionText
    {
        get => _primaryActionText;
        set => this.RaiseAndSetIfChanged(ref _primaryActionText, value);
    }
}
