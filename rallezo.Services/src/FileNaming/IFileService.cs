using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Metadata.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Progress.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace rallezo.Services.FileNaming
{
#nullable disable
    /// <summary>
    /// A service that is responsible for file naming and storage
    /// </summary>
    public interface IFileService
    {
        /// <summary>
        /// Determines whether the specified component is required depending on whether there
        /// is an arranger or orchestrator
        /// </summary>
        Task<bool> IsComponentRequiredAsync(string componentName, Arranger arranger, Orchestrator orchestrator);

        /// <summary>
        /// Determines whether the specified component is required depending on whether there
        /// is an arranger or orchestrator
        /// </summary>
        Task<bool> IsComponentRequiredAsync(string componentName, bool hasArranger, bool hasOrchestrator);

        /// <summary>
        /// Builds the filename naming settings that are global to a single naming invocation.
        /// </summary>
        Task<FileNameGenerationSettings> LoadGenerationSettingsAsync(System.Guid ensembleId);

        /// <summary>
        /// Applies the naming profile to produce one new file name per player file.
        /// </summary>
        IReadOnlyList<FileNameAndMetadataModel> GetNewFiles(
            IEnumerable<PlayerModel> players, WorkModel work, FileNameGenerationSettings settings);

        /// <summary>
        /// Returns the part instruments for the passed in file
        /// </summary>
        Task<string> GetPartInstrumentsFromFileAsync(IFile file);

        /// <summary>
        /// Populates the <see cref="IFile"/> model properties that aren't a result of file naming. This is normally done once
        /// a file has been assigned to an instrument, however, this can also be used if a whole batch of files needs to be
        /// populated for operation that don't use/require file naming.
        /// <para/>This is very useful for generating <see cref="SectionModel"/>s from a set of files for example.
        /// </summary>
        Task PopulatePropertiesAndSetPrintDefaultsAsync(IFile file);

        /// <summary>
        /// Returns the likely <see cref="SectionPrintModel"/> details based on the section naming
        /// components that are listed for the file naming in the Profile page in Settings.
        /// </summary>
        Task<SectionPrintModel> GetSectionPrintSettingsFromFileNameAsync(FileMetadataModel fileMetadata, IFile fileModel);

        /// <summary>
        /// Indicates if any of the files can be renamed
        /// </summary>
        List<FileModel> CanRename(ObservableCollection<FileModel> files);

        /// <summary>
        /// Renames all <see cref="FileModel"/> records in the DB based on the <see cref="FileNameAndMetadataModel"/> values that are passed in.
        /// </summary>
        Task RenameFilesAsync(ObservableCollection<FileModel> files, ObservableCollection<FileNameAndMetadataModel> newFiles,
            ObservableCollection<FileModel> injectedFiles, WorkModel work, IProgress<ProgressReportModel> progress, int startIndex = 0);

        /// <summary>
        /// Undos the file renaming for the file at the specified index
        /// </summary>
        Task UndoFileRenamingAsync(ObservableCollection<FileModel> files, ObservableCollection<FileNameAndMetadataModel> newFiles, int i, ProgressReportModel report, IProgress<ProgressReportModel> progress, IReadOnlyCollection<int> skipped = null);

        /// <summary>
        /// Generates and stores a copy of a file to the data location
        /// </summary>
        Task DuplicateFileAsync(FileModel fileModel, ObservableCollection<FileModel> files);
    }
}
