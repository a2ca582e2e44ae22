/*
 * Registers a history state that snapshots each file's work details and part strings and writes
 * them back on undo or redo. Restoring applies every snapshot entry and then calls the supplied
 * callback once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Context.History;

public static class FileDetailsHistory
{
    /// <summary>
    /// Returns whatever history.Track returns, which may be null.
    /// </summary>
    public static System.IDisposable? Track(IHistoryContext history, IReadOnlyCollection<FileModel> files,
        System.Action restored)
    {
        return history.Track(new HistoryState<IReadOnlyDictionary<FileModel, Details>>(
            () => files.Distinct().ToDictionary(file => file, Details.Of),
            snapshot =>
            {
                foreach ((FileModel file, Details details) in snapshot)
                    details.ApplyTo(file);
                restored();
                return Task.CompletedTask;
            },
            (a, b) => a.Count == b.Count &&
                      a.All(entry => b.TryGetValue(entry.Key, out var other) && entry.Value.IsSameAs(other))));
    }

    public sealed record Details(WorkModel Work, string PartInstruments, string PartAbbreviations)
    {
        public static Details Of(FileModel file) =>
            new(file.WorkDetails, file.PartInstruments, file.PartAbbreviations);

        public void ApplyTo(FileModel file)
        {
            file.WorkDetails = Work;
            file.PartInstruments = PartInstruments;
            file.PartAbbreviations = PartAbbreviations;
        }

        public bool IsSameAs(Details other) => ReferenceEquals(Work, other.Work) &&
                                               PartInstruments == other.PartInstruments &&
                                               PartAbbreviations == other.PartAbbreviations;
    }
}
