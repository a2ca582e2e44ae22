/*
 * Presents one ensemble as a settings row and keeps its label in step with the user's language.
 * The row resolves its display name from the per-language names dictionary, using the current
 * culture first and then English. A subscription to culture changes re-announces that name, and
 * Dispose ends the subscription. Marking a row as default goes through the owning settings view
 * model, and only SetDefault changes the stored flag. Deleting is handed to the owner and is
 * disabled for built-in ensembles.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reactive.Linq;
using rallezo.Lang;
using rallezo.Services.Ensembles.Models;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels.Settings.Ensemble;

public class EnsembleViewModel : ReactiveObject, IDisposable
{
    private readonly EnsembleSettingsViewModel _owner;
    private readonly TranslationSource _translationSource;
    /// <summary>
    /// The culture-change subscription is kept here so that Dispose can end it; otherwise the
    /// translation source would keep this row alive.
    /// </summary>
    private readonly IDisposable _relabelling;

    private bool _isNew;
    private IReadOnlyDictionary<string, string> _names;
    private bool _isDefault;

    public EnsembleViewModel(
        EnsembleSettingsViewModel    owner,
        TranslationSource            translationSource,
        EnsembleDetails              details,
        bool                         isNew,
        bool                         isDefault)
    {
        _owner             = owner;
        _translationSource = translationSource;
        _names             = details.Names;
        _isDefault         = isDefault;

        Id           = details.Id;
        IsBuiltIn    = details.IsBuiltIn;
        DisplayIndex = details.DisplayIndex;
        IsNew        = isNew;

        // The can-execute observable is a single fixed value, so a built-in row's delete command
        // never becomes enabled.
        DeleteCommand = ReactiveCommand.CreateFromTask(
            () => _owner.DeleteAsync(this),
            Observable.Return(!details.IsBuiltIn));

        // WhenAnyValue also emits the current culture at once, so Name is raised once during
        // construction.
        _relabelling =
            _translationSource
                .WhenAnyValue(t => t.CurrentCulture)
                .Subscribe(_ => this.RaisePropertyChanged(nameof(Name)));
    }

    public Guid      Id           { get; }
    public bool      IsBuiltIn    { get; }

    public bool CanEdit         => !IsBuiltIn;

    public ShorthandChange? PendingShorthand { get; set; }
    public int       DisplayIndex { get; }
    public bool      IsNew        { get => _isNew;  private set => this.RaiseAndSetIfChanged(ref _isNew, value);  }

    internal void Saved()
    {
        IsNew = false;
    }

    public IReadOnlyDictionary<string, string> Names
    {
        get => _names;

        set
        {
            this.RaiseAndSetIfChanged(ref _names, value);
            // Name is computed from _names and not stored, so its change has to be raised by hand.
            this.RaisePropertyChanged(nameof(Name));
        }
    }

    /// <summary>
    /// For example, with German active and names {"en": "Choir"}, the German lookup misses and the
    /// result is "Choir"; if "en" is also missing, the result is "".
    /// </summary>
    public string Name =>
        _names.GetValueOrDefault(_translationSource.CurrentCulture.TwoLetterISOLanguageName) ??
        _names.GetValueOrDefault("en") ??
        "";

    public bool IsDefault
    {
        get => _isDefault;

        set
        {
            // Setting false, or setting true on a row that is already default, does nothing here;
            // the flag itself changes only through SetDefault.
            if (value && !_isDefault)
            {
                _owner.MakeDefault(this);
            }
        }
    }

    internal void SetDefault(bool isDefault)
    {
        this.RaiseAndSetIfChanged(ref _isDefault, isDefault);
    }

    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }

    /// <summary>
    /// Rebuilds the details with the current names, keeping Id, IsBuiltIn and DisplayIndex from
    /// construction.
    /// </summary>
    public EnsembleDetails ToDetails() =>
        new(Id, IsBuiltIn, DisplayIndex, _names);

    public void Dispose()
    {
        _relabelling.Dispose();
    }
}
