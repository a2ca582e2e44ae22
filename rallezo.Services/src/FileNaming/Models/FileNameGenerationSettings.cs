/*
 * Turns a naming profile's template and number styles into part file names for players. The
 * constructor checks once which player-number fields the template mentions. FileNumberOf uses
 * those three flags to pick one numbering and its style. FileNameOf hands the work, the player,
 * the styles and the letter case to the template's renderer. From builds an instance straight from
 * a profile model, so one instance can serve every player of that profile.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Templates;
using rallezo.Services.InstrumentsAndSections.Models;
using System;

namespace rallezo.Services.FileNaming.Models;

/// <summary>
/// A resolver object for the file name template of a <see cref="FileNamingProfile"/>. It
/// represents how fields in the template are turned into part file names.
/// <seealso cref="FileNameTokens"/>
/// </summary>
public sealed class FileNameGenerationSettings
{
    /// <summary>
    /// The template used to create file names for parts.
    /// </summary>
    public FileNameTemplate Template { get; }

    /// <summary>
    /// Holds the section, orchestra and section-number styles; the three properties below just read
    /// from it, so callers need not reach into the record.
    /// </summary>
    public FileNameNumberStyles NumberStyles { get; }
    public FileNameNumberStyle SectionNumberStyle => NumberStyles.Section;

    public FileNameNumberStyle PlayerWithinOrchestraNumberStyle =>
        NumberStyles.PlayerWithinOrchestra;

    public FileNameNumberStyle PlayerWithinSectionNumberStyle => NumberStyles.PlayerWithinSection;

    /// <summary>
    /// Whether the file name template generates file names using the player number within the
    /// orchestra.
    /// </summary>
    public bool UsesPlayerWithinOrchestraNumber { get; }

    /// <summary>
    /// Whether the file name template generates file names using the player number within the
    /// section group.
    /// </summary>
    public bool UsesPlayerWithinSectionGroupNumber { get; }

    /// <summary>
    /// Whether the file name template generates file names using the player number within the
    /// section.
    /// </summary>
    public bool UsesPlayerWithinSectionNumber { get; }

    /// <summary>
    /// The letter case applied when the template is rendered; it is lowercase unless the
    /// constructor is given another style.
    /// </summary>
    public FileNameStyle Style { get; }

    public FileNameGenerationSettings(FileNameTemplate template,
        FileNameNumberStyles numberStyles, FileNameStyle style = FileNameStyle.Lowercase)
    {
        // Both arguments must be non-null because every later call reads them without checking
        // again.
        Template = template ?? throw new ArgumentNullException(nameof(template));
        NumberStyles = numberStyles ?? throw new ArgumentNullException(nameof(numberStyles));

        Style = style;

        // Evaluated once here because this template is used for every player in the ensemble.
        UsesPlayerWithinOrchestraNumber = template.Contains(
            "PlayerWithinOrchestraNumber");
        // Each flag is set on its own, so a template can mention more than one of these fields;
        // FileNumberOf treats any such mix as the default case and uses orchestra numbering.
        UsesPlayerWithinSectionGroupNumber = template.Contains(
            "PlayerWithinSectionGroupNumber");
        UsesPlayerWithinSectionNumber = template.Contains(
            "PlayerWithinSectionNumber");
    }

    /// <summary>
    /// The profile's FileNameStyle is passed explicitly, so the constructor's lowercase default
    /// applies only to direct callers.
    /// </summary>
    public static FileNameGenerationSettings From(FileNamingProfileModel profile) => new(
        profile.Template, profile.NumberStyles, profile.FileNameStyle);

    /// <summary>
    /// Gets the player's number as used in its file name, in the style configured for the
    /// numbering that the template uses.
    /// </summary>
    /// <param name="player"></param>
    /// <returns></returns>
    public string FileNumberOf(PlayerModel player)
    {
        ArgumentNullException.ThrowIfNull(player, nameof(player));

        // Switches on the three flags as a tuple, so only a template that uses exactly one
        // player-number field gets that field's numbering; every other combination, whether none
        // or several, falls to the default.
        switch ((
            UsesPlayerWithinOrchestraNumber,
            UsesPlayerWithinSectionGroupNumber,
            UsesPlayerWithinSectionNumber))
        {
            // The guard means a player with an empty group number does not match here and falls
            // through to orchestra numbering, so a group template still yields a number for an
            // ungrouped player. Group numbers are returned as they are, with no style applied.
            case (false, true, false)
            when player.PlayerWithinSectionGroupNumber.Length > 0:
                return player.PlayerWithinSectionGroupNumber;
            case (false, false, true):
                // Maps the section style to a player property: NumberWithZeroPadding picks the zero-padded
                // number, the two letter styles pick the letter forms, and any other style returns
                // the plain number.
                return PlayerWithinSectionNumberStyle switch
                {
                   FileNameNumberStyle.NumberWithZeroPadding => player.PlayerWithinSectionNumberWith0Padding,
                   FileNameNumberStyle.Letters => player.PlayerWithinSectionNumberLetters,
                   FileNameNumberStyle.LettersWithZContinuing
                       => player.PlayerWithinSectionNumberLettersWithZContinuing,
                   _ => player.PlayerWithinSectionNumber,
                };
            default:
                // Uses the same mapping as above, applied to orchestra numbering; this also serves
                // templates that use several of the fields or none.
                return PlayerWithinOrchestraNumberStyle switch
                {
                    FileNameNumberStyle.NumberWithZeroPadding => player.PlayerWithinOrchestraNumberWith0Padding,
                    FileNameNumberStyle.Letters
                        => player.PlayerWithinOrchestraNumberLetters,
                    FileNameNumberStyle.LettersWithZContinuing
                        => player.PlayerWithinOrchestraNumberLettersWithZContinuing,
                    _ => player.PlayerWithinOrchestraNumber
                };
        }
    }

    /// <summary>
    /// Gets a player’s file name, rendered from the <see cref="Template"/>.
    /// </summary>
    public string FileNameOf(WorkModel work, PlayerModel player)
    {
        ArgumentNullException.ThrowIfNull(work, nameof(work));
        ArgumentNullException.ThrowIfNull(player, nameof(player));

        // Arranger and orchestrator are compared to Yes, so any other value reaches the template
        // as false; the token values come from FileNameTokens with this instance's number styles
        // and case.
        return Template.Render(work.HasArranger == Arranger.Yes,
            work.HasOrchestrator == Orchestrator.Yes,
            FileNameTokens.Resolver(work, player, NumberStyles, Style));
    }
}
