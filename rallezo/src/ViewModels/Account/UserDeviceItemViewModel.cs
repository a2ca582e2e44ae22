/*
 * Represents one device in the account's device list. The constructor splits the combined platform
 * string into its parts and stores the device details, all fixed after construction. A
 * subscription to the UI culture rebuilds the localised tags and the primary action label, once at
 * construction and again on every language change, and Dispose ends that subscription.
 */
using System;
using System.Collections.ObjectModel;
using rallezo.Lang;
using ReactiveUI;

namespace rallezo.ViewModels.Account;

public sealed partial class UserDeviceItemViewModel : ReactiveObject, IDisposable
{
    private readonly TranslationSource _translationSource;
    private readonly IDisposable _cultureSubscription;
    /// <summary>
    /// Assigned by the culture subscription, which fires once during construction.
    /// </summary>
    private string _primaryActionText;

    public UserDeviceItemViewModel(TranslationSource translationSource, Guid deviceId, string? deviceName,
        string? platform,
        string? appVersion,
        DateTime firstSeenUtc, DateTime lastSeenUtc, DateTime? revokedUtc)
    {
        _translationSource = translationSource;
        DeviceId = deviceId;
        DeviceName = deviceName;
        // Platform may hold three parts joined by " | ": the category, the OS and the processor.
        // Anything else is kept whole.
        var parts = platform?.Split(PlatformSeparator);
        // Only an exact three-part split is unpacked: "Desktop | macOS | arm64" gives Platform
        // "Desktop", OSInfo "macOS", Architecture "arm64".
        if (parts is [var kind, var os, var hardware])
        {
            Platform = kind;
            OSInfo = os;
            Architecture = hardware;
        }
        else
        {
            // Two or four parts, no separator, or null all keep the platform whole, leaving OSInfo
            // and Architecture null.
            Platform = platform;
        }

        AppVersion = appVersion;
        FirstSeenUtc = firstSeenUtc;
        LastSeenUtc = lastSeenUtc;
        RevokedUtc = revokedUtc;

        // Rebuild the tags whenever the UI language changes, so deactivated
        // stays in sync with the active culture without needing a retranslate.
        _cultureSubscription = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Subscribe(_ =>
            {
                // Clearing first keeps the deactivated tag from piling up when the language
                // changes several times.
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
    public string? DeviceName { get; }
    public string? Platform { get; }
    public string? OSInfo { get; }
    public string? Architecture { get; }
    public string? AppVersion { get; }
    public DateTime FirstSeenUtc { get; }
    public DateTime LastSeenUtc { get; }
    public DateTime? RevokedUtc { get; }

    public bool IsRevoked => RevokedUtc.HasValue;

    /// <summary>
    /// A blank or whitespace-only name falls back to the device id's Guid text.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(DeviceName)
        ? DeviceName
        : DeviceId.ToString();

    /// <summary>
    /// Localised tags shown for this device, kept in sync with the UI language.
    /// </summary>
    public ObservableCollection<string> Tags { get; } = new();

    public string PrimaryActionText
    {
        get => _primaryActionText;
        set => this.RaiseAndSetIfChanged(ref _primaryActionText, value);
    }

    /// <summary>
    /// Includes the spaces, so the split parts carry no padding.
    /// </summary>
    private const string PlatformSeparator = " | ";

    public void Dispose() => _cultureSubscription.Dispose();
}
