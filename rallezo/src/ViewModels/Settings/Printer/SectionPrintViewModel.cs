/*
 * Wraps one SectionPrintModel and mirrors its PartOverrides as an observable list of row view
 * models, which are edited in place until ApplyOverrides writes them back in their current order.
 * The shown name follows the current culture. Adding, removing or retargeting a row goes through a
 * common refresh that re-raises derived flags, recomputes duplicates and notifies the owner
 * through the rowsChanged callback. A second class takes one edited copy numbering and stores it
 * on every section ticked in its list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Settings;
using rallezo.ViewModels.Printing;

namespace rallezo.ViewModels.Settings.Printer;

/// <summary>
/// One section row on the printing config screen: the section itself is not editable here, only
/// its part overrides. Expanding the row opens the override table.
/// </summary>
public class SectionPrintViewModel : ReactiveObject, IDisposable
{
    private readonly TranslationSource _translationSource;
    private readonly SectionModel _section;
    /// <summary>
    /// Called after every expansion toggle and every add or remove, so the owner can refresh its
    /// rows.
    /// </summary>
    private readonly Action _rowsChanged;
    private readonly ObservableAsPropertyHelper<string> _name;
    private readonly IDisposable _modelSubscription;
    bool _hasOverrideProblems;
    bool _isExpanded;
    bool _isStriped;
    bool _hasDuplicates;
    public ObservableCollection<PartPrintOverrideViewModel> Overrides { get; } = [];

    public SectionPrintViewModel(
        TranslationSource translationSource,
        SectionPrintModel sectionPrintModel,
        SectionModel section,
        IReadOnlyList<PrintOverrideInstrumentOption> instruments,
        Action rowsChanged,
        Guid? ownInstrumentId = null)
    {
        // This section's own instrument; it may resolve to nothing here.
        OwnInstrument = instruments.FirstOrDefault(i => i.Id != null && i.Id == ownInstrumentId);

        _translationSource = translationSource;
        _section = section;
        _rowsChanged = rowsChanged;
        SectionPrintModel = sectionPrintModel;
        Instruments = instruments;
        // Fallback order: the section's own name in the culture, then the display name keyed by
        // the culture's two-letter code (for example "de" for de-DE), then any display name, then
        // an empty string.
        _name = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Select(c => _section?.GetName(c).Name
                         ?? sectionPrintModel.DisplayNames.GetValueOrDefault(c.TwoLetterISOLanguageName)
                         ?? sectionPrintModel.DisplayNames.Values.FirstOrDefault()
                         ?? "")
            .ToProperty(this, vm => vm.Name);

        foreach (PartPrintOverrideModel o in sectionPrintModel.PartOverrides)
            Overrides.Add(new PartPrintOverrideViewModel(_translationSource, this, o));

        // Needed once here because the Adds above bypass OverridesChanged, so duplicate flags
        // would otherwise stay unset until the first edit.
        FindDuplicates();
        // AutoRefresh re-emits when any row's HasProblem changes as well as on add or remove, and
        // the flag is then recomputed over the whole list.
        Overrides
            .ToObservableChangeSet()
            .AutoRefresh(o => o.HasProblem)
            .Subscribe(_ =>
            {
                HasOverrideProblems = Overrides.Any(o => o.HasProblem);
            });

        // The summary reads both values, so a change to either must refresh it.
        _modelSubscription = sectionPrintModel.WhenAnyValue(s => s.CopyNumbering, s => s.DeskNumberPrefix)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(CopyNumbersSummary)));

        // Returns the new expansion state; the IsExpanded setter then updates the note and
        // notifies the owner.
        ToggleCommand = ReactiveCommand.Create<bool>(() => IsExpanded = !IsExpanded);
        AddOverrideCommand = ReactiveCommand.Create(() =>
        {
            // Overrides.Count is the index the new row takes at the end of the list.
            AddOverride(new PartPrintOverrideModel(Guid.NewGuid(), Overrides.Count, null, null, null));
        });
        // Enabled only while CanAddBumper is true; the instrument Id is null when OwnInstrument
        // did not resolve.
        AddBumperCommand = ReactiveCommand.Create(
            () => AddOverride(new(Guid.NewGuid(),
                Overrides.Count,
                1,
                null,
                OwnInstrument?.Id,
                null,
                2)),
            this.WhenAnyValue(vm => vm.CanAddBumper));
        // NumCopies is read when the command runs, not when the section is built; enablement
        // follows CanAddScore, which is only re-raised by OverridesChanged and CriteriaChanged.
        AddScoreCommand = ReactiveCommand.Create(
            () => AddOverride(new(Guid.NewGuid(),
                Overrides.Count,
                null,
                PartDesignation.Score,
                null,
                null,
                SectionPrintModel.NumCopies)),
            this.WhenAnyValue(vm => vm.CanAddScore));
    }

    public SectionPrintModel SectionPrintModel { get; }
    public Guid EnsembleId => SectionPrintModel.EnsembleId;
    public string Name => _name.Value;

    /// <summary>How each setting's copies are worded; set by the screen so the summary matches the override fields beside it.</summary>
    public CopyNumbersTexts? CopyNumbersTexts { get; set; }

    /// <summary>Opens the copy numbering dialog; applying it stores the prefix and numbering on <see cref="SectionPrintModel"/>.</summary>
    public DefaultsCopyNumbersViewModel CopyNumbers() =>
        new(Name, SectionPrintModel.DeskNumberPrefix, SectionPrintModel.CopyNumbering,
            (prefix, settings) =>
            {
                // Each assignment fires the model subscription in the constructor, which re-raises
                // CopyNumbersSummary.
                SectionPrintModel.DeskNumberPrefix = prefix;
                SectionPrintModel.CopyNumbering = settings;
            }, CopyNumbersTexts);

    /// <summary>
    /// Computed on every read; change notification comes only from the model's numbering and
    /// prefix.
    /// </summary>
    public string CopyNumbersSummary =>
        CopyNumbersTexts.Summary(_translationSource, SectionPrintModel.CopyNumbering,
            SectionPrintModel.DeskNumberPrefix);

    public IReadOnlyList<PrintOverrideInstrumentOption> Instruments { get; }
    public PrintOverrideInstrumentOption? OwnInstrument { get; }

    /// <summary>Formats a target part as one player would read it; set once the locale is known.</summary>
    public Func<PlayerSpec, string> PartName { get; set; } = null!;

    public bool HasOverrides => Overrides.Count > 0;
    public bool HasOverrideProblems { get => _hasOverrideProblems; private set => this.RaiseAndSetIfChanged(ref _hasOverrideProblems, value); }
    /// <summary>
    /// With no overrides the note is empty; with three it reads "(3)" while collapsed and becomes
    /// the translated "OtherParts" text after "· " while expanded.
    /// </summary>
    public string NameNote => Overrides.Count == 0 ? ""
        : IsExpanded ? "· " + _translationSource["OtherParts"]
        : $"({Overrides.Count})";

    /// <summary>Explains the "other parts" note while the row is expanded.</summary>
    public string? NameNoteTooltip => Overrides.Count > 0 && IsExpanded ? _translationSource["OtherPartsTooltip"] : null;
    /// <summary>
    /// The note refresh and the owner callback run even when the value is unchanged.
    /// </summary>
    public bool IsExpanded { get => _isExpanded; set { this.RaiseAndSetIfChanged(ref _isExpanded, value); RaiseNameNoteChanged(); _rowsChanged(); } }

    /// <summary>Alternate rows shade like a DataGrid; set by the parent list, not here.</summary>
    public bool IsStriped { get => _isStriped; internal set => this.RaiseAndSetIfChanged(ref _isStriped, value); }
    public ReactiveCommand<Unit, bool> ToggleCommand { get; }
    public ReactiveCommand<Unit, Unit> AddOverrideCommand { get; }
    public ReactiveCommand<Unit, Unit> AddBumperCommand { get; }

    /// <summary>A bumper is offered for woodwind and brass sections only.</summary>
    public bool OffersBumper =>
        SectionPrintModel.Family?.Id is { } f
            && (f == Families.WoodwindFamilyId || f == Families.BrassFamilyId);

    public ReactiveCommand<Unit, Unit> AddScoreCommand { get; }

    /// <summary>A score override is offered for percussion sections only.</summary>
    public bool OffersScore => SectionPrintModel.Family?.Id == Families.PercussionFamilyId;

    /// <summary>
    /// True for an empty list; false once any row is for the score.
    /// </summary>
    public bool CanAddScore => Overrides.All(o => !o.IsForScore);

    /// <summary>At most one bumper override per section.</summary>
    public bool CanAddBumper => Overrides.All(o => !o.IsForBumperPart);

    public bool HasDuplicates { get => _hasDuplicates; private set => this.RaiseAndSetIfChanged(ref _hasDuplicates, value); }
    public PartPrintOverrideViewModel? LastAdded { get; private set; }

    void AddOverride(PartPrintOverrideModel model)
    {
        var vm = new PartPrintOverrideViewModel(_translationSource, this, model);
        Overrides.Add(vm);
        LastAdded = vm;
        OverridesChanged();
    }

    /// <summary>
    /// The row is removed before it is disposed, so the change set refreshes HasOverrideProblems
    /// without it.
    /// </summary>
    internal void Remove(PartPrintOverrideViewModel partOverride)
    {
        Overrides.Remove(partOverride);
        partOverride.Dispose();
        OverridesChanged();
    }

    /// <summary>A row's part or player changed, so the placement rules may too.</summary>
    internal void CriteriaChanged()
    {
        // The row count is unchanged here, so the owner is not notified.
        this.RaisePropertyChanged(nameof(CanAddBumper));
        this.RaisePropertyChanged(nameof(CanAddScore));
        FindDuplicates();
    }

    void FindDuplicates()
    {
        // Rows with a null Target never count. With targets A, A, B, both A rows are flagged, B is
        // not, and HasDuplicates becomes true.
        var duplicates = Overrides.Where(o => o.Target != null).GroupBy(o => o.Target)
            .Where(g => g.Count() > 1).SelectMany(g => g).ToHashSet();
        // Every row is reassigned, so a row that stops being a duplicate is cleared.
        foreach (var o in Overrides)
            o.IsDuplicate = duplicates.Contains(o);
        HasDuplicates = duplicates.Count > 0;
    }

    void OverridesChanged()
    {
        // The owner is notified last, after flags and duplicates are current.
        this.RaisePropertyChanged(nameof(HasOverrides));
        this.RaisePropertyChanged(nameof(CanAddBumper));
        this.RaisePropertyChanged(nameof(CanAddScore));
        RaiseNameNoteChanged();
        FindDuplicates();
        _rowsChanged();
    }

    void RaiseNameNoteChanged()
    {
        this.RaisePropertyChanged(nameof(NameNote));
        this.RaisePropertyChanged(nameof(NameNoteTooltip));
    }

    /// <summary>
    /// Replaces the model's list and renumbers from zero in display order, so removing the middle
    /// of three rows leaves indexes 0 and 1.
    /// </summary>
    public void ApplyOverrides() => SectionPrintModel.PartOverrides =
        Overrides.Select((o, index) => o.ToModel(index)).ToList();

    public void Dispose()
    {
        // Each row is disposed along with the name and model subscriptions.
        _name.Dispose();
        _modelSubscription.Dispose();
        foreach (var o in Overrides)
            o.Dispose();
    }
}

/// <summary>Sets the copy numbering of several sections at once. Opens prefilled with the first
/// section's numbering; applying it copies the edited numbering to each section that is ticked.</summary>
public sealed class SetAllSectionsCopyNumbersViewModel : DefaultsCopyNumbersViewModel
{
    /// <summary>
    /// Prefilled from the first section; with an empty list both values are null.
    /// </summary>
    public SetAllSectionsCopyNumbersViewModel(
        IReadOnlyList<SectionPrintViewModel> sections,
        CopyNumbersTexts? texts,
        TranslationSource translations)
        : base(translations["Sections"],
            sections.FirstOrDefault()?.SectionPrintModel.DeskNumberPrefix,
            sections.FirstOrDefault()?.SectionPrintModel.CopyNumbering,
            null, texts)
    {
        // Each section's Name is read once here and does not follow later culture changes.
        ApplyTo = new ApplyToChoices(sections.Select(s => (s.Name, (object)s)), translations);
        ApplyCommand = ReactiveCommand.Create(() =>
        {
            // The same prefix and numbering go to every chosen section; unticked sections are left
            // as they are, and the base receives no apply callback, so this command does all the
            // storing.
            var (prefix, settings) = Edited;
            foreach (SectionPrintViewModel s in ApplyTo.Chosen.Cast<SectionPrintViewModel>())
            {
                s.SectionPrintModel.DeskNumberPrefix = prefix;
                s.SectionPrintModel.CopyNumbering = settings;
            }
        }, ApplyTo.WhenAnyValue(a => a.AnyChosen));
    }

    /// <summary>
    /// Always editable, whichever sections are passed in.
    /// </summary>
    public override bool IsEditable => true;
}
