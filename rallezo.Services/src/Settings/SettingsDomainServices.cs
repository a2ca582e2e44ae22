/*
 * Setting-name constants grouped by area into static classes. Each key is built at compile time as
 * class name, dot and member name, so ApisSettings.HasAv holds "ApisSettings.HasAv". The class
 * prefix keeps keys distinct where classes reuse member names, such as Location in both placement
 * classes or FirstName in both DiagnosticsSettings and UserCacheSettings. As const strings they
 * fit the string name parameters of ISettingsService directly. Renaming a class or a member
 * changes the key string itself, so values stored under the old string would no longer match.
 */
using System;

using rallezo.Services.Localisation;
using rallezo.Localisation;

namespace rallezo.Services.Settings;

/// <summary>
/// Library integration keys in three groups, Av, Daniels and Zinfonia, each opening with a Has
/// flag, followed by two search preference keys.
/// </summary>
public static class ApisSettings
{
    public const string HasAv = nameof(ApisSettings) + "." + nameof(HasAv);
    public const string AvApiKey = nameof(ApisSettings) + "." + nameof(AvApiKey);
    public const string AvEpicId = nameof(ApisSettings) + "." + nameof(AvEpicId);
    public const string AvBaseUrl = nameof(ApisSettings) + "." + nameof(AvBaseUrl);
    public const string AvDetailSeparators = nameof(ApisSettings) + "." + nameof(AvDetailSeparators);
    /// <summary>
    /// The longest key here, "ApisSettings.AvFallBackToMatchSectionByInstrumentName", is still just
    /// class and member joined by a dot.
    /// </summary>
    public const string AvFallBackToMatchSectionByInstrumentName = nameof(ApisSettings) + "." + nameof(AvFallBackToMatchSectionByInstrumentName);

    /// <summary>
    /// Daniels has an id key and a token key after its flag; Zinfonia below has one key.
    /// </summary>
    public const string HasDaniels = nameof(ApisSettings) + "." + nameof(HasDaniels);
    public const string DanielsApiId = nameof(ApisSettings) + "." + nameof(DanielsApiId);
    public const string DanielsApiToken = nameof(ApisSettings) + "." + nameof(DanielsApiToken);

    public const string HasZinfonia = nameof(ApisSettings) + "." + nameof(HasZinfonia);
    public const string ZinfoniaKey = nameof(ApisSettings) + "." + nameof(ZinfoniaKey);

    /// <summary>
    /// nameof here yields "SearchLayout" whether it names this constant or the SearchLayout enum,
    /// so the key is "ApisSettings.SearchLayout".
    /// </summary>
    public const string SearchLayout = nameof(ApisSettings) + "." + nameof(SearchLayout);
    public const string DefaultSearchProvider = nameof(ApisSettings) + "." + nameof(DefaultSearchProvider);
}

/// <summary>
/// Default text placement keys; DeskNumberPlacementSettings repeats the same seven member names, so
/// only the class prefix tells their keys apart.
/// </summary>
public static class DefaultTextPlacementSettings
{
    public const string PagesToAddTo = nameof(DefaultTextPlacementSettings) + "." + nameof(PagesToAddTo);
    public const string Location = nameof(DefaultTextPlacementSettings) + "." + nameof(Location);
    public const string TotalStyle = nameof(DefaultTextPlacementSettings) + "." + nameof(TotalStyle);
    /// <summary>
    /// Margins come as four separate keys, one per side, named in millimetres.
    /// </summary>
    public const string LeftMarginMillimeters = nameof(DefaultTextPlacementSettings) + "." + nameof(LeftMarginMillimeters);
    public const string TopMarginMillimeters = nameof(DefaultTextPlacementSettings) + "." + nameof(TopMarginMillimeters);
    public const string RightMarginMillimeters = nameof(DefaultTextPlacementSettings) + "." + nameof(RightMarginMillimeters);
    public const string BottomMarginMillimeters = nameof(DefaultTextPlacementSettings) + "." + nameof(BottomMarginMillimeters);
}

/// <summary>
/// Default text style keys for font, size, bold, italic and colour; DeskNumberTextSettings mirrors
/// them.
/// </summary>
public static class DefaultTextSettings
{
    public const string Font = nameof(DefaultTextSettings) + "." + nameof(Font);
    public const string FontSize = nameof(DefaultTextSettings) + "." + nameof(FontSize);
    public const string IsBold = nameof(DefaultTextSettings) + "." + nameof(IsBold);
    public const string IsItalic = nameof(DefaultTextSettings) + "." + nameof(IsItalic);
    public const string FontColor = nameof(DefaultTextSettings) + "." + nameof(FontColor);
}

/// <summary>
/// Location here holds "DeskNumberPlacementSettings.Location", distinct from
/// "DefaultTextPlacementSettings.Location".
/// </summary>
public static class DeskNumberPlacementSettings
{
    public const string PagesToAddTo = nameof(DeskNumberPlacementSettings) + "." + nameof(PagesToAddTo);
    public const string Location = nameof(DeskNumberPlacementSettings) + "." + nameof(Location);
    public const string TotalStyle = nameof(DeskNumberPlacementSettings) + "." + nameof(TotalStyle);
    public const string LeftMarginMillimeters = nameof(DeskNumberPlacementSettings) + "." + nameof(LeftMarginMillimeters);
    public const string TopMarginMillimeters = nameof(DeskNumberPlacementSettings) + "." + nameof(TopMarginMillimeters);
    public const string RightMarginMillimeters = nameof(DeskNumberPlacementSettings) + "." + nameof(RightMarginMillimeters);
    public const string BottomMarginMillimeters = nameof(DeskNumberPlacementSettings) + "." + nameof(BottomMarginMillimeters);
}

/// <summary>
/// Desk number text style, with the same five members as DefaultTextSettings.
/// </summary>
public static class DeskNumberTextSettings
{
    public const string Font = nameof(DeskNumberTextSettings) + "." + nameof(Font);
    public const string FontSize = nameof(DeskNumberTextSettings) + "." + nameof(FontSize);
    public const string IsBold = nameof(DeskNumberTextSettings) + "." + nameof(IsBold);
    public const string IsItalic = nameof(DeskNumberTextSettings) + "." + nameof(IsItalic);
    public const string FontColor = nameof(DeskNumberTextSettings) + "." + nameof(FontColor);
}

/// <summary>
/// Same FirstName, LastName, Email and Phone members as UserCacheSettings, kept apart by prefix:
/// "DiagnosticsSettings.Email" versus "UserCacheSettings.Email".
/// </summary>
public static class DiagnosticsSettings
{
    public const string FirstName = nameof(DiagnosticsSettings) + "." + nameof(FirstName);
    public const string LastName = nameof(DiagnosticsSettings) + "." + nameof(LastName);
    public const string Email = nameof(DiagnosticsSettings) + "." + nameof(Email);
    public const string Phone = nameof(DiagnosticsSettings) + "." + nameof(Phone);
}

public static class FileSettings
{
    /// <summary>
    /// A parameterless [Obsolete] makes each reference to these three keys a compile warning, not
    /// an error, so code that still uses them builds.
    /// </summary>
    [Obsolete]
    public const string SectionNumberPadZeros = nameof(FileSettings) + "." + nameof(SectionNumberPadZeros);
    [Obsolete]
    public const string PlayerWithinOrchestraNumberPadZeros = nameof(FileSettings) + "." + nameof(PlayerWithinOrchestraNumberPadZeros);
    [Obsolete]
    public const string PlayerWithinSectionNumberPadZeros = nameof(FileSettings) + "." + nameof(PlayerWithinSectionNumberPadZeros);

    /// <summary>
    /// One style key per numbering level, covering the same three levels as the obsolete pad-zero
    /// keys above.
    /// </summary>
    public const string SectionNumberStyle = nameof(FileSettings) + "." + nameof(SectionNumberStyle);
    public const string PlayerWithinOrchestraNumberStyle = nameof(FileSettings) + "." + nameof(PlayerWithinOrchestraNumberStyle);
    public const string PlayerWithinSectionNumberStyle = nameof(FileSettings) + "." + nameof(PlayerWithinSectionNumberStyle);

    public const string ArrText = nameof(FileSettings) + "." + nameof(ArrText);
    public const string OrchText = nameof(FileSettings) + "." + nameof(OrchText);
    /// <summary>
    /// DoublingText, InstrumentAndNumberSeparator, UseRomanPartNumbers and OverdubAbbreviation
    /// share names with parameters of IPlayer.SetPartAbbreviationsAndInstruments.
    /// </summary>
    public const string DoublingText = nameof(FileSettings) + "." + nameof(DoublingText);
    public const string InstrumentAndNumberSeparator = nameof(FileSettings) + "." + nameof(InstrumentAndNumberSeparator);
    public const string PlayerWithinOrchestraNumberStartNumber = nameof(FileSettings) + "." + nameof(PlayerWithinOrchestraNumberStartNumber);
    public const string UseRomanPartNumbers = nameof(FileSettings) + "." + nameof(UseRomanPartNumbers);
    public const string OverdubAbbreviation = nameof(FileSettings) + "." + nameof(OverdubAbbreviation);
}

public static class GeneralSettings
{
    /// <summary>
    /// Built with a constant interpolated string rather than +; with only constant holes it is
    /// still a compile-time constant, "GeneralSettings.RenderPdfAnotations".
    /// </summary>
    public const string RenderPdfAnotations = $"{nameof(GeneralSettings)}.{nameof(RenderPdfAnotations)}";
}

/// <summary>
/// Localisation keys for the length unit, the current language and the supported list.
/// </summary>
public static class LocalisationSettings
{
    public const string LengthUnit = nameof(LocalisationSettings) + "." + nameof(LengthUnit);
    public const string Language = nameof(LocalisationSettings) + "." + nameof(Language);
    public const string SupportedLanguages = nameof(LocalisationSettings) + "." + nameof(SupportedLanguages);
}

/// <summary>
/// Pagination defaults for display mode, image page size and a two-up flag.
/// </summary>
public static class PaginationSettings
{
    public const string DefaultDisplayMode = nameof(PaginationSettings) + "." + nameof(DefaultDisplayMode);
    public const string DefaultImagePageSize = nameof(PaginationSettings) + "." + nameof(DefaultImagePageSize);
    public const string DisplayTwoPagePartsAsTwoUp = nameof(PaginationSettings) + "." + nameof(DisplayTwoPagePartsAsTwoUp);
}

/// <summary>
/// Print keys; files and copies each have their own reverse-order key.
/// </summary>
public static class PrintSettings
{
    public const string SinglePrinterMode = nameof(PrintSettings) + "." + nameof(SinglePrinterMode);
    public const string SinglePrinterModePrinterName = nameof(PrintSettings) + "." + nameof(SinglePrinterModePrinterName);
    public const string PrintBumperHorn = nameof(PrintSettings) + "." + nameof(PrintBumperHorn);
    public const string SingleFirstPageAccordion = nameof(PrintSettings) + "." + nameof(SingleFirstPageAccordion);
    public const string SaveToMetadataOnPrint = nameof(PrintSettings) + "." + nameof(SaveToMetadataOnPrint);
    public const string PreferMetadata = nameof(PrintSettings) + "." + nameof(PreferMetadata);
    public const string PrintFilesInReverseOrder = nameof(PrintSettings) + "." + nameof(PrintFilesInReverseOrder);
    public const string PrintCopiesInReverseOrder = nameof(PrintSettings) + "." + nameof(PrintCopiesInReverseOrder);
}

/// <summary>
/// Cached user profile keys, including a LastUpdatedUtc key next to the profile fields.
/// </summary>
public static class UserCacheSettings
{
    public const string UserId = nameof(UserCacheSettings) + "." + nameof(UserId);
    public const string ProfileSubmittedByUser = nameof(UserCacheSettings) + "." + nameof(ProfileSubmittedByUser);
    public const string FirstName = nameof(UserCacheSettings) + "." + nameof(FirstName);
    public const string LastName = nameof(UserCacheSettings) + "." + nameof(LastName);
    public const string Email = nameof(UserCacheSettings) + "." + nameof(Email);
    public const string Phone = nameof(UserCacheSettings) + "." + nameof(Phone);
    public const string PreferredName = nameof(UserCacheSettings) + "." + nameof(PreferredName);
    public const string Company = nameof(UserCacheSettings) + "." + nameof(Company);
    public const string LastUpdatedUtc = nameof(UserCacheSettings) + "." + nameof(LastUpdatedUtc);
}
