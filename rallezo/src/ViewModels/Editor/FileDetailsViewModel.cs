/*
 * Lets the user edit a work's details and part names for one file, then save them to that file
 * alone or to all files. The constructor reads the stored details once and wraps each value in a
 * field that also records whether the value came from the file name. Saving first asks the caller
 * to prepare the files that will change. It then runs the save through an optional wrapper,
 * notifies the caller, and closes the dialog only when no file failed. Cancel closes the dialog
 * through the same Closed stream without saving.
 */
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata;
using rallezo.Services.Metadata.Models;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor;

/// <summary>
/// One editable detail value, plus a fixed flag saying whether the value came from the file name.
/// </summary>
public sealed class FileDetailField : ReactiveObject
{
    private string _value;

    public FileDetailField(string value, bool isFromFileName)
    {
        _value = value;
        IsFromFileName = isFromFileName;
    }

    public string Value
    {
        get => _value;
        // A null assignment is stored as an empty string, so the Trim calls in Work never meet
        // null.
        set => this.RaiseAndSetIfChanged(ref _value, value ?? "");
    }

    public bool IsFromFileName
    {
        get;
    }
}

public sealed class FileDetailsViewModel : ReactiveObject
{
    private readonly IFileDetailsService _fileDetailsService;
    private readonly IFile _file;
    private readonly IReadOnlyList<IFile> _allFiles;
    /// <summary>
    /// Receives the files about to change. Returning false stops the save before anything is
    /// written.
    /// </summary>
    private readonly Func<IReadOnlyList<IFile>, Task<bool>> _prepareToChange;
    private readonly Action _saved;
    /// <summary>
    /// Wrapper that the save runs inside. When none is given, it defaults to calling the save
    /// directly.
    /// </summary>
    private readonly Func<Func<Task>, Task> _asStep;
    private readonly Subject<Unit> _closed = new();
    private bool _applyToAllFiles;

    public FileDetailsViewModel(
        IFileDetailsService fileDetailsService,
        IFile file,
        IReadOnlyList<IFile> allFiles,
        Func<IReadOnlyList<IFile>, Task<bool>> prepareToChange,
        Action saved,
        Func<Func<Task>, Task>? asStep = null)
    {
        _fileDetailsService = fileDetailsService;
        _file = file;
        _allFiles = allFiles;
        _prepareToChange = prepareToChange;
        _saved = saved;
        _asStep = asStep ?? (save => save());

        var details = fileDetailsService.Read(file);
        var work = details.Work;
        Title = Detail("Title", work.Title);
        ComposerFirstName = Detail("ComposerFirstName", work.ComposerFirstName);
        ComposerLastName = Detail("ComposerLastName", work.ComposerLastName);
        ArrangerFirstName = Detail("ArrangerFirstName", work.ArrangerFirstName);
        ArrangerLastName = Detail("ArrangerLastName", work.ArrangerLastName);
        OrchestratorFirstName = Detail("OrchestratorFirstName", work.OrchestratorFirstName);
        OrchestratorLastName = Detail("OrchestratorLastName", work.OrchestratorLastName);
        Edition = Detail("Edition", work.Edition);
        WorkNumber = Detail("WorkNumber", work.WorkNumber);
        Season = Detail("Season", work.Season);
        Series = Detail("Series", work.Series);
        PartInstruments = Detail("PartInstruments", details.PartInstruments);
        PartAbbreviations = Detail("PartAbbreviations", details.PartAbbreviations);

        SaveCommand = ReactiveCommand.CreateFromTask<bool>(SaveAsync);
        CancelCommand = ReactiveCommand.Create(() => _closed.OnNext(Unit.Default));

        // A field is flagged when its key is listed in FromFileName. For example, if "Title" is
        // listed, Title.IsFromFileName is true.
        FileDetailField Detail(string key, string value) => new(value, details.FromFileName.Contains(key));
    }
    
    public string FileName => _file.FileNameExtension;
    public FileDetailField Title { get; }
    public FileDetailField ComposerFirstName { get; }
    public FileDetailField ComposerLastName { get; }
    public FileDetailField ArrangerFirstName { get; }
    public FileDetailField ArrangerLastName { get; }
    public FileDetailField OrchestratorFirstName { get; }
    public FileDetailField OrchestratorLastName { get; }
    public FileDetailField Edition { get; }
    public FileDetailField WorkNumber { get; }
    public FileDetailField Season { get; }
    public FileDetailField Series { get; }
    public FileDetailField PartInstruments { get; }
    public FileDetailField PartAbbreviations { get; }

    public bool ApplyToAllFiles
    {
        get => _applyToAllFiles;
        set
        {
            this.RaiseAndSetIfChanged(ref _applyToAllFiles, value);
            // ShowsPartDetails is derived from this value and has no setter, so its change is
            // raised here. Part details are shown only when saving to one file.
            this.RaisePropertyChanged(nameof(ShowsPartDetails));
        }
    }

    public bool ShowsPartDetails => !ApplyToAllFiles;

    public ReactiveCommand<Unit, bool> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public IObservable<Unit> Closed => _closed;

    /// <summary>
    /// Trims every value, so leading and trailing spaces are never saved.
    /// </summary>
    private FileWorkDetails Work() => new(
        Title.Value.Trim(), ComposerFirstName.Value.Trim(), ComposerLastName.Value.Trim(),
        ArrangerFirstName.Value.Trim(), ArrangerLastName.Value.Trim(), OrchestratorFirstName.Value.Trim(),
        OrchestratorLastName.Value.Trim(), Edition.Value.Trim(), WorkNumber.Value.Trim(), Season.Value.Trim(), Series.Value.Trim());

    private async Task<bool> SaveAsync()
    {
        // Other files are passed only when applying to all files. Otherwise the save touches just
        // the current file.
        IReadOnlyList<IFile> others = ApplyToAllFiles ? _allFiles : [];
        // The prepare step gets the current file alone, or the full file list when applying to all
        // files.
        if (!await _prepareToChange(ApplyToAllFiles ? _allFiles : [_file]))
            return false;

        IReadOnlyList<IFile>? notSaved = null;
        await _asStep(() =>
        {
            notSaved = _fileDetailsService.Save(
                _file, Work(), PartInstruments.Value.Trim(), PartAbbreviations.Value.Trim(), others);
            return Task.CompletedTask;
        });
        // Called even when some files failed, so the caller is notified after a partial save as
        // well.
        _saved();
        // The pattern matches when notSaved is null or has entries. Only an empty list counts as
        // success, so otherwise the dialog stays open and the command returns false.
        if (notSaved is not { Count: 0 })
            return false;

        _closed.OnNext(Unit.Default);
        return true;
    }

}
