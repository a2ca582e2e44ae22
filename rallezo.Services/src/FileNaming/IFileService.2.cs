/*
 * Contract for building new part file names from work and player details, and for renaming,
 * undoing, duplicating and preparing files. Name templates are made of component tokens, which
 * ReplaceComponents and ReplaceWorkComponents replace with real values. GetNewFiles gives the name
 * and metadata for each player, and RenameFilesAsync applies them to the file list while reporting
 * progress. Work is an alias of WorkModel, so both names in this interface mean the same type.
 */
using DynamicData;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Collections;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Metadata.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Progress.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Work = rallezo.Services.FileNaming.Models.WorkModel;

namespace rallezo.Services.FileNaming;

public interface IFileService
{
    string BuildComponentString(IEnumerable<IFileNameComponent> components, ArrOrch type, FileNameComponentModel arrText, FileNameComponentModel orchText);
    Task<bool> IsComponentRequiredAsync(string componentName, Arranger arranger, Orchestrator orchestrator);
    /// <summary>
    /// The two overloads differ only in how the presence of an arranger and an orchestrator is
    /// given: as objects or as flags.
    /// </summary>
    Task<bool> IsComponentRequiredAsync(string componentName, bool hasArranger, bool hasOrchestrator);
    Task<string> GetTemplateString(bool hasArranger, bool hasOrchestrator);
    Task<string> GetTemplateString(WorkModel work);
    IEnumerable<FileNameComponentModel> GetPunctuation();
    Task<string> ReplaceComponents(string input, Work work, PlayerModel player);
    /// <summary>
    /// Synchronous overload that takes the arranger and orchestrator texts and the three number
    /// styles as arguments, where the two-argument overload returns a Task.
    /// </summary>
    string ReplaceComponents(
        string Input,
        Work work,
        PlayerModel player,
        FileNameComponentModel arrText,
        FileNameComponentModel orchText,
        FileNameNumberStyle sectionNumberStyle,
        FileNameNumberStyle playerWithinOrcehstraNumberStyle,
        FileNameNumberStyle playerWithinSectionNumberStyle);
    Task<IEnumerable<FileNameAndMetadataModel>> GetNewFiles(IEnumerable<PlayerModel> players, Work work);
    Task<string> GetPartInstrumentsFromFileAsync(IFile file);
    Task PopulatePropertiesAndSetPrintDefaultsAsync(IFile file);
    Task<SectionPrintModel> GetSectionPrintSettingsFromFileNameAsync(FileMetadataModel fileMetadata, IFile fileModel);
    List<FileModel> CanRename(ObservableCollection<FileModel> files);
    /// <summary>
    /// startIndex, which defaults to 0, lets renaming start partway through the list; injected
    /// files are passed as a separate collection.
    /// </summary>
    Task RenameFilesAsync(ObservableCollection<FileModel> files,
        ObservableCollection<FileNameAndMetadataModel> newFiles,
        ObservableCollection<FileModel> injectedFiles,
        Work work,
        IProgress<ProgressReportModel> progress,
        int startIndex = 0);
    /// <summary>
    /// Takes an index i, the current progress report and an optional progress sink, alongside the
    /// file list and the list of new names.
    /// </summary>
    Task UndoFileRenamingAsync(ObservableCollection<FileModel> files, ObservableCollection<FileNameAndMetadataModel> newFiles, int i, ProgressReportModel report, IProgress<ProgressReportModel>? progress);
    string ReplaceWorkComponents(string input, Work work, bool replaceWithEmptyString = false);
    /// <summary>
    /// This overload also takes property names to leave untouched; replaceWithEmptyString defaults
    /// to false in both overloads.
    /// </summary>
    string ReplaceWorkComponents(string input, Work work, IEnumerable<string> excludedProperties, bool replaceWithEmptyString = false);
    Task DuplicateFileAsync(FileModel fileModel, ObservableCollection<FileModel> files);
}
