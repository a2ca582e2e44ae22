/*
 * Resolves filename placeholders for one work and player through a fixed catalogue of tokens, each
 * pairing a key and category with a resolve delegate. Callers look tokens up by exact key through
 * a dictionary built once from the catalogue. Resolver captures the work, player and styles in a
 * closure that templates call once per key. Numbering tokens pick a preformatted variant through
 * the number-style helpers below, and every other value goes through the text style at the end.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.FileNaming.Templates;

/// <summary>
/// The closed catalogue of filename tokens and how each one resolves.
/// </summary>
/// <remarks>
/// <para>
/// Every known token key lives here, and this is the only
/// place a token's source or numbering treatment is spelled out. Keys therefore
/// always correspond to something the generator can actually supply — a template
/// can only reference <i>known, resolvable</i> tokens, never arbitrary properties
/// of the work or player.
/// </para>
/// <para>
/// <b>Labels are not here.</b> A token's user-facing name belongs to the UI, which
/// pairs each <see cref="All"/> entry with its own display label in the user's
/// language; generation itself only ever uses the keys.
/// </para>
/// <para>
/// <b>Styling follows the category.</b> Tokens of category
/// <see cref="FileNameTokenCategory.Numbering"/> are already formatted by their
/// <see cref="FileNameNumberStyles"/> and are used as resolved; every other token
/// gets the chosen <see cref="FileNameStyle"/> applied by <see cref="Resolver"/>.
/// </para>
/// </remarks>
public static class FileNameTokens
{
    /// <summary>
    /// Every known token, in the stable order template-manager features list them.
    /// Generation itself always looks a key up by <see cref="FileNameToken.Key"/>,
    /// never positionally, so this order is only ever user-facing.
    /// </summary>
    public static IReadOnlyList<FileNameToken> All { get; } =
    [
        new(nameof(WorkModel.ComposerLastName),
            FileNameTokenCategory.Authorship,
            static (w, _, _) => Work(w.ComposerLastName)),
        new(nameof(WorkModel.ComposerFirstName),
            FileNameTokenCategory.Authorship,
            static (w, _, _) => Work(w.ComposerFirstName)),
        new(nameof(WorkModel.ArrangerLastName),
            FileNameTokenCategory.Authorship,
            static (w, _, _) => Work(w.ArrangerLastName)),
        new(nameof(WorkModel.ArrangerFirstName),
            FileNameTokenCategory.Authorship,
            static (w, _, _) => Work(w.ArrangerFirstName)),
        new(nameof(WorkModel.OrchestratorLastName),
            FileNameTokenCategory.Authorship,
            static (w, _, _) => Work(w.OrchestratorLastName)),
        new(nameof(WorkModel.OrchestratorFirstName),
            FileNameTokenCategory.Authorship,
            static (w, _, _) => Work(w.OrchestratorFirstName)),
        new(nameof(WorkModel.Title),
            FileNameTokenCategory.WorkInfo,
            static (w, _, _) => Work(w.Title)),
        new(nameof(WorkModel.Edition),
            FileNameTokenCategory.WorkInfo,
            static (w, _, _) => Work(w.Edition)),
        new(nameof(WorkModel.WorkNumber),
            FileNameTokenCategory.WorkInfo,
            static (w, _, _) => Work(w.WorkNumber)),
        new(nameof(WorkModel.Season),
            FileNameTokenCategory.WorkInfo,
            static (w, _, _) => Work(w.Season)),
        new(nameof(WorkModel.Series),
            FileNameTokenCategory.WorkInfo,
            static (w, _, _) => Work(w.Series)),
        new(nameof(PlayerModel.PartInstruments),
            FileNameTokenCategory.PartInfo,
            static (_, p, _) => p.PartInstruments),
        new(nameof(PlayerModel.PartAbbreviations),
            FileNameTokenCategory.PartInfo,
            static (_, p, _) => p.PartAbbreviations),
        new("SectionWithinOrchestraNumber",
            FileNameTokenCategory.Numbering,
            static (_, p, s) => SectionNumber(p.Section, s.Section)),
        new("PlayerWithinOrchestraNumber",
            FileNameTokenCategory.Numbering,
            static (_, p, s) => PlayerWithinOrchestraNumber(p, s.PlayerWithinOrchestra)),
        new("PlayerWithinSectionNumber",
            FileNameTokenCategory.Numbering,
            static (_, p, s) => PlayerWithinSectionNumber(p, s.PlayerWithinSection)),
        new(nameof(PlayerModel.PlayerWithinSectionGroupNumber),
            FileNameTokenCategory.Numbering,
            static (_, p, _) => p.PlayerWithinSectionGroupNumber),
    ];

    /// <summary>
    /// Built during static initialisation from All, which is declared above and so is already
    /// filled when this runs; moving this field above All would leave All null here. Keys are
    /// compared ordinally, so lookup is case-sensitive: "title" does not find "Title". A duplicate
    /// key in All would make ToDictionary throw, and the whole class would then fail to initialise.
    /// </summary>
    private static readonly Dictionary<string, FileNameToken> ByKey =
        All.ToDictionary(t => t.Key, StringComparer.Ordinal);

    /// <summary>Looks a token up by its exact key, or returns <see langword="null"/> if there is no such token.</summary>
    public static FileNameToken? Find(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>
    /// Whether <paramref name="key"/> is a token the generator can resolve. This is
    /// exactly the set <see cref="Resolver"/> answers for — no more, no less — so
    /// template validation and generation can never disagree.
    /// </summary>
    public static bool IsKnown(string key) => ByKey.ContainsKey(key);

    /// <summary>
    /// Builds the token-resolver delegate for one expansion: each token's own
    /// <see cref="FileNameToken.Resolve"/> against these values. Numbering tokens
    /// are formatted by <paramref name="styles"/> and returned as resolved; every
    /// other token gets <paramref name="style"/> applied. Returns
    /// <see langword="null"/> for a key that isn't a <see cref="All">known token</see>,
    /// or for a token that has no value.
    /// </summary>
    /// <remarks>
    /// This is the one place a resolved token is styled, so every caller goes
    /// through the exact same casing/replacement logic.
    /// </remarks>
    public static Func<string, string?> Resolver(
        WorkModel work,
        PlayerModel player,
        FileNameNumberStyles styles,
        FileNameStyle style = default) =>
        key =>
        {
            // An unknown key gives a null token, and the null-conditional call below then yields
            // null. So an unknown key and a known token with no value both end up returning null,
            // and the caller cannot tell the two apart.
            FileNameToken? token = Find(key);
            // All three values are passed to every token, and each delegate ignores what it
            // doesn't use; for example, work tokens never read the player or the number styles.
            string? value = token?.Resolve(work, player, styles);
            // The value is non-null only when a token was found, which is what token! relies on.
            // Numbering values are returned untouched, so a letter-style number such as a section
            // letter never gets the text casing or replacements.
            return value is null
                ? null
                : token!.Category == FileNameTokenCategory.Numbering
                    ? value
                    : FileNameStyles.Apply(value, style);
        };

    /// <summary>
    /// Turns empty or whitespace-only work fields into null, so a blank title counts as no value
    /// instead of being styled. The part-info tokens and the group-number token return the player's
    /// value directly, so an empty string from them reaches styling unchanged.
    /// </summary>
    private static string? Work(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// With no section, the token has no value. Arabic picks the zero-padded form and the two
    /// letter styles pick their letter forms. Any style not matched here falls back to the plain
    /// section number.
    /// </summary>
    private static string? SectionNumber(SectionModel? section, FileNameNumberStyle style) =>
        section is null ? null : style switch
        {
            FileNameNumberStyle.NumberWithZeroPadding => section.SectionWithinOrchestraNumberWith0Padding,
            FileNameNumberStyle.Letters => section.SectionWithinOrchestraNumberLetters,
            FileNameNumberStyle.LettersWithZContinuing => section.SectionWithinOrchestraNumberLettersWithZContinuing,
            _ => section.SectionWithinOrchestraNumber
        };

    /// <summary>
    /// Same mapping as for the section number, but read from the player. There is no null case here
    /// because the player is always given.
    /// </summary>
    private static string? PlayerWithinOrchestraNumber(PlayerModel player, FileNameNumberStyle style) =>
        style switch
        {
            FileNameNumberStyle.NumberWithZeroPadding => player.PlayerWithinOrchestraNumberWith0Padding,
            FileNameNumberStyle.Letters => player.PlayerWithinOrchestraNumberLetters,
            FileNameNumberStyle.LettersWithZContinuing => player.PlayerWithinOrchestraNumberLettersWithZContinuing,
            _ => player.PlayerWithinOrchestraNumber
        };

    /// <summary>
    /// Same mapping as above, applied to the player's number within its section. Any unmatched
    /// style falls back to the plain number.
    /// </summary>
    private static string? PlayerWithinSectionNumber(PlayerModel player, FileNameNumberStyle style) =>
        style switch
        {
            FileNameNumberStyle.NumberWithZeroPadding => player.PlayerWithinSectionNumberWith0Padding,
            FileNameNumberStyle.Letters => player.PlayerWithinSectionNumberLetters,
            FileNameNumberStyle.LettersWithZContinuing => player.PlayerWithinSectionNumberLettersWithZContinuing,
            _ => player.PlayerWithinSectionNumber
        };
}
