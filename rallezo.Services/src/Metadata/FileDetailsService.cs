/*
 * Reads a file's work and part details, together with which of them exist only in its name, and
 * saves edited details into PDF metadata. Save writes the full set to the chosen file and only the
 * work details to each file in alsoWorkTo. Each in-memory file is updated only when its own write
 * succeeds. Files whose write fails are returned in a list rather than thrown, so an empty list
 * means every write succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata.Models;

namespace rallezo.Services.Metadata;

public sealed class FileDetailsService : IFileDetailsService
{
    private readonly IMetadataService _metadataService;

    public FileDetailsService(IMetadataService metadataService)
    {
        _metadataService = metadataService;
    }

    public FileDetails Read(IFile file)
    {
        var stored = _metadataService.ReadMetadataProperties(file);
        var work = FileWorkDetails.From(file.WorkDetails);

        var partInstruments = file.PartInstruments ?? "";
        var partAbbreviations = file.PartAbbreviations ?? "";
        // Holds the keys of fields that have a value from the file name but none stored in the PDF
        // metadata; the comparison is ordinal because the keys are fixed names.
        var fromFileName = new HashSet<string>(StringComparer.Ordinal);

        TakeFromFileName("Title", stored.Title, work.Title);
        TakeFromFileName("ComposerFirstName", stored.ComposerFirstName, work.ComposerFirstName);
        TakeFromFileName("ComposerLastName", stored.ComposerLastName, work.ComposerLastName);
        TakeFromFileName("ArrangerFirstName", stored.ArrangerFirstName, work.ArrangerFirstName);
        TakeFromFileName("ArrangerLastName", stored.ArrangerLastName, work.ArrangerLastName);
        TakeFromFileName("OrchestratorFirstName", stored.OrchestratorFirstName, work.OrchestratorFirstName);
        TakeFromFileName("OrchestratorLastName", stored.OrchestratorLastName, work.OrchestratorLastName);
        TakeFromFileName("Edition", stored.Edition, work.Edition);
        TakeFromFileName("WorkNumber", stored.WorkNumber, work.WorkNumber);
        TakeFromFileName("Season", stored.Season, work.Season);
        TakeFromFileName("Series", stored.Series, work.Series);
        TakeFromFileName("PartInstruments", stored.PartInstruments, partInstruments);
        TakeFromFileName("PartAbbreviations", stored.PartAbbreviations, partAbbreviations);

        return new FileDetails(work, partInstruments, partAbbreviations, fromFileName);

        void TakeFromFileName(string key, string? storedValue, string value)
        {
            // Only null counts as not stored, so a stored empty string keeps the key out. For
            // example, no stored Title and a name-derived Title of "Requiem" adds "Title".
            if (storedValue is null && value.Length > 0) fromFileName.Add(key);
        }
    }

    public IReadOnlyList<IFile> Save(IFile file, FileWorkDetails work,
        string partInstruments, string partAbbreviations, IEnumerable<IFile> alsoWorkTo)
    {
        var notSaved = new List<IFile>();

        var details = new FileMetadataModel
        {
            PartInstruments = partInstruments,
            PartAbbreviations = partAbbreviations
        };
        work.CopyTo(details);

        // The file object is changed only after the write succeeds, so a failed write leaves its
        // in-memory details as they were.
        if (_metadataService.WriteMetadataProperties(details, file))
        {
            file.WorkDetails = work.ToWorkModel();
            file.PartInstruments = partInstruments;
            file.PartAbbreviations = partAbbreviations;
        }
        else
        {
            notSaved.Add(file);
        }

        // The chosen file is skipped by reference so it is not written twice. The other files get
        // only the work details, and their part fields are left alone.
        foreach (var other in alsoWorkTo.Where(f => !ReferenceEquals(f, file)))
        {
            var otherDetails = new FileMetadataModel();
            work.CopyTo(otherDetails);
            if (_metadataService.WriteMetadataProperties(otherDetails, other))
            {
                other.WorkDetails = work.ToWorkModel();
            }
            else
            {
                notSaved.Add(other);
            }
        }

        return notSaved;
    }
}
