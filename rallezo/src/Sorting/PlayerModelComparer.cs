/*
 * Two comparers order PlayerModel objects, both placing null players first. One compares
 * PartInstruments text with digit runs ordered by numeric value; the other compares
 * PlayerWithinOrchestraIndex.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Sorting;
//
// Sorting on PlayerIndex property, by using a custom comparer, is not enough because results are string, not integer:
//  1, 10, 2, ... 3, 4, ...
//
// I found this 2 solutions:
// - https://stackoverflow.com/questions/16026522/slick-way-to-sort-within-a-linq-query
// - https://stackoverflow.com/questions/36928598/sorting-alphanumeric-data-using-linq-without-numbers-being-lumped-together
//
class PlayerModelAlphaNumericComparer : IComparer<PlayerModel>
{
    public int Compare(PlayerModel? a, PlayerModel? b)
    {
        if (a == null && b == null) return 0;
        if (a == null) return -1;
        if (b == null) return 1;

        string? aa = a.PartInstruments;
        string? bb = b.PartInstruments;

        if (aa == null && bb == null) return 0;
        if (aa == null) return -1;
        if (bb == null) return 1;

        // Finds the longest digit run in either string and left-pads every run to that width, so
        // an ordinary string compare orders numbers by value: for "Flute 2" and "Flute 10" the
        // width is 2, giving "Flute 02" before "Flute 10". With no digits, Max of the empty int?
        // sequence is null, so the width is 0 and nothing is padded.
        int max = new string[] { aa, bb }.SelectMany(x => Regex.Matches(x, @"\d+").Cast<Match>().Select(y => (int?)y.Value.Length)).Max() ?? 0;
        string norma = Regex.Replace(aa, @"\d+", m => m.Value.PadLeft(max, '0'));
        string normb = Regex.Replace(bb, @"\d+", m => m.Value.PadLeft(max, '0'));
        return string.Compare(norma, normb);
    }
}

class PlayerModelScoreOrderComparer : IComparer<PlayerModel>
{
    public int Compare(PlayerModel? a, PlayerModel? b)
    {
        if (a == null && b == null) return 0;
        if (a == null) return -1;
        if (b == null) return 1;

        return a.PlayerWithinOrchestraIndex.CompareTo(b.PlayerWithinOrchestraIndex);
    }
}
