/*
 * Defines the records used by shorthand matching, along with the row for one shorthand slot and
 * the section it is matched to. The slot row reads its section list and CanMatch from the owning
 * shorthand view model each time they are requested. When the user picks a section, the guess flag
 * is cleared and the owner is told through OnMatched. Clear resets the section without telling the
 * owner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.BuiltInSchemes;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels.Settings.Ensemble;

public sealed record ShorthandChoice(
    string  Key,
    string  Name,
    string  Example,
    bool    IsOwn        = false);

public sealed record ShorthandSectionChoice(
    Guid    Id,
    string  Name
    );

public sealed record ShorthandChange(
    Guid EnsembleId,
    string CatalogueKey,
    IReadOnlyList<Guid> Matches);

public sealed record ShorthandTryLine(
    string Text,
    string Result,
    bool   IsWarning);

public sealed class ShorthandSlotViewModel : ReactiveObject
{
    private readonly ShorthandViewModel      _owner;
    private          ShorthandSectionChoice  _section;
    private          bool                    _isGuess;

    public ShorthandSlotViewModel(
        ShorthandViewModel           owner,
        ShorthandSlot                slot, 
        string                       name,
        string                       where,
        ShorthandSectionChoice       section,
        bool                         isGuess)
    {
        _owner     = owner;
        Slot     = slot;
        Name       = name;
        Where      = where;
        _section        = section;
        _isGuess   = isGuess;
    }

    public ShorthandSlot      Slot       { get; }
    public string        Name         { get; }
    public string        Where        { get; }
    /// <summary>
    /// Read through from the owner on every get; this row raises no change notification for it.
    /// </summary>
    public IReadOnlyList<ShorthandSectionChoice> Sections   => _owner.SectionChoices;
    public bool          CanMatch     => _owner.CanMatch;

    public ShorthandSectionChoice Section
    {
        get => _section;

        set
        {
            // Records compare by value, so a different instance with the same Id and Name counts
            // as no change and does not reach OnMatched.
            if (value == null || value == _section) return;
            this.RaiseAndSetIfChanged(ref _section, value);
            // A choice made by hand replaces any guessed match, so the guess flag is dropped
            // before the owner is told.
            IsGuess = false;
            
            _owner.OnMatched(this);
        }
    }
    
    /// <summary>
    /// Unlike the Section setter, this never calls OnMatched, so the owner is not notified of the
    /// reset.
    /// </summary>
    internal void Clear(ShorthandSectionChoice notUsed)
    {
        this.RaiseAndSetIfChanged(ref _section, notUsed);
        IsGuess = false;
    }

    /// <summary>
    /// The setter is private, so only a user pick or Clear can turn the flag off, and nothing here
    /// turns it back on.
    /// </summary>
    public bool          IsGuess      { get => _isGuess;  private set => this.RaiseAndSetIfChanged(ref _isGuess, value); }
}
