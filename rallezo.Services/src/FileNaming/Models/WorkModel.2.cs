using System;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using rallezo.Domain.Entities;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace rallezo.Services.FileNaming.Models;

/// <summary>
/// Holds the naming details of one work. The reverse-name properties are refreshed by the name
/// setters, not by the observable in the constructor.
/// </summary>
public class WorkModel : ReactiveValidationObject
{
    /// <summary>
    /// FullAuthorshipInfo is recomputed whenever any of the eight watched properties changes. It
    /// ignores ArrLabel and OrchLabel, so changing a label alone does not refresh it.
    /// </summary>
    public WorkModel()
    {
        // FullAuthorshipInfo
        _fullAuthorshipInfo = this.WhenAnyValue(
                    x => x.ComposerLastName,
                    x => x.ComposerFirstName,
                    x => x.ArrangerLastName,
                    x => x.ArrangerFirstName,
                    x => x.OrchestratorLastName,
                    x => x.OrchestratorFirstName,
                    x => x.HasArranger,
                    x => x.HasOrchestrator)
                .Select(_ => GetFullAuthorshipInfo())
                .ToProperty(this, x => x.FullAuthorshipInfo);
    }

    private readonly ObservableAsPropertyHelper<string> _fullAuthorshipInfo;
    private string _title = "";
    private string _composerLastName = "";
    private string _composerFirstName = "";
    private Arranger _hasArranger = Arranger.No;
    private string _arrangerLastName = "";
    private string _arrangerFirstName = "";
    private Orchestrator _hasOrchestrator = Orchestrator.No;
    private string _orchestratorLastName = "";
    private string _orchestratorFirstName = "";
    private string _edition = "";
    private string _orchLabel = "orch.";
    private string _arrLabel = "arr.";
    private string _instrumentation = "";
    private FileOrder _fileOrder = FileOrder.Multi;
    private Bowings _hasBowings = Bowings.No;
    private string _workNumber = "";
    private string _season = "";
    private string _series = "";
    
    /// <summary>
    /// Gets or Sets the work's title
    /// </summary>
    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    /// <summary>
    /// Gets the Full Authorship Information
    /// </summary>
    public string FullAuthorshipInfo => _fullAuthorshipInfo.Value;
    
    /// <summary>
    /// Gets or Sets the composer's last name
    /// </summary>
    public string ComposerLastName
    {
        get => _composerLastName;
        set
        {
            // ComposerFullNameReverse has no backing field, so its change notice must be raised by
            // hand after either name part changes.
            this.RaiseAndSetIfChanged(ref _composerLastName, value);
            this.RaisePropertyChanged(nameof(ComposerFullNameReverse));
        }
    }

    /// <summary>
    /// Gets or Sets the composer's first name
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
    /// Gets the Composer's Full name in the format of LastName, FirstName
    /// </summary>
    public string ComposerFullNameReverse =>
        !string.IsNullOrWhiteSpace(_composerFirstName) ? _composerLastName + ", " + _composerFirstName : _composerLastName;

    /// <summary>
    /// Gets or Sets whether the work has a separate Arranger
    /// </summary>
    public Arranger HasArranger
    {
        get => _hasArranger;
        set => this.RaiseAndSetIfChanged(ref _hasArranger, value);
    }
    
    /// <summary>
    /// Gets or Sets the Arranger's last name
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
    /// Gets or Sets the Arranger's first name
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
    /// Gets the Arranger's full name in the format of LastName, FirstName
    /// </summary>
    public string ArrangerFullNameReverse =>
        !string.IsNullOrWhiteSpace(_arrangerFirstName) ? _arrangerLastName + ", " + _arrangerFirstName : _arrangerLastName;
    
    /// <summary>
    /// Gets or Sets whether the work has a separate orchestrator
    /// </summary>
    public Orchestrator HasOrchestrator
    {
        get => _hasOrchestrator;
        set
        {
            this.RaiseAndSetIfChanged(ref _hasOrchestrator, value);
        }
    }
    
    /// <summary>
    /// Gets or Sets the Orchestrator's last name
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
    /// Gets or Sets the Orchestrator's first name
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
    /// Gets the Orchestrator's full name in the format of LastName, FirstName
    /// </summary>
    public string OrchestratorFullNameReverse =>
        !string.IsNullOrWhiteSpace(_orchestratorFirstName) ? _orchestratorLastName + ", " + _orchestratorFirstName : _orchestratorLastName;

    /// <summary>
    /// Gets or Sets the Edition/Series
    /// </summary>
    public string Edition
    {
        get => _edition;
        set => this.RaiseAndSetIfChanged(ref _edition, value);
    }

    /// <summary>
    /// Gets or Sets the Orchestrator label prefix e.g. "orch."
    /// </summary>
    public string OrchLabel
    {
        get => _orchLabel;
        set => this.RaiseAndSetIfChanged(ref _orchLabel, value);
    }

    /// <summary>
    /// Gets or Sets the Arranger label prefix e.g. "arr."
    /// </summary>
    public string ArrLabel
    {
        get => _arrLabel;
        set => this.RaiseAndSetIfChanged(ref _arrLabel, value);
    }
    
    /// <summary>
    /// Gets or Sets the Instrumentation
    /// </summary>
    public string Instrumentation
    {
        get => _instrumentation;
        set => this.RaiseAndSetIfChanged(ref _instrumentation, value);
    }

    /// <summary>
    /// Gets or Sets the <see cref="FileOrder"/>
    /// </summary>
    public FileOrder FileOrder
    {
        get => _fileOrder;
        set => this.RaiseAndSetIfChanged(ref _fileOrder, value);
    }
    
    /// <summary>
    /// Gets or Sets the <see cref="Bowings"/>
    /// </summary>
    public Bowings HasBowings
    {
        get => _hasBowings;
        set => this.RaiseAndSetIfChanged(ref _hasBowings, value);
    }

    // SETTERS
    public void SetComposer(string? name)
    {
        if (name is null) return;
        // Only the first two comma-separated pieces are used. "Smith, John, Jr." becomes last
        // "Smith", first "John", and the rest is dropped.
        if (name.Contains(","))
        {
            var c = name.Split(",");
            // Writing the fields directly skips RaiseAndSetIfChanged, so change notices for
            // ComposerFullNameReverse are not raised from here.
            _composerLastName = c[0].Trim();
            _composerFirstName = c[1].Trim();
            this.RaisePropertyChanged(nameof(ComposerLastName));
            this.RaisePropertyChanged(nameof(ComposerFirstName));
        }
        else
        {
            // Without a comma only the last name is set, and any first name already stored stays
            // in place.
            _composerLastName = name.Trim();
            this.RaisePropertyChanged(nameof(ComposerLastName));
        }
    }

    public void SetArranger(string? name)
    {
        if (name is null) return;
        
        if (name.Contains(","))
        {
            var c = name.Split(",");
            _arrangerLastName = c[0].Trim();
            _arrangerFirstName = c[1].Trim();
            this.RaisePropertyChanged(nameof(ArrangerLastName));
            this.RaisePropertyChanged(nameof(ArrangerFirstName));
        }
        else
        {
            _arrangerLastName = name.Trim();
            this.RaisePropertyChanged(nameof(ArrangerLastName));
        }

        // Any non-null name, even an empty one, marks the work as having an arranger.
        _hasArranger = Arranger.Yes;
        this.RaisePropertyChanged(nameof(HasArranger));
    }
    
    public void SetOrchestrator(string? name)
    {
        if (name is null) return;
        
        if (name.Contains(","))
        {
            var c = name.Split(",");
            _orchestratorLastName = c[0].Trim();
            _orchestratorFirstName = c[1].Trim();
            this.RaisePropertyChanged(nameof(OrchestratorLastName));
            this.RaisePropertyChanged(nameof(OrchestratorFirstName));
        }
        else
        {
            _orchestratorLastName = name.Trim();
            this.RaisePropertyChanged(nameof(OrchestratorLastName));
        }

        // Any non-null name, even an empty one, marks the work as having an orchestrator.
        _hasOrchestrator = Orchestrator.Yes;
        this.RaisePropertyChanged(nameof(HasOrchestrator));
    }
    
    public void SetArrangerAndOrchestrator(string? input)
    {
        if (input is null) return;
        // Text with the standalone word "orch" in any case is taken as an orchestrator credit. All
        // other text, including text with neither marker, goes to the arranger.
        if (Regex.IsMatch(input, @"\borch\b", RegexOptions.IgnoreCase))
        {
            // "orch." is removed before "orch" so the trailing dot goes too. "orch. Smith, John"
            // becomes "Smith, John".
            input = Regex.Replace(input, @"\borch\.", "", RegexOptions.IgnoreCase);
            input = Regex.Replace(input, @"\borch\b", "", RegexOptions.IgnoreCase).Trim();
            SetOrchestrator(input);
        }
        else
        {
            // "arr." is removed before "arr" so no dot is left behind. Only the standalone word
            // is removed, so "arr. Barry" becomes "Barry".
            input = Regex.Replace(input, @"\barr\.", "", RegexOptions.IgnoreCase);
            input = Regex.Replace(input, @"\barr\b", "", RegexOptions.IgnoreCase).Trim();
            SetArranger(input);
        }
    }

    /// <summary>
    /// The fixed "arr." and "orch." literals are used here, not ArrLabel or OrchLabel. Example:
    /// "Bach, J.S. arr. Smith orch. Lee".
    /// </summary>
    public string GetFullAuthorshipInfo()
    {
        if (HasArranger == Arranger.Yes && HasOrchestrator == Orchestrator.Yes)
        {
            return $"{ComposerFullNameReverse} arr. {ArrangerFullNameReverse} orch. {OrchestratorFullNameReverse}";
        }
        if (HasArranger == Arranger.Yes)
        {
            return ComposerFullNameReverse + " arr. " + ArrangerFullNameReverse;
        }
        if (HasOrchestrator == Orchestrator.Yes)
        {
            return ComposerFullNameReverse + " orch. " + OrchestratorFullNameReverse;
        }
        return ComposerFullNameReverse;

    }

    /// <summary>
    /// Work Number (in case of symphonies, etc.)
    /// </summary>
    public string WorkNumber
    {
        get => _workNumber;
        set => this.RaiseAndSetIfChanged(ref _workNumber, value);
    }
    
    /// <summary>
    /// Season (e.g. 2009-10)
    /// </summary>
    public string Season
    {
        get => _season;
        set => this.RaiseAndSetIfChanged(ref _season, value);
    }
    
    /// <summary>
    /// Series (e.g. 2-78)
    /// </summary>
    public string Series
    {
        get => _series;
        set => this.RaiseAndSetIfChanged(ref _series, value);
    }
}
