/*
 * Collects the work details a user types, checks each text field with two rules and copies the
 * result into a WorkModel. The first rule rejects bad file-name characters and is always active.
 * The second fails only when EnableValidation is on, the field's Missing flag is set, the field is
 * not optional and the value is empty. CanSave follows the combined state of all rules. The rules
 * re-run only when a value or EnableValidation changes, so the Missing flags must be set before
 * either of those.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Settings;
using rallezo.Validation;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels.Pagination;

/// <summary>
/// Deriving from ReactiveValidationObject means the rules added in the constructor feed
/// ValidationContext and the per-property errors that a view can bind to.
/// </summary>
public class MissingWorkDetailsViewModel : ReactiveValidationObject
{
    private readonly ISettingsService _settingsService;
    private readonly TranslationSource _translationSource;

    public MissingWorkDetailsViewModel(
        ISettingsService settingsService,
        TranslationSource translationSource)
    {
        _settingsService = settingsService;
        _translationSource = translationSource;

        // Emits the current overall validity and emits again whenever a rule changes it. With
        // validation off and no bad characters, every rule passes, so it emits true.
        CanSave = this.WhenAnyValue(vm => vm.ValidationContext.IsValid);

        // There is one character rule per text field, and none of them looks at EnableValidation
        // or the Missing flags. A bad character therefore blocks saving even in an optional field
        // or in one that was not flagged as missing.
        this.ValidationRule(vm => vm.Title,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );

        this.ValidationRule(vm => vm.Edition,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );

        this.ValidationRule(vm => vm.ComposerLastName,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );

        this.ValidationRule(vm => vm.ComposerFirstName,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );

        this.ValidationRule(vm => vm.ArrangerLastName,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );

        this.ValidationRule(vm => vm.ArrangerFirstName,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );

        this.ValidationRule(vm => vm.OrchestratorLastName,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );

        this.ValidationRule(vm => vm.OrchestratorFirstName,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );

        this.ValidationRule(vm => vm.WorkNumber,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );

        this.ValidationRule(vm => vm.Season,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );

        this.ValidationRule(vm => vm.Series,
            (string t) => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t),
            InvalidFileNameCharacters.GetMessage
        );


        // The enable argument is unused inside the selector. Listing EnableValidation in
        // WhenAnyValue still makes the rule re-run when validation is switched on or off, and
        // IsFieldValid then reads the property itself. Changing only TitleMissing does not re-run
        // the rule.
        this.ValidationRule(
            vm => vm.Title,
            this.WhenAnyValue(vm => vm.Title, vm => vm.EnableValidation, (title, enable) => IsFieldValid(title, TitleMissing)),
            valid => valid,
            _ => _translationSource["Required"]);
        this.ValidationRule(
            vm => vm.Edition,
            this.WhenAnyValue(vm => vm.Edition, vm => vm.EnableValidation, (edition, enable) => IsFieldValid(edition, EditionMissing)),
            valid => valid,
            _ => _translationSource["Required"]);
        this.ValidationRule(
            vm => vm.ComposerLastName,
            this.WhenAnyValue(vm => vm.ComposerLastName, vm => vm.EnableValidation, (composerLastName, enable) => IsFieldValid(composerLastName, ComposerLastNameMissing)),
            valid => valid,
            _ => _translationSource["Required"]);
        this.ValidationRule(
            vm => vm.ComposerFirstName,
            this.WhenAnyValue(vm => vm.ComposerFirstName, vm => vm.EnableValidation, (composerFirstName, enable) => IsFieldValid(composerFirstName, ComposerFirstNameMissing)),
            valid => valid,
            _ => _translationSource["Required"]);
        // The arranger and orchestrator rules pass optional as true, so IsFieldValid returns true
        // for them whatever the value. Only the character rule can mark these four fields invalid.
        this.ValidationRule(
            vm => vm.ArrangerLastName,
            this.WhenAnyValue(vm => vm.ArrangerLastName, vm => vm.EnableValidation, (arrangerLastName, enable) => IsFieldValid(arrangerLastName, ArrangerLastNameMissing, true)),
            valid => valid,
            _ => _translationSource["Required"]);
        this.ValidationRule(
            vm => vm.ArrangerFirstName,
            this.WhenAnyValue(vm => vm.ArrangerFirstName, vm => vm.EnableValidation, (arrangerFirstName, enable) => IsFieldValid(arrangerFirstName, ArrangerFirstNameMissing, true)),
            valid => valid,
            _ => _translationSource["Required"]);
        this.ValidationRule(
            vm => vm.OrchestratorLastName,
            this.WhenAnyValue(vm => vm.OrchestratorLastName, vm => vm.EnableValidation, (orchestratorLastName, enable) => IsFieldValid(orchestratorLastName, OrchestratorLastNameMissing, true)),
            valid => valid,
            _ => _translationSource["Required"]);
        this.ValidationRule(
            vm => vm.OrchestratorFirstName,
            this.WhenAnyValue(vm => vm.OrchestratorFirstName, vm => vm.EnableValidation, (orchestratorFirstName, enable) => IsFieldValid(orchestratorFirstName, OrchestratorFirstNameMissing, true)),
            valid => valid,
            _ => _translationSource["Required"]);
        // Work number, season and series behave like title: each one is required only while its
        // Missing flag is set and validation is on.
        this.ValidationRule(
            vm => vm.WorkNumber,
            this.WhenAnyValue(vm => vm.WorkNumber, vm => vm.EnableValidation, (workNumber, enable) => IsFieldValid(workNumber, WorkNumberMissing)),
            valid => valid,
            _ => _translationSource["Required"]);
        this.ValidationRule(
            vm => vm.Season,
            this.WhenAnyValue(vm => vm.Season, vm => vm.EnableValidation, (season, enable) => IsFieldValid(season, SeasonMissing)),
            valid => valid,
            _ => _translationSource["Required"]);
        this.ValidationRule(
            vm => vm.Series,
            this.WhenAnyValue(vm => vm.Series, vm => vm.EnableValidation, (series, enable) => IsFieldValid(series, SeriesMissing)),
            valid => valid,
            _ => _translationSource["Required"]);
    }

    /// <summary>
    /// Returns false only when validation is on, the field is flagged missing and the field is not
    /// optional. Example: EnableValidation true, TitleMissing true and Title "" give false, so the
    /// translated Required text is shown. With Title "  " the result is true, because only null or
    /// empty fails, not whitespace.
    /// </summary>
    private bool IsFieldValid(string value, bool valueMissing, bool optional = false)
    {
        if (!EnableValidation)
        {
            return true;
        }

        // If not a missing field, the value doesn't matter. This object is used for validating many fields, therefore it can have a lot of missing fields but only
        // check the missing ones
        if (!valueMissing)
        {
            return true;
        }

        // If this is an optional field, we don't care if it's valid
        if (optional)
        {
            return true;
        }

        // We have a missing field, so we need to validate.
        return !string.IsNullOrEmpty(value);
    }

    /// <summary>
    /// Copies the current values into a new WorkModel without awaiting anything and without
    /// checking validity, so callers gate the call on CanSave. HasArranger is Yes when either
    /// arranger name has non-whitespace text: first "" and last "Smith" give Yes, both "  " give
    /// No. The whitespace-only names are still copied as they are. HasOrchestrator is worked out
    /// the same way from the orchestrator names.
    /// </summary>
    public async Task<WorkModel> GetWork()
    {
        var work = new WorkModel
        {
            Title = Title,
            Edition = Edition,
            ComposerLastName = ComposerLastName,
            ComposerFirstName = ComposerFirstName,
            OrchestratorLastName = OrchestratorLastName,
            OrchestratorFirstName = OrchestratorFirstName,
            ArrangerLastName = ArrangerLastName,
            ArrangerFirstName = ArrangerFirstName,
            HasArranger = !string.IsNullOrWhiteSpace(ArrangerFirstName) || !string.IsNullOrWhiteSpace(ArrangerLastName) ? Arranger.Yes : Arranger.No,
            HasOrchestrator = !string.IsNullOrWhiteSpace(OrchestratorFirstName) || !string.IsNullOrWhiteSpace(OrchestratorLastName) ? Orchestrator.Yes : Orchestrator.No,
            WorkNumber = WorkNumber,
            Season = Season,
            Series = Series
        };

        return work;
    }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }
    /// <summary>
    /// TitleMissing and the other Missing flags raise no change notice. The required rules and
    /// HasMissingProperties read them only when something else causes a re-evaluation.
    /// </summary>
    public bool TitleMissing { get; set; }
    public string ComposerLastName
    {
        get => _composerLastName;
        set => this.RaiseAndSetIfChanged(ref _composerLastName, value);
    }
    public bool ComposerLastNameMissing { get; set; }
    public string ComposerFirstName
    {
        get => _composerFirstName;
        set => this.RaiseAndSetIfChanged(ref _composerFirstName, value);
    }
    public bool ComposerFirstNameMissing { get; set; }
    public string ArrangerLastName
    {
        get => _arrangerLastName;
        set => this.RaiseAndSetIfChanged(ref _arrangerLastName, value);
    }
    public bool ArrangerLastNameMissing { get; set; }
    public string ArrangerFirstName
    {
        get => _arrangerFirstName;
        set => this.RaiseAndSetIfChanged(ref _arrangerFirstName, value);
    }
    public bool ArrangerFirstNameMissing { get; set; }

    public string OrchestratorLastName
    {
        get => _orchestratorLastName;
        set => this.RaiseAndSetIfChanged(ref _orchestratorLastName, value);
    }
    public bool OrchestratorLastNameMissing { get; set; }
    public string OrchestratorFirstName
    {
        get => _orchestratorFirstName;
        set => this.RaiseAndSetIfChanged(ref _orchestratorFirstName, value);
    }
    public bool OrchestratorFirstNameMissing { get; set; }

    public string Edition
    {
        get => _edition;
        set => this.RaiseAndSetIfChanged(ref _edition, value);
    }
    public bool EditionMissing { get; set; }
    public string WorkNumber
    {
        get => _workNumber;
        set => this.RaiseAndSetIfChanged(ref _workNumber, value);
    }
    public bool WorkNumberMissing { get; set; }
    public string Season
    {
        get => _season;
        set => this.RaiseAndSetIfChanged(ref _season, value);
    }
    public bool SeasonMissing { get; set; }
    public string Series
    {
        get => _series;
        set => this.RaiseAndSetIfChanged(ref _series, value);
    }
    public bool SeriesMissing { get; set; }
    /// <summary>
    /// Exposes the ValidationContext.IsValid stream that the constructor builds.
    /// </summary>
    public IObservable<bool> CanSave { get; }

    /// <summary>
    /// False by default, and while it is off every required rule passes. Setting it to true re-runs
    /// all the required rules against the current values and Missing flags.
    /// </summary>
    public bool EnableValidation
    {
        get => _enableValidation;
        set => this.RaiseAndSetIfChanged(ref _enableValidation, value);
    }

    /// <summary>
    /// Recomputed on every read from the eleven Missing flags; the class raises no change notice
    /// for it, so a binding does not refresh when a flag changes later.
    /// </summary>
    public bool HasMissingProperties => TitleMissing || EditionMissing || ComposerFirstNameMissing || ComposerLastNameMissing ||
                                        ArrangerFirstNameMissing || ArrangerLastNameMissing || OrchestratorFirstNameMissing || OrchestratorLastNameMissing || WorkNumberMissing ||
                                        SeasonMissing || SeriesMissing;

    /// <summary>
    /// The default of false keeps the required rules passing until a caller turns validation on.
    /// </summary>
    private bool _enableValidation;
    /// <summary>
    /// The text fields start as empty strings, not null. A field that is flagged missing therefore
    /// fails its required rule as soon as validation is turned on, even before the user types
    /// anything.
    /// </summary>
    private string _title = "";
    private string _composerLastName = "";
    private string _composerFirstName = "";
    private string _arrangerLastName = "";
    private string _arrangerFirstName = "";
    private string _orchestratorLastName = "";
    private string _orchestratorFirstName = "";
    private string _edition = "";
    private string _workNumber = "";
    private string _season = "";
    private string _series = "";
}
