/*
 * Holds the editable metadata of a work whose details are incomplete, validates each text field,
 * and turns the entered values into a WorkModel. Every field has two validation rules. The first
 * always rejects characters that InvalidFileNameCharacters flags. The second reports "Required"
 * only while EnableValidation is on and the field's matching *Missing flag is set. The *Missing
 * flags are read only when a field or EnableValidation changes, so set them before switching
 * validation on. CanSave follows the overall validation state, and GetWork copies the values,
 * derives arranger and orchestrator presence, and fills blank labels from settings.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Settings;
using rallezo.Domain.Entities;
using rallezo.Lang;
using ReactiveUI.Validation.Extensions;
using rallezo.Validation;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;
using System.Reactive;
using System.Reactive.Subjects;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.States;

namespace rallezo.ViewModels.Pagination;

public class MissingWorkDetailsViewModel : ReactiveValidationObject
{
    private readonly ISettingsService _settingsService;
    private readonly TranslationSource _translationSource;
    /// <summary>
    /// Starts false, so no "Required" error appears until EnableValidation is switched on; the
    /// character rules do not depend on it.
    /// </summary>
    private bool _enableValidation;

    public MissingWorkDetailsViewModel(ISettingsService settingsService, TranslationSource translationSource) : base()
    {
        _settingsService = settingsService;
        _translationSource = translationSource;


        // Emits the combined validity of every rule registered below, so it turns false when any
        // field has a bad character or, with validation enabled, a required field is empty.
        CanSave = this.WhenAnyValue(vm => vm.ValidationContext.IsValid);

        // These eleven character rules run on each value change regardless of EnableValidation,
        // and each shows the message InvalidFileNameCharacters.GetMessage builds from the
        // offending value.
        this.ValidationRule(vm => vm.Title,
           t => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
           InvalidFileNameCharacters.GetMessage);

        this.ValidationRule(vm => vm.Edition,
            e => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(e),
            InvalidFileNameCharacters.GetMessage);

        this.ValidationRule(vm => vm.ComposerLastName,
            clm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(clm),
            InvalidFileNameCharacters.GetMessage);

        this.ValidationRule(vm => vm.ComposerFirstName,
            cfm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(cfm),
            InvalidFileNameCharacters.GetMessage);

        this.ValidationRule(vm => vm.ArrangerLastName,
            alm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(alm),
            InvalidFileNameCharacters.GetMessage);

        this.ValidationRule(vm => vm.ArrangerFirstName,
            afm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(afm),
            InvalidFileNameCharacters.GetMessage);

        this.ValidationRule(vm => vm.OrchestratorLastName,
            olm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(olm),
            InvalidFileNameCharacters.GetMessage);

        this.ValidationRule(vm => vm.OrchestratorFirstName,
            ofm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(ofm),
            InvalidFileNameCharacters.GetMessage);

        this.ValidationRule(vm => vm.WorkNumber,
            ofm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(ofm),
            InvalidFileNameCharacters.GetMessage);

        this.ValidationRule(vm => vm.Season,
            ofm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(ofm),
            InvalidFileNameCharacters.GetMessage);

        this.ValidationRule(vm => vm.Series,
            ofm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(ofm),
            InvalidFileNameCharacters.GetMessage);


        // Each required rule watches both the field and EnableValidation and re-evaluates when
        // either changes. The second lambda argument is ignored because IsFieldValid reads
        // EnableValidation itself. The *Missing flag is read only at those moments, so changing
        // the flag alone does not refresh the error.
        this.ValidationRule(
    viewModel => viewModel.Title,
    this.WhenAnyValue(
        x => x.Title,
        x => x.EnableValidation,
        (r, valid) => IsFieldValid(r, TitleMissing)),
    valid => valid,
    valid => _translationSource["Required"]
);

        this.ValidationRule(
            viewModel => viewModel.Edition,
            this.WhenAnyValue(
                x => x.Edition,
                x => x.EnableValidation,
                (r, valid) => IsFieldValid(r, EditionMissing)),
            valid => valid,
            valid => _translationSource["Required"]
            );


        this.ValidationRule(
            viewModel => viewModel.ComposerLastName,
            this.WhenAnyValue(
                x => x.ComposerLastName,
                x => x.EnableValidation,
                (r, valid) => IsFieldValid(r, ComposerLastNameMissing)),
            valid => valid,
            valid => _translationSource["Required"]
            );


        this.ValidationRule(
            viewModel => viewModel.ComposerFirstName,
            this.WhenAnyValue(
                x => x.ComposerFirstName,
                x => x.EnableValidation,
                (r, valid) => IsFieldValid(r, ComposerFirstNameMissing)),
            valid => valid,
            valid => _translationSource["Required"]
            );


        // Arranger and orchestrator names pass optional = true, which makes IsFieldValid return
        // true whatever the value, so these four rules never raise "Required"; only their
        // character rules can fail.
        this.ValidationRule(
            viewModel => viewModel.ArrangerLastName,
            this.WhenAnyValue(
                x => x.ArrangerLastName,
                x => x.EnableValidation,
                (r, valid) => IsFieldValid(r, ArrangerLastNameMissing, true)),
            valid => valid,
            valid => _translationSource["Required"]
            );


        this.ValidationRule(
            viewModel => viewModel.ArrangerFirstName,
            this.WhenAnyValue(
                x => x.ArrangerFirstName,
                x => x.EnableValidation,
                (r, valid) => IsFieldValid(r, ArrangerFirstNameMissing, true)),
            valid => valid,
            valid => _translationSource["Required"]
            );


        this.ValidationRule(
            viewModel => viewModel.OrchestratorLastName,
            this.WhenAnyValue(
                x => x.OrchestratorLastName,
                x => x.EnableValidation,
                (r, valid) => IsFieldValid(r, OrchestratorLastNameMissing, true)),
            valid => valid,
            valid => _translationSource["Required"]
            );


        this.ValidationRule(
            viewModel => viewModel.OrchestratorFirstName,
            this.WhenAnyValue(
                x => x.OrchestratorFirstName,
                x => x.EnableValidation,
                (r, valid) => IsFieldValid(r, OrchestratorFirstNameMissing, true)),
            valid => valid,
            valid => _translationSource["Required"]
            );


        this.ValidationRule(
            viewModel => viewModel.WorkNumber,
            this.WhenAnyValue(
                x => x.WorkNumber,
                x => x.EnableValidation,
                (r, valid) => IsFieldValid(r, WorkNumberMissing)),
            valid => valid,
            valid => _translationSource["Required"]
            );


        this.ValidationRule(
            viewModel => viewModel.Season,
            this.WhenAnyValue(
                x => x.Season,
                x => x.EnableValidation,
                (r, valid) => IsFieldValid(r, SeasonMissing)),
            valid => valid,
            valid => _translationSource["Required"]
            );


        this.ValidationRule(
            viewModel => viewModel.Series,
            this.WhenAnyValue(
                x => x.Series,
                x => x.EnableValidation,
                (r, valid) => IsFieldValid(r, SeriesMissing)),
            valid => valid,
            valid => _translationSource["Required"]
            );

    }

    /// <summary>
    /// Returns false only when validation is on, the field was flagged missing, it is not optional,
    /// and the value is null or empty. Example: EnableValidation true, TitleMissing true and Title
    /// "" give false and the "Required" message. Title " " gives true, because only emptiness is
    /// checked, not whitespace.
    /// </summary>
    private bool IsFieldValid(string value, bool valueMissing, bool optional = false)
    {
        return !EnableValidation || !valueMissing || optional || !string.IsNullOrEmpty(value);
    }

    /// <summary>
    /// Copies the current field values into a new WorkModel; it does not check validity itself.
    /// </summary>
    public async Task<WorkModel> GetWork()
    {
        // An arranger or orchestrator counts as present when either of its names has a
        // non-whitespace character. For example, ArrangerFirstName " " and ArrangerLastName ""
        // give Arranger.no.
        var workModel = new WorkModel()
        {
            Title = Title,
            Edition = Edition,
            ComposerLastName = ComposerLastName,
            ComposerFirstName = ComposerFirstName,
            OrchestratorLastName = OrchestratorLastName,
            OrchestratorFirstName = OrchestratorFirstName,
            ArrangerLastName = ArrangerLastName,
            ArrangerFirstName = ArrangerFirstName,
            HasArranger = !string.IsNullOrWhiteSpace(ArrangerFirstName) || !string.IsNullOrWhiteSpace(ArrangerLastName)
                ? Arranger.yes
                : Arranger.no,
            HasOrchestrator =
                !string.IsNullOrWhiteSpace(OrchestratorFirstName) || !string.IsNullOrWhiteSpace(OrchestratorLastName)
                    ? Orchestrator.yes
                    : Orchestrator.no,
            OrchLabel = OrchLabel,
            ArrLabel = ArrLabel,
            WorkNumber = WorkNumber,
            Season = Season,
            Series = Series,
        };

        // When an arranger is present but no label was given, the label comes from the
        // "FileSettings.ArrText" setting, with an empty string if its DisplayText is null. When no
        // arranger is present, the label is cleared, so the returned model carries no arranger
        // label without an arranger name.
        if (workModel.HasArranger == Arranger.yes && string.IsNullOrWhiteSpace(workModel.ArrLabel))
        {
            var setting =
                await _settingsService.ReadSettingAsync<FileNameComponentModel>("FileSettings.ArrText");
            workModel.ArrLabel = setting.DisplayText ?? "";
        }
       else if (workModel.HasArranger == Arranger.no)
            workModel.ArrLabel = string.Empty;

        // Same rule for the orchestrator label, read from "FileSettings.OrchText".
        if (workModel.HasOrchestrator == Orchestrator.yes && string.IsNullOrWhiteSpace(workModel.OrchLabel))
        {
            var setting =
                await _settingsService.ReadSettingAsync<FileNameComponentModel>("FileSettings.OrchText");
            workModel.OrchLabel = setting.DisplayText ?? "";
        }
        else if (workModel.HasOrchestrator == Orchestrator.no)
            workModel.OrchLabel = string.Empty;

        return workModel;
    }

    /// <summary>
    /// Fields start as empty strings, so the character rules and IsFieldValid see "" rather than
    /// null before anything is entered.
    /// </summary>
    private string _title = "";
    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }
    /// <summary>
    /// TitleMissing and the other *Missing flags are plain properties without change notification.
    /// They decide whether the matching field is required and feed HasMissingProperties.
    /// </summary>
    public bool TitleMissing { get; set; }

    private string _composerLastName = "";
    public string ComposerLastName
    {
        get => _composerLastName;
        set => this.RaiseAndSetIfChanged(ref _composerLastName, value);
    }

    public bool ComposerLastNameMissing { get; set; }

    private string _composerFirstName = "";

    public string ComposerFirstName
    {
        get => _composerFirstName;
        set => this.RaiseAndSetIfChanged(ref _composerFirstName, value);
    }
    public bool ComposerFirstNameMissing { get; set; }

    private string _arrangerLastName = "";
    public string ArrangerLastName
    {
        get => _arrangerLastName;
        set => this.RaiseAndSetIfChanged(ref _arrangerLastName, value);
    }

    public bool ArrangerLastNameMissing { get; set; }

    private string _arrangerFirstName = "";
    public string ArrangerFirstName
    {
        get => _arrangerFirstName;
        set => this.RaiseAndSetIfChanged(ref _arrangerFirstName, value);
    }

    public bool ArrangerFirstNameMissing { get; set; }

    private string _orchestratorLastName = "";
    public string OrchestratorLastName
    {
        get => _orchestratorLastName;
        set => this.RaiseAndSetIfChanged(ref _orchestratorLastName, value);
    }

    public bool OrchestratorLastNameMissing { get; set; }

    private string _orchestratorFirstName = "";
    public string OrchestratorFirstName
    {
        get => _orchestratorFirstName;
        set => this.RaiseAndSetIfChanged(ref _orchestratorFirstName, value);
    }

    public bool OrchestratorFirstNameMissing { get; set; }

    private string _edition = "";
    public string Edition
    {
        get => _edition;
        set => this.RaiseAndSetIfChanged(ref _edition, value);
    }

    public bool EditionMissing { get; set; }

    /// <summary>
    /// OrchLabel and ArrLabel have no validation rules and raise no change notification. GetWork
    /// may replace or clear them in the model it returns, but it leaves these properties unchanged.
    /// </summary>
    public string OrchLabel { get; set; }

    public string ArrLabel { get; set; }

    private string _workNumber = "";
    public string WorkNumber
    {
        get => _workNumber;
        set => this.RaiseAndSetIfChanged(ref _workNumber, value);
    }

    public bool WorkNumberMissing { get; set; }

    private string _season = "";
    public string Season
    {
        get => _season;
        set => this.RaiseAndSetIfChanged(ref _season, value);
    }

    public bool SeasonMissing { get; set; }

    private string _series = "";
    public string Series
    {
        get => _series;
        set => this.RaiseAndSetIfChanged(ref _series, value);
    }

    public bool SeriesMissing { get; set; }

    public IObservable<bool> CanSave { get; }

    /// <summary>
    /// Toggling this re-runs every required rule through the WhenAnyValue subscriptions set up in
    /// the constructor.
    /// </summary>
    public bool EnableValidation
    {
        get => _enableValidation;
        set => this.RaiseAndSetIfChanged(ref _enableValidation, value);
    }

    /// <summary>
    /// True when at least one field was flagged missing, whether or not its current value has since
    /// been filled in.
    /// </summary>
    public bool HasMissingProperties =>
        TitleMissing
        || EditionMissing
        || ComposerFirstNameMissing
        || ComposerLastNameMissing
        || ArrangerFirstNameMissing
        || ArrangerLastNameMissing
        || OrchestratorFirstNameMissing
        || OrchestratorLastNameMissing
        || WorkNumberMissing
        || SeasonMissing
        || SeriesMissing;
}
