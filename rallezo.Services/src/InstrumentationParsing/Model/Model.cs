/*
 * InstrumentRef keeps all its meaning in Text. Text that parses as an int is a section default
 * carrying that part number. Any other text is an abbreviation whose trailing digits, found by one
 * regex, can be read or replaced. Designation and SubNumber are left out of JSON while they hold
 * their defaults. OverdubMarker writes the first overdub as the bare abbreviation and appends the
 * number from the second on.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace rallezo.Services.InstrumentationParsing.Model;

/// <summary>
/// An instrument as written for a player. It is either an abbreviation,
/// optionally tied to an instrument by <see cref="InstrumentId"/>, or a
/// section's default part, written as a number by itself.
/// <see cref="Designation"/> and <see cref="SubNumber"/> trail it.
/// </summary>
public sealed partial record InstrumentRef(
    string Text,
    Guid? InstrumentId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] PartDesignation Designation = PartDesignation.None,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int SubNumber = 0)
{
    public static InstrumentRef SectionDefault(int partNumber) =>
        new(partNumber.ToString());

    public static InstrumentRef Abbreviation(string abbreviation, Guid? instrumentId = null) => new(abbreviation, instrumentId);

    /// <summary>
    /// An abbreviation made only of digits would count as a section default, because int.TryParse
    /// also accepts surrounding whitespace and a sign.
    /// </summary>
    [JsonIgnore] public bool IsSectionDefault => int.TryParse(Text, out _);

    /// <summary>
    /// The part number of a section default; null for an abbreviation.
    /// </summary>
    [JsonIgnore] public int? PartNumber =>
        int.TryParse(Text, out var partNumber) ? partNumber : null;

    /// <summary>
    /// The number written at the end of an abbreviation; null for a
    /// section default or where no number ends the text.
    /// </summary>
    [JsonIgnore] public int? Number
    {
        get
        {
            if (!IsSectionDefault)
            {
                var number = TrailingNumber().Match(Text);
                // A digit run too long for an int fails TryParse, so Number is null even though
                // digits end the text.
                if (number is { Success: true } && int.TryParse(number.Groups[1].Value, out var written))
                {
                    return written;
                }
            }

            return null;
        }
    }

    /// <summary>The abbreviation with its trailing number replaced by the
    /// given one, or dropped where none is given.</summary>
    public InstrumentRef WithNumber(int? number)
    {
        if (IsSectionDefault)
        {
            throw new InvalidOperationException("The section's own part is numbered by its position.");
        }

        // The regex also removes the whitespace before the number. "Fl 2" gives the stem "Fl", so
        // WithNumber(3) gives "Fl3" and WithNumber(null) gives "Fl".
        var stem = TrailingNumber().Replace(Text, "");
        return this with { Text = number is { } n ? $"{stem}{n}" : stem };
    }

    /// <summary>
    /// Group 1 is the last run of digits, anchored to the end and allowing whitespace on both sides
    /// of it.
    /// </summary>
    [GeneratedRegex(@"\s*(\d+)\s*$")] private static partial Regex TrailingNumber();
}

/// <summary>
/// The marker printed for an overdub: its number and the text written
/// for it.
/// </summary>
public sealed record OverdubMarker(int Number, string Text)
{
    /// <summary>
    /// With the abbreviation "OD", number 1 gives "OD" and number 2 gives "OD2".
    /// </summary>
    public static OverdubMarker Create(string overdubAbbreviation, int number) =>
        new(number, number == 1 ? overdubAbbreviation : $"{overdubAbbreviation}{number}");
}
