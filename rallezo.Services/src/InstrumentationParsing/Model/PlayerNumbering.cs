/*
 * Does the part-number arithmetic and a-to-z lettering over lists of PlayerSpec. NumberAfter folds
 * over players: a plain player with a section part takes that number, any other plain player takes
 * the previous number plus one, and overdubs and designated players keep the previous number.
 * WithUnlisted uses this fold to number the section defaults it adds. IsRange, WithRange and
 * WithoutRange test, set or clear SubNumber, NumberWithPrevious and the two skip counts on the
 * first players of a list.
 */
namespace rallezo.Services.InstrumentationParsing.Model;

/// <summary>
/// The part numbers players take in a section, and the lettering of a
/// range of players.
/// </summary>
public static class PlayerNumbering
{
    public static int? PartOf(PlayerSpec player)
    {
        var index = player.SectionPartIndex;
        // A negative SectionPartIndex means the player has no section part. The result is null as
        // well when the instrument at that index is an abbreviation.
        return index >= 0 ? player.Instruments[index].PartNumber : null;
    }

    /// <summary>
    /// The player's own part number; null for an overdub or a player
    /// with a designation.
    /// </summary>
    public static int? PlainPartOf(PlayerSpec player) =>
        player.IsOverdub || player.Designation != PartDesignation.None ? null : PartOf(player);

    /// <summary>
    /// The number a player takes after the given one: its own if it names
    /// one, otherwise the next for a plain player and the same for an
    /// overdub or a designated player.
    /// </summary>
    public static int NumberAfter(int previous, PlayerSpec player) =>
        PlainPartOf(player) ?? (player.IsOverdub || player.Designation != PartDesignation.None ? 0 : 1) + previous;

    /// <summary>The number reached after all the players.</summary>
    public static int NumberAfter(IEnumerable<PlayerSpec> players) =>
        players.Aggregate(0, NumberAfter);

    /// <summary>
    /// The listed players cut to the count, or extended to it with
    /// section defaults numbered on from the listed ones.
    /// </summary>
    public static IReadOnlyList<PlayerSpec> WithUnlisted(IReadOnlyList<PlayerSpec> listed, int count)
    {
        // Take cuts a longer list down to count.
        var players = listed.Take(count).ToList();
        // For [section default 1, an overdub, an abbreviation with no section part] the fold gives
        // 1, 1, 2, so with a count of 5 the loop adds section defaults 3, 4 and 5.
        var number = NumberAfter(players);
        while (players.Count < count)
        {
            number += 1;
            players.Add(new PlayerSpec(
                Instruments: new[] { InstrumentRef.SectionDefault(number) },
                Overdub: null));
        }

        return players;
    }

    /// <summary>
    /// Inverse of FromLetter for 1 to 26: 1 gives "a" and 3 gives "c".
    /// </summary>
    public static string ToLetter(int subNumber) => ((char)('a' + subNumber - 1)).ToString();

    /// <summary>
    /// The position of a letter in the alphabet, ignoring case; 0 where
    /// it is not a letter.
    /// </summary>
    public static int FromLetter(char letter)
    {
        var lower = char.ToLowerInvariant(letter);
        // 'C' gives 3. Digits and other characters give 0.
        return lower is >= 'a' and <= 'z' ? lower - 'a' + 1 : 0;
    }

    /// <summary>
    /// Whether the first players, the given count of them, are lettered
    /// a onwards, each continuing the one before it, with nothing skipped.
    /// </summary>
    public static bool IsRange(IReadOnlyList<PlayerSpec> players, int count)
    {
        // One player, or a list shorter than count, is never a range.
        if (count < 2 || players.Count < count)
        {
            return false;
        }

        for (var index = 0; index < count; index++)
        {
            var player = players[index];
            // For a count of 3 the SubNumbers must be 1, 2 and 3, NumberWithPrevious must be
            // false, true and true, and no skip count may be set.
            if (player.SubNumber != index + 1
                || player.NumberWithPrevious != (index > 0)
                || player.SkipNumbersBefore != 0
                || player.SkipLettersBefore != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The players made into a range of the given count, lettered a
    /// onwards, each continuing the one before it; section defaults are
    /// added where there are fewer players than the count.
    /// </summary>
    public static IReadOnlyList<PlayerSpec> WithRange(IReadOnlyList<PlayerSpec> players, int count)
    {
        var result = players.ToList();
        // Short lists are padded with PlayerSpec.SectionDefault. Players past count are left
        // untouched.
        while (result.Count < count)
        {
            result.Add(PlayerSpec.SectionDefault);
        }

        for (var index = 0; index < count; index++)
        {
            // These are the fields IsRange checks, so for a count of at least 2, IsRange on the
            // result with the same count is true.
            result[index] = result[index] with
            {
                SubNumber = index + 1,
                NumberWithPrevious = index > 0,
                SkipNumbersBefore = 0,
                SkipLettersBefore = 0,
            };
        }

        return result;
    }

    /// <summary>The players with the range lettering cleared from the
    /// first ones, the given count of them.</summary>
    public static IReadOnlyList<PlayerSpec> WithoutRange(IReadOnlyList<PlayerSpec> players, int count) =>
        players.Select((player, i) => i < count
            ? player with
            {
                SubNumber = 0,
                NumberWithPrevious = false,
                SkipNumbersBefore = 0,
                SkipLettersBefore = 0,
            }
            : player).ToArray();
}
