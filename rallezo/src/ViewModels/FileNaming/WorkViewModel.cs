using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using rallezo.Services.FileNaming;
using rallezo.Validation;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using System.Reactive.Threading.Tasks;
using rallezo.Domain.Entities;
using ReactiveUI.Validation.Formatters.Abstractions;
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels.FileNaming;

/// <summary>
/// ViewModel responsible for the naming of the work
/// </summary>
public class WorkViewModel : ViewModelBase
{
    private readonly ObservableAsPropertyHelper<string> _fullAuthorshipInfo;
    private readonly IFileService _fileService;
    private readonly TranslationSource _translationSource;
    
    private Arranger _hasArranger;
    private Orchestrator _hasOrchestrator;
    private bool _enableValidation;

    private string _title = "";
    private string _composerLastName = "";
    private string _composerFirstName = "";
    private string _arrangerLastName = "";
    private string _arrangerFirstName = "";
    private string _orchestratorLastName = "";
    private string _orchestratorFirstName = "";
    private string _edition = "";
    private Bowings _hasBowings;
    /// <summary>
    /// Used as the stored default only; GetFullAuthorshipInfo always writes the literal "arr." and
    /// "orch." in the authorship line, so editing these labels changes only what GetWork passes on.
    /// </summary>
    private string _orchLabel = "orch.";
    private string _arrLabel = "arr."; 
    private string _workNumber = "";
    private string _season = "";
    private string _series = "";

    public WorkViewModel(
        IFileService fileService,
        TranslationSource translationSource)
    {
        _translationSource = translationSource;
        _fileService = fileService;
        
        //formats the full authorship info for the author block separated by non break space
        _fullAuthorshipInfo = this.WhenAnyValue(x => x.ComposerLastName, x => x.ComposerFirstName,
            x => x.ArrangerLastName, x => x.ArrangerFirstName, x => x.OrchestratorLastName, x => x.OrchestratorFirstName,
            x=> x.HasArranger, x => x.HasOrchestrator)
            .Select(x => GetFullAuthorshipInfo())
            .ToProperty(this, vm => vm.FullAuthorshipInfo);

        //basic reactive validation logic to make it easier to read the rules
        this.ValidationRule(vm => vm.Title, t => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(t), InvalidFileNameCharacters.GetMessage);
        // Every text field gets the same file-name character check because each one can end up in
        // a generated file name. These rules run on every change, whatever the value of
        // EnableValidation.
        this.ValidationRule(vm => vm.Edition, e => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(e), InvalidFileNameCharacters.GetMessage);
        this.ValidationRule(vm => vm.ComposerLastName, clm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(clm), InvalidFileNameCharacters.GetMessage);
        this.ValidationRule(vm => vm.ComposerFirstName, cfm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(cfm), InvalidFileNameCharacters.GetMessage);
        this.ValidationRule(vm => vm.ArrangerLastName, alm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(alm), InvalidFileNameCharacters.GetMessage);
        this.ValidationRule(vm => vm.ArrangerFirstName, afm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(afm), InvalidFileNameCharacters.GetMessage);
        this.ValidationRule(vm => vm.OrchestratorLastName, olm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(olm), InvalidFileNameCharacters.GetMessage);
        this.ValidationRule(vm => vm.OrchestratorFirstName, ofm => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(ofm), InvalidFileNameCharacters.GetMessage);
        this.ValidationRule(vm => vm.WorkNumber, e => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(e), InvalidFileNameCharacters.GetMessage);
        this.ValidationRule(vm => vm.Season, e => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(e), InvalidFileNameCharacters.GetMessage);
        this.ValidationRule(vm => vm.Series, e => !InvalidFileNameCharacters.HasInvalidFileNameCharacters(e), InvalidFileNameCharacters.GetMessage);

        // The required-field rules are asynchronous. ComponentRequired gets the field name as a
        // string key together with the file service, and EnableValidation is passed through so it
        // can switch the check off.
        this.ValidationRule(
            vm => vm.Title,
            this.WhenAnyValue(x => x.Title, x => x.EnableValidation)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "Title", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);
        
        this.ValidationRule(
            vm => vm.Edition,
            this.WhenAnyValue(x => x.Edition, x => x.EnableValidation)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "Edition", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);
        
        // SelectMany does not cancel an earlier check, so if answers arrive out of order, a result
        // from an older value can replace a newer one.
        this.ValidationRule(
            vm => vm.ComposerLastName,
            this.WhenAnyValue(x => x.ComposerLastName, x => x.EnableValidation)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "ComposerLastName", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);
        
        this.ValidationRule(
            vm => vm.ComposerFirstName,
            this.WhenAnyValue(x => x.ComposerFirstName, x => x.EnableValidation)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "ComposerFirstName", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);
        
        // HasArranger is included in the watched values so that turning the arranger off or on
        // re-runs the required check for the arranger name fields.
        this.ValidationRule(
            vm => vm.ArrangerLastName,
            this.WhenAnyValue(x => x.ArrangerLastName, x => x.EnableValidation, vm => vm.HasArranger)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "ArrangerLastName", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);
        
        this.ValidationRule(
            vm => vm.ArrangerFirstName,
            this.WhenAnyValue(x => x.ArrangerFirstName, x => x.EnableValidation, vm => vm.HasArranger)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "ArrangerFirstName", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);
        
        // HasOrchestrator is watched so that switching the orchestrator re-runs this check.
        // Changes to HasArranger do not trigger it.
        this.ValidationRule(
            vm => vm.OrchestratorLastName,
            this.WhenAnyValue(x => x.OrchestratorLastName, x => x.EnableValidation, vm => vm.HasOrchestrator)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "OrchestratorLastName", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);
        
        this.ValidationRule(
            vm => vm.OrchestratorFirstName,
            this.WhenAnyValue(x => x.OrchestratorFirstName, x => x.EnableValidation, vm => vm.HasOrchestrator)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "OrchestratorFirstName", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);
        
        //below: used when we want to get info from the database when e.g. the work number, series and season are required - this is context dependent
        this.ValidationRule(
            vm => vm.WorkNumber,
            this.WhenAnyValue(x => x.WorkNumber, x => x.EnableValidation)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "WorkNumber", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);

        this.ValidationRule(
            vm => vm.Season,
            this.WhenAnyValue(x => x.Season, x => x.EnableValidation)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "Season", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);
        
        this.ValidationRule(
            vm => vm.Series,
            this.WhenAnyValue(x => x.Series, x => x.EnableValidation)
                .SelectMany(r => ComponentRequired.IsValidWhenComponentRequiredAsync(r.Property1, "Series", HasArranger, HasOrchestrator, _fileService, r.Property2).ToObservable()),
            valid => valid,
            valid => _translationSource["Required"]);
        
    }

    /// <summary>
    /// Work title
    /// </summary>
    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    /// <summary>
    /// Returns the full authorship info for the author block with or without arranger and/or orchestrator separated by a non-breaking white space
    /// </summary>
    public string FullAuthorshipInfo => _fullAuthorshipInfo.Value;

    /// <summary>
    /// Composer's last name
    /// </summary>
    public string ComposerLastName
    {
        get => _composerLastName;
        set
        {
            this.RaiseAndSetIfChanged(ref _composerLastName, value);
            // ComposerFullNameReverse has no backing field of its own, so it gets no notification
            // unless this line raises one; it fires even when the value has not changed.
            this.RaisePropertyChanged(nameof(ComposerFullNameReverse));
        }
    }
    
    /// <summary>
    /// Composer's first name
    /// </summary>
    public string ComposerFirstName
    {
        get => _composerFirstName;
        set
        {
            this.RaiseAndSetIfChanged(ref _composerFirstName, value);
            this.RaisePropertyChanged(nameof(ComposerFullNameReverse));
        }
     }
    
    /// <summary>
    /// Composer's full name reversed (last name first, first name second) 
    /// </summary>
    public string ComposerFullNameReverse
    {
        get 
        {
            // A blank or whitespace-only first name leaves out the ", " separator, so the result
            // is just the last name. An empty last name with a first name gives ", Johann".
            if(string.IsNullOrWhiteSpace(_composerFirstName))
                return _composerLastName;
            else
                return _composerLastName + ", " + _composerFirstName;
        }
    }

    /// <summary>
    /// returns true if work has arranger and arranger's last name is not empty
    /// </summary>
    public Arranger HasArranger
    {
        get => _hasArranger;
        set => this.RaiseAndSetIfChanged(ref _hasArranger, value);
    }

    /// <summary>
    /// Arranger's last name
    /// </summary>
    public string ArrangerLastName
    {
        get => _arrangerLastName;
        set
        {
            this.RaiseAndSetIfChanged(ref _arrangerLastName, value);
            this.RaisePropertyChanged(nameof(ArrangerFullNameReverse));
        }
    }

    /// <summary>
    /// Arranger's first name
    /// </summary>
    public string ArrangerFirstName
    {
        get => _arrangerFirstName;
        set
        {
            this.RaiseAndSetIfChanged(ref _arrangerFirstName, value);
            this.RaisePropertyChanged(nameof(ArrangerFullNameReverse));
        }
    }
    
    /// <summary>
    /// Arranger's full name reversed (last name first, first name second) 
    /// </summary>
    public string ArrangerFullNameReverse
    {
        get 
        {
            // The same rule as for the composer name: ", " appears only when a first name is
            // present.
            if(string.IsNullOrWhiteSpace(_arrangerFirstName))
                return _arrangerLastName;
            else
                return _arrangerLastName + ", " + _arrangerFirstName;
        }
    }

    /// <summary>
    /// returns true if work has orchestrator and orchestrator's last name is not empty
    /// </summary>
    public Orchestrator HasOrchestrator
    {
        get => _hasOrchestrator;
        set => this.RaiseAndSetIfChanged(ref _hasOrchestrator, value);
    }
    
    /// <summary>
    /// Orchestrator's last name
    /// </summary>
    public string OrchestratorLastName
    {
        get => _orchestratorLastName;
        set
        {
            this.RaiseAndSetIfChanged(ref _orchestratorLastName, value);
            this.RaisePropertyChanged(nameof(OrchestratorFullNameReverse));
        }
    }

    /// <summary>
    /// Orchestrator's first name
    /// </summary>
    public string OrchestratorFirstName
    {
        get => _orchestratorFirstName;
        set
        {
            this.RaiseAndSetIfChanged(ref _orchestratorFirstName, value);
            this.RaisePropertyChanged(nameof(OrchestratorFullNameReverse));
        }
    }
    
    /// <summary>
    /// Orchestrator's full name reversed (last name first, first name second) 
    /// </summary>
    public string OrchestratorFullNameReverse
    {
        get 
        {
            // The same rule as for the composer name: ", " appears only when a first name is
            // present.
            if(string.IsNullOrWhiteSpace(_orchestratorFirstName))
                return _orchestratorLastName;
            else
                return _orchestratorLastName + ", " + _orchestratorFirstName;
        }
    }
    
    /// <summary>
    /// Edition of the work, e.g Henle
    /// </summary>
    public string Edition
    {
        get => _edition;
        set => this.RaiseAndSetIfChanged(ref _edition, value);
    }
    
    /// <summary>
    /// Label for orchestrator: either "Orch." or "Orch"; we must type this manually because not saved as a property
    /// </summary>
    public string OrchLabel
    {
        get => _orchLabel;
        set => this.RaiseAndSetIfChanged(ref _orchLabel, value);
    }
    
    /// <summary>
    /// Label for arranger: either "Arr." or "Arr"; we must type this manually because not saved as a property
    /// </summary>
    public string ArrLabel
    {
        get => _arrLabel;
        set => this.RaiseAndSetIfChanged(ref _arrLabel, value);
    }

    /// <summary>
    /// Returns true if is a bowings
    /// </summary>
    public Bowings HasBowings
    {
        get => _hasBowings;
        set => this.RaiseAndSetIfChanged(ref _hasBowings, value);
    }



    /// <summary>
    /// Sets Composer's first name and last name based on a string
    /// </summary>
    [SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "<Pending>")]
    public void SetComposer(string? name)
    {
        // Null leaves the current composer unchanged. An empty string still goes through and
        // clears the last name.
        if  ((name is null))
            return;
        
        //composer
        if(name.Contains(","))
        {
            //if name contains a comma, then the name is formatted as last name, first name
            var nameSplit = name.Split(",");
            // Split keeps every comma-separated piece, but only the first two are used. "Bach,
            // Johann, Sebastian" sets the first name to "Johann" and drops the rest. "Bach," gives
            // an empty first name.
            _composerLastName = nameSplit[0].Trim();
            _composerFirstName = nameSplit[1].Trim();
            this.RaisePropertyChanged(nameof(ComposerLastName));
            this.RaisePropertyChanged(nameof(ComposerFirstName));
        }
        else
        {
            // Without a comma only the last name is replaced. A first name left from an earlier
            // call stays, so the reversed name can pair the new last name with an old first name.
            _composerLastName = name.Trim();
            this.RaisePropertyChanged(nameof(ComposerLastName));
        }  
    }
    
    /// <summary>
    /// Sets arranger's first name and last name based on a string
    /// </summary>
    [SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "<Pending>")]
    public void SetArranger(string? name)
    {
        if  ((name is null))
            return;
        
        //arranger
        if(name.Contains(","))
        {
            //if name contains a comma, then the name is formatted as last name, first name
            var nameSplit = name.Split(",");
            // Only the first two comma pieces are used. Setting the backing fields directly skips
            // the ArrangerFullNameReverse notification that the setters would raise.
            _arrangerLastName = nameSplit[0].Trim();
            _arrangerFirstName = nameSplit[1].Trim();
            this.RaisePropertyChanged(nameof(ArrangerLastName));
            this.RaisePropertyChanged(nameof(ArrangerFirstName));
        }
        else
        {
            // Only the last name is replaced; an arranger first name from an earlier call is kept.
            _arrangerLastName = name.Trim();
            this.RaisePropertyChanged(nameof(ArrangerLastName));
        }
        
        //set hasArranger to true:
        _hasArranger = Arranger.Arranger;
        this.RaisePropertyChanged(nameof(HasArranger));
    }
    
    /// <summary>
    /// Sets orchestrator's first name and last name based on a string
    /// </summary>
    [SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "<Pending>")]
    public void SetOrchestrator(string? name)
    {
        if  ((name is null))
            return;
        
        //orchestrator
        if(name.Contains(","))
        {
            //if name contains a comma, then the name is formatted as last name, first name
            var nameSplit = name.Split(",");
            // Only the first two comma pieces are used. Setting the backing fields directly skips
            // the OrchestratorFullNameReverse notification that the setters would raise.
            _orchestratorLastName = nameSplit[0].Trim();
            _orchestratorFirstName = nameSplit[1].Trim();
            this.RaisePropertyChanged(nameof(OrchestratorLastName));
            this.RaisePropertyChanged(nameof(OrchestratorFirstName));
        }
        else
        {
            // Only the last name is replaced; an orchestrator first name from an earlier call is
            // kept.
            _orchestratorLastName = name.Trim();
            this.RaisePropertyChanged(nameof(OrchestratorLastName));
        }
        
        //set hasOrchestrator to true:
        _hasOrchestrator = Orchestrator.Orchestrator;
        this.RaisePropertyChanged(nameof(HasOrchestrator));
        
    }
    
    
    /// <summary>
    /// Sets the arranger via SetArranger or the orchestrator via SetOrchestrator based on the string
    /// </summary>
    [SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "<Pending>")]
    public void SetArrangerAndOrchestrator(string input)
    {
        // Null is ignored, so an unset input leaves both roles unchanged.
        if  ((input is null))
            return;
               
        // Any input containing "orch" anywhere, in any case, is treated as an orchestrator;
        // everything else goes to the arranger, even when it has no "arr" label at all.
        if (input.Contains("orch", StringComparison.OrdinalIgnoreCase))
        {
            // "orch." is removed before "orch" because removing "orch" first would leave a stray
            // "." in the name. Both removals are case-insensitive, so "Orch. Smith" and "ORCH
            // Smith" both give "Smith". Any "orch" inside the name itself is removed as well.
            input = input.Replace("orch.", "", StringComparison.OrdinalIgnoreCase);
            input = input.Replace("orch", "", StringComparison.OrdinalIgnoreCase).Trim();
            SetOrchestrator(input);
        }
        else  
        {
            // The same order as for orchestrators: "arr." first so no dot is left behind. The
            // substring "arr" inside a name is also removed, so "arr. Barry" becomes "By".
            input = input.Replace("arr.", "", StringComparison.OrdinalIgnoreCase);
            input = input.Replace("arr", "", StringComparison.OrdinalIgnoreCase).Trim();
            SetArranger(input);
        }
    }
    
    /// <summary>
    /// Returns the string for the author block based on whether a arranger and/or orchestrator are selected
    /// </summary>
    [SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "<Pending>")]
    public string GetFullAuthorshipInfo()
    {
        // The both-roles case must be checked first, otherwise one of the single-role branches
        // below would match and drop the other name. Example: "Bach, Johann arr. Smith orch.
        // Jones". The separators are ordinary spaces.
        if(HasArranger == Arranger.Arranger && HasOrchestrator == Orchestrator.Orchestrator)
        {
            return $"{ComposerFullNameReverse} arr. {ArrangerFullNameReverse} orch. {OrchestratorFullNameReverse}";
        }
        else if(HasArranger == Arranger.Arranger)
        {
            return ComposerFullNameReverse + " arr. " + ArrangerFullNameReverse;    
        }
        else if(HasOrchestrator == Orchestrator.Orchestrator)
        {
            return ComposerFullNameReverse  + " orch. " + OrchestratorFullNameReverse;    
        }
        else
        {
            return ComposerFullNameReverse;
        }
    }

    /// <summary>
    /// Returns the Work model
    /// </summary>
    public WorkModel GetWork()
    {
        // This is a snapshot of the current values. HasBowings and both labels are copied as well,
        // even though they play no part in FullAuthorshipInfo.
        var work = new WorkModel
        {
            Title = Title,
            Edition = Edition,
            ComposerLastName = ComposerLastName,
            ComposerFirstName = ComposerFirstName,
            HasArranger = HasArranger,
            ArrangerLastName = ArrangerLastName,
            ArrangerFirstName = ArrangerFirstName,
            ArrLabel = ArrLabel,
            HasOrchestrator = HasOrchestrator,
            OrchestratorLastName = OrchestratorLastName,
            OrchestratorFirstName = OrchestratorFirstName,
            OrchLabel = OrchLabel,
            HasBowings = HasBowings,
            WorkNumber = WorkNumber, 
            Season = Season,
            Series = Series
        };

        return work;
    }

    /// <summary>
    /// Toggles validation on and off, used for async validation
    /// </summary>
    public bool EnableValidation
    {
        get => _enableValidation;
        set => this.RaiseAndSetIfChanged(ref _enableValidation, value);
    }

    /// <summary>
    /// Work number, e.g. op. 1, op 2 etc.
    /// </summary>
    public string WorkNumber
    {
        get => _workNumber;
        set => this.RaiseAndSetIfChanged(ref _workNumber, value);
    }

    /// <summary>
    /// Season, e.g. 2023, 2024
    /// </summary>
    public string Season
    {
        get => _season;
        set
        {
            this.RaiseAndSetIfChanged(ref _season, value);
        }
    }

    /// <summary>
    /// Series, e.g. subscription A, B, C ...
    /// </summary>
    public string Series
    {
        get => _series;
        set => this.RaiseAndSetIfChanged(ref _series, value);
    }
}
