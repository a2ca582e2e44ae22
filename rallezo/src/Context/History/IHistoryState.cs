/*
 * One piece of state the history tracks: it can be captured as a snapshot, restored from one, and
 * two snapshots can be compared.
 */
namespace rallezo.Context.History;

using System.Threading.Tasks;

public interface IHistoryState {
    object Capture();
    Task RestoreAsync(object snapshot);
    bool IsSame(object a, object b);
}
