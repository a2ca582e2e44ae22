/*
 * Orders players in score order, first by PlayerWithinOrchestraIndex and then by SubNumberValue
 * when those indexes tie. Null players sort first.
 */
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Sorting;

#nullable enable
internal class PlayerModelScoreOrderComparer : IComparer<PlayerModel>
{
    public int Compare(PlayerModel? previous, PlayerModel? current)
    {
        switch (true)
        {
            case true when (previous is null && current is null):

            return 0;

        case true when (previous is null):

            return -1;

        case true when (current is null):

            return 1;
        }

        var resultA = previous!.PlayerWithinOrchestraIndex.CompareTo(current!.PlayerWithinOrchestraIndex);

        // default(int) is 0, so only equal orchestra indexes fall through to the sub-number
        // comparison.
        if (resultA == default(int))
            return previous.SubNumberValue.CompareTo(current.SubNumberValue);

        return resultA;
    }
}
