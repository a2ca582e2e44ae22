/*
 * Declares the bindable state of the file settings view model. Most members are reactive
 * properties whose setters raise a change only when the value differs, and those changes feed the
 * WhenAnyValue pipelines wired in the constructor. Read-only members expose the DynamicData
 * mirrors, the ObservableAsPropertyHelper outputs of the preview pipelines and the CanExecute
 * observables that gate the move commands, while FileNameCharacters marks the label and text
 * settings.
 */
#region

using System.Collections.ObjectModel;
using Avalonia;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Settings;
using rallezo.Validation;
using ReactiveUI;
using FileNameComponentModel = rallezo.Services.FileNaming.Models.FileNameComponentModel;

#endregion

namespace rallezo.ViewModels.Settings.File;

public partial class FileSettingsViewModel
{
    #region IReactiveObject Properties

    #region ArrText

    /// <summary>
    /// A whole model; editing its DisplayText in place raises no change here, but the previews
    /// still react through the nested WhenAnyValue path on DisplayText.
    /// </summary>
    [FileNameCharacters]
    public FileNameComponentModel ArrText
    {
        get => _arrText;
        set => this.RaiseAndSetIfChanged(ref _arrText, value);
    }

    #endregion

    #region OrchText

    [FileNameCharacters]
    public FileNameComponentModel OrchText
    {
        get => _orchText;
        set => this.RaiseAndSetIfChanged(ref _orchText, value);
    }

    #endregion

    #region SectionNumberStyle

    /// <summary>
    /// The three number styles feed the combined preview stream, so changing any of them re-renders
    /// all four examples.
    /// </summary>
    public FileNameNumberStyle SectionNumberStyle
    {
        get => _sectionNumberStyle;
        set => this.RaiseAndSetIfChanged(ref _sectionNumberStyle, value);
    }

    #endregion

    #region PlayerWithinOrchestraNumberStyle

    public FileNameNumberStyle PlayerWithinOrchestraNumberStyle
    {
        get => _playerWithinOrchestraNumberStyle;
        set => this.RaiseAndSetIfChanged(ref _playerWithinOrchestraNumberStyle, value);
    }

    #endregion

    #region PlayerWithinSectionNumberStyle

    public FileNameNumberStyle PlayerWithinSectionNumberStyle
    {
        get => _playerWithinSectionNumberStyle;
        set => this.RaiseAndSetIfChanged(ref _playerWithinSectionNumberStyle, value);
    }

    #endregion

    #region PlayerWithinOrchestraNumberStartNumber

    public int PlayerWithinOrchestraNumberStartNumber
    {
        get => _playerWithinOrchestraNumberStartNumber;
        set => this.RaiseAndSetIfChanged(ref _playerWithinOrchestraNumberStartNumber, value);
    }

    #endregion

    #region UseRomanPartNumbers

    /// <summary>
    /// Part of the combined preview stream; a change re-runs InitialiseExamplePlayer through the
    /// ExampleText pipeline, which reapplies this flag to the part abbreviations.
    /// </summary>
    public bool UseRomanPartNumbers
    {
        get => _useRomanPartNumbers;
        set => this.RaiseAndSetIfChanged(ref _useRomanPartNumbers, value);
    }

    #endregion

    #region InUseFileNameComponentViewModels

    /// <summary>
    /// Assigned once by Bind in the constructor and kept in step with InUseFileNameComponents by
    /// that binding.
    /// </summary>
    public ReadOnlyObservableCollection<FileNameComponentViewModel> InUseFileNameComponentViewModels => _inUseFileNameComponentViewModels;

    #endregion

    #region InUseFileNameComponents

    /// <summary>
    /// Replacing the instance would leave the DynamicData mirror bound to the old collection, which
    /// is why the loading code fills it with Clear and AddRange.
    /// </summary>
    public ObservableCollection<FileNameComponentModel> InUseFileNameComponents
    {
        get => _inUseFileNameComponents;
        set => this.RaiseAndSetIfChanged(ref _inUseFileNameComponents, value);
    }

    #endregion

    #region InUseFileNameComponentsVisible

    public IObservable<bool> InUseFileNameComponentsVisible { get; set; }

    #endregion

    #region SelectedInUseFileNameComponentViewModel

    /// <summary>
    /// Null when nothing is selected, which the add methods treat as append and the move logic as
    /// nothing to move.
    /// </summary>
    public FileNameComponentViewModel SelectedInUseFileNameComponentViewModel
    {
        get => _selectedInUseFileNameComponentViewModel;
        set => this.RaiseAndSetIfChanged(ref _selectedInUseFileNameComponentViewModel, value);
    }

    #endregion

    #region NotInUseFileNameComponentViewModels

    public ReadOnlyObservableCollection<FileNameComponentViewModel> NotInUseFileNameComponentViewModels =>
        _notInUseFileNameComponentViewModels;

    #endregion

    #region NotInUseFileNameComponents

    public ObservableCollection<FileNameComponentModel> NotInUseFileNameComponents
    {
        get => _notInUseFileNameComponents;
        set => this.RaiseAndSetIfChanged(ref _notInUseFileNameComponents, value);
    }

    #endregion

    #region NotInUseFileNameComponentsVisible

    public IObservable<bool> NotInUseFileNameComponentsVisible { get; set; }

    #endregion

    #region PunctuationViewModels

    public ReadOnlyObservableCollection<FileNameComponentViewModel> PunctuationViewModels => _punctuationViewModels;

    #endregion

    #region Punctuations

    /// <summary>
    /// Get-only, so the punctuation collection keeps the instance its binding was built on.
    /// </summary>
    public ObservableCollection<FileNameComponentModel> Punctuations => _punctuations;

    #endregion

    #region ExampleWork

    public WorkModel ExampleWork
    {
        get => _exampleWork;
        set => this.RaiseAndSetIfChanged(ref _exampleWork, value);
    }

    #endregion

    #region ExamplePlayer

    /// <summary>
    /// The previews watch nested paths on this player, so edits to its section and player numbers
    /// re-render without replacing the property itself.
    /// </summary>
    public PlayerModel ExamplePlayer
    {
        get => _examplePlayer;
        set => this.RaiseAndSetIfChanged(ref _examplePlayer, value);
    }

    #endregion

    #region DoublingText

    [FileNameCharacters]
    public string DoublingText
    {
        get => _doublingText;
        set => this.RaiseAndSetIfChanged(ref _doublingText, value);
    }

    #endregion

    #region InstrumentAndNumberSeparator

    [FileNameCharacters]
    public string InstrumentAndNumberSeparator
    {
        get => _instrumentAndNumberSeparator;
        set => this.RaiseAndSetIfChanged(ref _instrumentAndNumberSeparator, value);
    }

    #endregion

    #region OverdubAbbreviation

    /// <summary>
    /// Passed to SetPartAbbreviationsAndInstruments on each example player refresh and saved with
    /// the other settings.
    /// </summary>
    public string OverdubAbbreviation
    {
        get => _overdubAbbreviation;
        set => this.RaiseAndSetIfChanged(ref _overdubAbbreviation, value);
    }

    #endregion

    #endregion

    #region OAPH Properties

    #region ExampleComponent

    /// <summary>
    /// The four component strings are templates built from the in-use list, one per ArrOrch value,
    /// and their changes feed the rendered example texts below.
    /// </summary>
    public readonly ObservableAsPropertyHelper<string> _exampleComponent;

    public string ExampleComponent => _exampleComponent.Value;




    #endregion

    #region ExampleNoArrComponent

    public readonly ObservableAsPropertyHelper<string> _exampleNoArrComponent;

    public string ExampleNoArrComponent => _exampleNoArrComponent.Value;




    #endregion

    #region ExampleNoOrchComponent

    public readonly ObservableAsPropertyHelper<string> _exampleNoOrchComponent;

    public string ExampleNoOrchComponent => _exampleNoOrchComponent.Value;




    #endregion

    #region ExampleNoArrOrchComponent

    public readonly ObservableAsPropertyHelper<string> _exampleNoArrOrchComponent;

    public string ExampleNoArrOrchComponent => _exampleNoArrOrchComponent.Value;




    #endregion

    #region ExampleText

    /// <summary>
    /// Rendered example names; each value is null until the combined preview stream first emits.
    /// </summary>
    private readonly ObservableAsPropertyHelper<string> _exampleText;

    public string ExampleText => _exampleText.Value;




    #endregion

    #region ExampleNoArrText

    private readonly ObservableAsPropertyHelper<string> _exampleNoArrText;

    public string ExampleNoArrText => _exampleNoArrText.Value;




    #endregion

    #region ExampleNoOrchText

    private readonly ObservableAsPropertyHelper<string> _exampleNoOrchText;

    public string ExampleNoOrchText => _exampleNoOrchText.Value;




    #endregion

    #region ExampleNoArrOrchText

    private readonly ObservableAsPropertyHelper<string> _exampleNoArrOrchText;

    public string ExampleNoArrOrchText => _exampleNoArrOrchText.Value;




    #endregion

    #endregion

    #region CanExecute

    #region CanMoveLeft

    /// <summary>
    /// Built in the constructor from CanMoveLeftImpl and CanMoveRightImpl and passed to
    /// ReactiveCommand.Create as the commands' canExecute.
    /// </summary>
    public IObservable<bool> CanMoveLeft { get; set; }

    #endregion

    #region CanMoveRight

    public IObservable<bool> CanMoveRight { get; set; }

    #endregion

    #endregion
}
