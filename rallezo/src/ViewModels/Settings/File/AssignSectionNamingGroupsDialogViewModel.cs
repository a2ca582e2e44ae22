/*
 * Builds the dialog state in which every section must be given a naming group. The dialog view
 * model wraps each assignment in a row, groups the rows by family id into family view models, and
 * recomputes validity whenever any row's selection changes. A culture change flows from the
 * translation source through each family to its rows and refreshes the validation message.
 * GetResult may only be called while every row is valid.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.File;

public sealed class SectionNamingGroupAssignmentFamilyViewModel : ReactiveObject
{
    private string _name;

    public IReadOnlyList<SectionNamingGroupAssignmentDialogRowViewModel> Rows { get; }

    public SectionNamingGroupAssignmentFamilyViewModel(
        IReadOnlyList<SectionNamingGroupAssignmentDialogRowViewModel> rows,
        CultureInfo culture)
    {
        Rows = rows;
        _name = "";
        UpdateCulture(culture);
    }

    public string Name
    {
        get => _name;
        private set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public void UpdateCulture(CultureInfo culture)
    {
        // Rows[0] needs a non-empty family; the dialog builds families only from GroupBy groups,
        // which always hold at least one row.
        var names = Rows[0].Section.Family.Names;
        // Falls back from the current language's default name to the English default, then to the
        // first name; e.g. under "de" with only an "en" default, the English name is shown.
        var localized = names.FirstOrDefault(n => n.Culture == culture.TwoLetterISOLanguageName && n.IsDefault)
                        ?? names.FirstOrDefault(n => n.Culture == "en" && n.IsDefault)
                        ?? names.FirstOrDefault();

        Name = localized?.Name ?? "";

        foreach (var row in Rows)
        {
            row.UpdateCulture(culture);
        }
    }
}

public sealed class AssignSectionNamingGroupsDialogViewModel : ReactiveObject, System.IDisposable
{
    private readonly TranslationSource _translations;
    private readonly CompositeDisposable _subscriptions = new();
    private readonly SectionNamingGroupAssignmentDialogRowViewModel[] _rows;

    public IObservable<bool> CanSave { get; }

    public ObservableCollection<SectionNamingGroupAssignmentFamilyViewModel> Families { get; } = new();

    public AssignSectionNamingGroupsDialogViewModel(
        IEnumerable<SectionNamingGroupAssignmentViewModel> assignments,
        IEnumerable<SectionNamingGroupEditorViewModel> groups,
        TranslationSource translations)
    {
        _translations = translations;
        // One options array is built and shared by every row.
        var options = groups
            .Select(g => new SectionNamingGroupOptionViewModel(g.Id, g.Name))
            .ToArray();
        _rows = assignments
            .Select(a => new SectionNamingGroupAssignmentDialogRowViewModel(a, options, translations.CurrentCulture))
            .ToArray();

        foreach (var family in _rows.GroupBy(r => r.Section.Family.Id))
        {
            Families.Add(new SectionNamingGroupAssignmentFamilyViewModel(family.ToArray(), translations.CurrentCulture));
        }

        // NotifyValidity raises IsValid on every selection change, so this emits only when
        // validity actually flips.
        CanSave = this.WhenAnyValue(x => x.IsValid).DistinctUntilChanged();

        foreach (var row in _rows)
        {
            // Each subscription also fires once on subscribe, and all of them end when the dialog
            // is disposed.
            _subscriptions.Add(row.WhenAnyValue(r => r.SelectedGroup)
                .Subscribe(_ => NotifyValidity()));
        }

        _subscriptions.Add(translations.WhenAnyValue(t => t.CurrentCulture)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(culture =>
            {
                foreach (var family in Families)
                {
                    family.UpdateCulture(culture);
                }
                this.RaisePropertyChanged(nameof(ValidationMessage));
            }));
    }

    /// <summary>
    /// A selection counts only if it is in that row's own group list; with no rows this is true.
    /// </summary>
    public bool IsValid => _rows.All(r => r.SelectedGroup is not null
        && r.Groups.Contains(r.SelectedGroup));

    public bool HasValidationError => !IsValid;

    public string ValidationMessage => IsValid
        ? ""
        : _translations["SectionNamingGroupAssignmentRequired"];

    private void NotifyValidity()
    {
        this.RaisePropertyChanged(nameof(IsValid));
        this.RaisePropertyChanged(nameof(HasValidationError));
        this.RaisePropertyChanged(nameof(ValidationMessage));
    }

    public IReadOnlyDictionary<Guid, Guid> GetResult()
    {
        if (!IsValid)
        {
            throw new InvalidOperationException("Every section needs a naming group.");
        }

        // ToDictionary throws if two rows share a SectionId.
        return _rows.ToDictionary(r => r.SectionId, r => r.SelectedGroup!.Id);
    }

    public void Dispose()
        => _subscriptions.Dispose();
}
