/*
 * Orders players by their PartInstruments text so that numbers inside it compare by value rather
 * than digit by digit. Every run of digits in both strings is left-padded with zeros to the length
 * of the longest run found in either string, and then the padded strings are compared. Null
 * players sort before non-null ones, and so do null texts.
 */
using System.Text.RegularExpressions;

using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Sorting;

#nullable enable
internal class PlayerModelAlphaNumericComparer : IComparer<PlayerModel>
{
    public int Compare(PlayerModel? first, PlayerModel? second)
    {
        switch (true)
        {
            case true when (first is null && second is null):

                return 0;

            case true when (first is null):

                return -1;

            case true when (second is null):

                return 1;
        }

        var textA = first!.PartInstruments;
        var textB = second!.PartInstruments;

        switch (true)
        {
            case true when (textA is null && textB is null):

                return 0;

            case true when (textA is null):

                return -1;

            case true when (textB is null):

                return 1;
        }

        // The longest digit run across both texts sets the pad width. For example, "Horn 2" and
        // "Horn 10" give a width of 2, so "Horn 02" is compared with "Horn 10" and sorts first.
        // When neither text has digits, Max over an empty sequence of int? is null, so the width
        // is 0 and no padding happens.
        var numberMaxLength = new[] { textA, textB }
            .SelectMany(x => Regex.Matches(x!, @"\d+")
                .Cast<Match>()
                .Select(y => y.Value.Length as int?))
            .Max() ?? 0;

        var resultA = Regex.Replace(textA, @"\d+", m => m.Value.PadLeft(numberMaxLength, '0'));
        var resultB = Regex.Replace(textB, @"\d+", m => m.Value.PadLeft(numberMaxLength, '0'));

        // The overload without a comparison type compares by the current culture, not ordinally,
        // once the numbers have been padded.
        return string.Compare(resultA, resultB);
    }
}
