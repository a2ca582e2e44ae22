/*
 * Holds an ensemble's part naming settings as an immutable record and converts them to and from
 * the stored FileNamingProfile entity. FromEntity parses the stored template text and groups the
 * entity's flat columns into number-style, sub-number and combined-part values; CopyTo flattens
 * them back. The name sub-number flags for overdubs and part name are always false after loading,
 * because the entity keeps only their style and separator. The last two methods combine these
 * settings with caller-supplied abbreviations, patterns and group settings.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Templates;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;
using System;

namespace rallezo.Services.FileNaming.Models;

/// <summary>
/// The part naming settings of an ensemble.
/// </summary>
public sealed record FileNamingProfileModel(Guid Id, Guid EnsembleId,
    FileNameTemplate Template, bool TemplateNeedsReview, FileNameNumberStyles NumberStyles,
    int PlayerWithinOrchestraNumberStartNumber, string DoublingText,
    string InstrumentAndNumberSeparator, bool UseRomanPartNumbers, string OverdubAbbreviation,
    SubNumberFormat SubNumbers, CombinedPartFormat CombinedParts, SubNumberFormat NameSubNumbers,
    FileNameStyle FileNameStyle = FileNameStyle.Lowercase)
{
    /// <summary>
    /// Creates a model from a stored <see cref="FileNamingProfile"/>.
    /// </summary>
    /// <param name="profile">The stored profile.</param>
    /// <returns>The model.</returns>
    public static FileNamingProfileModel FromEntity(FileNamingProfile profile) => new(profile.Id,
        profile.EnsembleId, FileNameTemplate.Parse(profile.FileNameTemplate),
        profile.FileNameTemplateNeedsReview,
        new(profile.SectionNumberStyle, profile.PlayerWithinOrchestraNumberStyle,
            profile.PlayerWithinSectionNumberStyle),
        profile.PlayerWithinOrchestraNumberStartNumber, profile.DoublingText,
        profile.InstrumentAndNumberSeparator, profile.UseRomanPartNumbers,
        profile.OverdubAbbreviation,
        new(profile.SubNumberStyle, profile.SubNumberSeparator, profile.SubNumberOverdubs,
            profile.SubNumberInPartName),
        new(profile.CombinedPartNameStyle, profile.CombinedPartsSkipNumbers),
        new(profile.NameSubNumberStyle, profile.NameSubNumberSeparator, false, false),
        profile.FileNameStyle);

    /// <summary>
    /// Copies the values of this <see cref="FileNamingProfileModel"/> to the given
    /// <see cref="FileNamingProfile"/>.
    /// </summary>
    /// <param name="profile"></param>
    public void CopyTo(FileNamingProfile profile)
    {
        // Copies every value except Id, so the target entity keeps its own key.
        profile.EnsembleId = EnsembleId;
        // Stores the template as its text, which FromEntity parses again on the next load.
        profile.FileNameTemplate = Template.Text;
        profile.FileNameTemplateNeedsReview = TemplateNeedsReview;
        profile.SectionNumberStyle = NumberStyles.Section;
        profile.PlayerWithinOrchestraNumberStyle = NumberStyles.PlayerWithinOrchestra;
        profile.PlayerWithinSectionNumberStyle = NumberStyles.PlayerWithinSection;
        profile.PlayerWithinOrchestraNumberStartNumber = PlayerWithinOrchestraNumberStartNumber;
        profile.DoublingText = DoublingText;
        profile.InstrumentAndNumberSeparator = InstrumentAndNumberSeparator;
        profile.UseRomanPartNumbers = UseRomanPartNumbers;
        profile.OverdubAbbreviation = OverdubAbbreviation;
        profile.SubNumberStyle = SubNumbers.Style;
        profile.SubNumberSeparator = SubNumbers.Separator;
        profile.SubNumberOverdubs = SubNumbers.Overdubs;
        profile.SubNumberInPartName = SubNumbers.InPartName;
        profile.CombinedPartNameStyle = CombinedParts.Style;
        profile.CombinedPartsSkipNumbers = CombinedParts.SkipNumbers;
        // Only the style and separator of the name sub-numbers are stored; their other two flags
        // are not written, which is why FromEntity rebuilds them as false.
        profile.NameSubNumberStyle = NameSubNumbers.Style;
        profile.NameSubNumberSeparator = NameSubNumbers.Separator;
        profile.FileNameStyle = FileNameStyle;
    }

    /// <summary>
    /// The type name is written in full because this method has the same name and would otherwise
    /// be resolved instead of the type.
    /// </summary>
    public NameSubNumberFormats NameSubNumberFormats(
        SectionNamingGroupSettingsData groups) =>
            rallezo.Services.InstrumentsAndSections.Models.NameSubNumberFormats.Create(
                NameSubNumbers, groups);

    /// <summary>
    /// Combines the profile's doubling, separator, Roman numeral, overdub, sub-number and
    /// combined-part settings with the given abbreviations, patterns and groups; the groups are
    /// also turned into name sub-number formats through the method above.
    /// </summary>
    public PlayerBuildSettings PlayerBuildSettings(
        InstrumentAbbreviationModel[] abbreviations,
        PartDesignationPatterns designationPatterns, SectionNamingGroupSettingsData groups) =>
        new(DoublingText, InstrumentAndNumberSeparator, UseRomanPartNumbers, OverdubAbbreviation,
            abbreviations, designationPatterns, SubNumbers, CombinedParts,
            NameSubNumberFormats(groups));
}
