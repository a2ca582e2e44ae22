/*
 * Edits one ensemble's naming groups and the group each enabled section is assigned to. ShowData,
 * called through InitialiseAsync or Show, rebuilds Groups and Assignments from stored data and
 * keeps the assignments of disabled sections in a separate map. Each command opens a dialog,
 * changes the collections, then calls RefreshSummaries, which updates the group summaries and
 * signals PendingConfigurationChanged. GetPendingConfiguration merges both assignment sources, and
 * SaveAsync combines that with the stored assignments and validates the result before saving.
 * IsLoaded and IsBusy together gate every command, and IsBusy also blocks reloading while a dialog
 * is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.File;

public sealed class SectionNamingGroupsSettingsViewModel : ReactiveObject, IDisposable
{
    private readonly ISectionNamingGroupService _groupService;
    private readonly ISectionsService _sectionsService;
    private readonly TranslationSource _translations;
    private readonly ILogger<SectionNamingGroupsSettingsViewModel> _logger;
    private readonly CompositeDisposable _subscriptions = new();
    private bool _isLoaded; private bool _isBusy;
    /// <summary>
    /// Set only by ShowData, so SaveAsync() writes to whichever ensemble was shown last.
    /// </summary>
    private Guid _ensembleId;

    public ObservableCollection<SectionNamingGroupEditorViewModel> Groups { get; } = [];
    public ObservableCollection<SectionNamingGroupAssignmentViewModel> Assignments { get; } = [];
    private string _errorMessage = "";
    /// <summary>
    /// Fires after every RefreshSummaries, so any edit to groups or assignments signals listeners
    /// that GetPendingConfiguration has changed.
    /// </summary>
    private readonly Subject<Unit> _pendingConfigurationChanges = new();
    /// <summary>
    /// Maps each disabled section's id to its group id, or to null if it had none. These sections
    /// never appear in Assignments, but their entries are written back on save.
    /// </summary>
    private readonly Dictionary<Guid, Guid?> _disabledAssignments = new();
    public SectionNamingGroupsSettingsViewModel(
        ISectionNamingGroupService groupService,
        ISectionsService sectionsService,
        TranslationSource translations,
        ILogger<SectionNamingGroupsSettingsViewModel> logger)
    {
        _groupService = groupService; _sectionsService = sectionsService;
        _translations = translations; _logger = logger;
        // Commands can run only after data is shown and while no load, save or dialog is in
        // progress.
        var ready = this.WhenAnyValue(x => x.IsLoaded, x => x.IsBusy, (loaded, busy) => loaded && !busy);
        AddGroupCommand = ReactiveCommand.CreateFromTask(AddGroupAsync, ready);
        EditGroupCommand = ReactiveCommand.CreateFromTask<SectionNamingGroupEditorViewModel>(EditGroupAsync, ready);
        DeleteGroupCommand = ReactiveCommand.CreateFromTask<SectionNamingGroupEditorViewModel>(DeleteGroupAsync, ready);
        AssignSectionsCommand = ReactiveCommand.CreateFromTask(AssignSectionsAsync, ready);
        // Exceptions from any command are logged and shown as one generic message. This includes
        // the invalid-result exception from AssignSectionsAsync.
        _subscriptions.Add(Observable.Merge(AddGroupCommand.ThrownExceptions, EditGroupCommand.ThrownExceptions,
            DeleteGroupCommand.ThrownExceptions, AssignSectionsCommand.ThrownExceptions)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(ex => { _logger.LogError(ex, "Could not edit section naming groups."); ErrorMessage = _translations["SectionNamingGroupsOperationFailed"]; }));
        _subscriptions.Add(translations.WhenAnyValue(t => t.CurrentCulture)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(culture =>
            {
                // Rebuilds the culture-dependent text. RefreshSummaries then re-localises the "no
                // sections" summary text.
                foreach (var assignment in Assignments) assignment.UpdateCulture(culture);
                foreach (var group in Groups) group.RefreshCulture();
                RefreshSummaries();
            }));
    }
    public ReactiveCommand<Unit, Unit> AddGroupCommand { get; }
    public ReactiveCommand<SectionNamingGroupEditorViewModel, Unit> EditGroupCommand { get; }
    public ReactiveCommand<SectionNamingGroupEditorViewModel, Unit> DeleteGroupCommand { get; }
    public ReactiveCommand<Unit, Unit> AssignSectionsCommand { get; }
    public bool IsLoaded { get => _isLoaded; private set => this.RaiseAndSetIfChanged(ref _isLoaded, value); }
    public bool IsBusy { get => _isBusy; private set => this.RaiseAndSetIfChanged(ref _isBusy, value); }
    public string ErrorMessage { get => _errorMessage; private set { this.RaiseAndSetIfChanged(ref _errorMessage, value); this.RaisePropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasGroups => Groups.Count > 0;
    public IObservable<Unit> PendingConfigurationChanged => _pendingConfigurationChanges.AsObservable();

    /// <summary>
    /// Each group's list position becomes its display index. The enabled and disabled key sets
    /// never overlap, because ShowData puts each section into exactly one of them, so the final
    /// ToDictionary sees each section once.
    /// </summary>
    public SectionNamingGroupSettingsData GetPendingConfiguration() => new()
    {
        Groups = [.. Groups.Select((group, index) => group.ToData(index))],
        SectionAssignments = Assignments.ToDictionary(a => a.SectionId, a => a.GroupId)
            .Concat(_disabledAssignments)
            .ToDictionary(a => a.Key, a => a.Value)
    };

    private void PublishPendingConfigurationChanged()
    {
        // Guards against OnNext on a disposed Subject, which would throw ObjectDisposedException.
        if (!_pendingConfigurationChanges.IsDisposed)
        {
            _pendingConfigurationChanges.OnNext(Unit.Default);
        }
    }

    private void DisposePendingConfigurationChanges() => _pendingConfigurationChanges.Dispose();
    public async Task InitialiseAsync(Guid ensembleId)
    {
        // IsLoaded stays false if LoadAsync throws, so the commands remain disabled after a failed
        // load.
        if (IsBusy) throw new InvalidOperationException("Close the naming-group dialog before reloading.");
        IsLoaded = false; IsBusy = true; ErrorMessage = "";
        try { ShowData(ensembleId, await _groupService.LoadAsync(ensembleId)); IsLoaded = true; }
        finally { IsBusy = false; }
    }

    public void Show(Guid ensembleId, SectionNamingGroupSettingsData data)
    {
        if (IsBusy) throw new InvalidOperationException("Close the naming-group dialog before switching ensembles.");
        ErrorMessage = "";
        ShowData(ensembleId, data);
        IsLoaded = true;
    }

    private void ShowData(Guid ensembleId, SectionNamingGroupSettingsData data)
    {
        _ensembleId = ensembleId;
        // The section list decides which assignments appear; stored entries for sections not
        // returned here are dropped.
        var sections = _sectionsService.GetSections(ensembleId, true).ToArray();
        Groups.Clear(); Assignments.Clear();
        _disabledAssignments.Clear();
        foreach (var disabled in sections.Where(s => !s.IsEnabled))
        {
            // A section with no stored entry gets a null group. This passes here but fails
            // validation in SaveAsync.
            data.SectionAssignments.TryGetValue(disabled.Id, out Guid? groupId);
            _disabledAssignments[disabled.Id] = groupId;
        }
        sections = sections.Where(s => s.IsEnabled).ToArray();
        foreach (var group in data.Groups)
            Groups.Add(new SectionNamingGroupEditorViewModel(group, _translations));
        foreach (var section in sections)
        {
            var assignment = new SectionNamingGroupAssignmentViewModel(section, _translations.CurrentCulture);
            data.SectionAssignments.TryGetValue(section.Id, out Guid? groupForSection);
            assignment.GroupId = groupForSection;
            Assignments.Add(assignment);
        }
        RefreshSummaries();
    }

    public Guid EnsembleId => _ensembleId;

    public async Task SaveAsync()
    {
        // Saves the current editor state for the current ensemble; the overload can be used
        // directly for other data.
        if (!IsLoaded || IsBusy)
            throw new InvalidOperationException("Wait for naming-group settings to finish loading or editing.");
        await SaveAsync(_ensembleId, GetPendingConfiguration());
    }

    public async Task SaveAsync(Guid ensembleId, SectionNamingGroupSettingsData data)
    {
        ErrorMessage = ""; IsBusy = true;
        try
        {
            var toSave = data;
            var existing = await _groupService.LoadAsync(ensembleId);
            // Sections the UI had no entry for keep their stored group or fall back to the first
            // group.
            toSave = WithSections(toSave, existing.SectionAssignments);
            var groupIds = toSave.Groups.Select(g => g.Id).ToHashSet();
            // Any null or unknown group id stops the save. ErrorMessage is set first, so the catch
            // filter below lets this exception pass without replacing the specific message.
            if (toSave.SectionAssignments.Values.Any(id => id is null || !groupIds.Contains(id.Value)))
            {
                ErrorMessage = _translations["SectionNamingGroupAssignmentRequired"];
                throw new InvalidOperationException(ErrorMessage);
            }
            await _groupService.SaveAsync(ensembleId, toSave);
        }
        catch (Exception e) when (!HasError) { _logger.LogError(e, "Could not save section naming groups."); ErrorMessage = _translations["SectionNamingGroupsSaveFailed"]; throw; }
        finally { IsBusy = false; }
    }


    /// <summary>
    /// Keys come only from the stored assignments, so a section present only in data is not saved.
    /// Example: groups [A, B], data {s1: B}, stored {s1: A, s2: C} gives s1 → B (data wins) and s2
    /// → A (C is not a group, so the first group is used). With no groups the fallback is null.
    /// </summary>
    private static SectionNamingGroupSettingsData WithSections(
        SectionNamingGroupSettingsData data,
        IReadOnlyDictionary<Guid, Guid?> saved)
    {
        var groupIds = data.Groups.Select(g => g.Id).ToHashSet();
        var first = data.Groups.Count == 0 ? null : (Guid?)data.Groups[0].Id;
        return new SectionNamingGroupSettingsData
        {
            Groups = data.Groups,
            SectionAssignments = saved.ToDictionary(
                s => s.Key,
                s => data.SectionAssignments.TryGetValue(s.Key, out var id) ? id
                    : s.Value is { } v && groupIds.Contains(v) ? v : first)
        };
    }

    private async Task AddGroupAsync()
    {
        // A second check in case the method runs while another operation holds IsBusy, on top of
        // the command gate.
        if (IsBusy) return;
        IsBusy = true; ErrorMessage = "";
        try
        {
            var group = new SectionNamingGroupData
            {
                Id = Guid.NewGuid(), Name = _translations["NewSectionNamingGroup"],
                DisplayIndex = Groups.Count
            };
            // The dialog view model is disposed when the method returns, whether the dialog was
            // applied or cancelled.
            using var dialog = new EditSectionNamingGroupDialogViewModel(group, _translations);
            var result = await Interactions.Interactions.ShowEditSectionNamingGroupDialog.Handle(new ContentDialogParamsModel<EditSectionNamingGroupDialogViewModel>(
                _translations, _translations["AddSectionNamingGroup"], dialog,
                primaryButtonText: _translations["SectionNamingGroupApply"], closeButtonText: _translations["Cancel"]));
            // A null result means the dialog was cancelled, and nothing changes.
            if (result is null) return;
            Groups.Add(new SectionNamingGroupEditorViewModel(result, _translations));
            RefreshSummaries();
        }
        finally { IsBusy = false; }
    }

    private async Task EditGroupAsync(SectionNamingGroupEditorViewModel group)
    {
        // Ignores a null group and one that is no longer in Groups, for example a stale parameter
        // from the view.
        if (IsBusy || group is null || !Groups.Contains(group)) return;
        IsBusy = true; ErrorMessage = "";
        try
        {
            // Passes the current position, so the dialog sees the same DisplayIndex that
            // GetPendingConfiguration would produce.
            using var dialog = new EditSectionNamingGroupDialogViewModel(group.ToData(Groups.IndexOf(group)), _translations);
            var result = await Interactions.Interactions.ShowEditSectionNamingGroupDialog.Handle(new ContentDialogParamsModel<EditSectionNamingGroupDialogViewModel>(
                _translations, _translations["EditSectionNamingGroup"], dialog,
                primaryButtonText: _translations["SectionNamingGroupApply"], closeButtonText: _translations["Cancel"]));
            if (result is null) return;
            group.Apply(result);
            RefreshSummaries();
        }
        finally { IsBusy = false; }
    }

    private async Task AssignSectionsAsync()
    {
        if (IsBusy) return;
        IsBusy = true; ErrorMessage = "";
        try
        {
            using var dialog = new AssignSectionNamingGroupsDialogViewModel(Assignments, Groups, _translations);
            var result = await Interactions.Interactions.ShowAssignSectionNamingGroupsDialog.Handle(new ContentDialogParamsModel<AssignSectionNamingGroupsDialogViewModel>(
                _translations, _translations["AssignSectionNamingGroups"], dialog,
                primaryButtonText: _translations["SectionNamingGroupApply"], closeButtonText: _translations["Cancel"]));
            if (result is null) return;
            var sectionIds = Assignments.Select(a => a.SectionId).ToHashSet();
            var groupIds = Groups.Select(g => g.Id).ToHashSet();
            // The result must cover exactly the enabled sections and use only existing groups. On
            // failure it throws before any assignment changes, so no partial result is applied.
            if (!sectionIds.SetEquals(result.Keys) || result.Values.Any(id => !groupIds.Contains(id)))
                throw new InvalidOperationException("The assignment result is invalid.");
            foreach (var assignment in Assignments) assignment.GroupId = result[assignment.SectionId];
            RefreshSummaries();
        }
        finally { IsBusy = false; }
    }

    private async Task DeleteGroupAsync(SectionNamingGroupEditorViewModel group)
    {
        if (IsBusy || group is null || !Groups.Contains(group))
            return;
        ErrorMessage = "";
        // These two refusals only set a message and return, without opening the confirmation
        // dialog.
        if (Groups.Count <= 1)
        {
            ErrorMessage = _translations["SectionNamingGroupLastGroup"];
            return;
        }
        // Checks only enabled sections. Disabled ones are moved to another group after the
        // deletion instead.
        if (Assignments.Any(a => a.GroupId == group.Id))
        {
            ErrorMessage = _translations["SectionNamingGroupReassignBeforeDelete"];
            return;
        }

        IsBusy = true;
        try
        {
            var result = await Interactions.Interactions.ShowContentDialog.Handle(new ContentDialogParamsModel<string>(
                _translations, _translations["DeleteSectionNamingGroup"], _translations.GetStringWithLiteralArguments("SectionNamingGroupDeleteConfirmation", [group.Name]),
                primaryButtonText: _translations["DeleteSectionNamingGroup"],
                closeButtonText: _translations["Cancel"]));

            // Any answer other than the primary button, including closing the dialog, cancels the
            // deletion.
            if (result != FAContentDialogResult.Primary)
                return;

            Groups.Remove(group);
            foreach (var disabled in _disabledAssignments.Where(a => a.Value == group.Id).Select(a => a.Key).ToArray())
            {
                // Groups[0] always exists here, because deletion requires at least two groups
                // before removal.
                _disabledAssignments[disabled] = Groups[0].Id;
            }
            RefreshSummaries();
        }
        finally
        {
            IsBusy = false;
        }
    }


    private void RefreshSummaries()
    {
        foreach (var group in Groups)
        {
            // Only enabled sections count toward a summary; for example, sections named X and Y
            // give "X, Y".
            var names = Assignments.Where(a => a.GroupId == group.Id).Select(a => a.DisplayName).ToArray();
            group.UpdateSummary(names.Length == 0 ? _translations["SectionNamingGroupNoSections"] : string.Join(", ", names));
        }
        this.RaisePropertyChanged(nameof(HasGroups));
        PublishPendingConfigurationChanged();
    }

    public void Dispose()
    {
        // Disposes the subscriptions first, so a culture change cannot refresh and publish during
        // teardown. The later subject disposal makes PublishPendingConfigurationChanged a no-op.
        _subscriptions.Dispose();
        AddGroupCommand.Dispose(); EditGroupCommand.Dispose(); DeleteGroupCommand.Dispose(); AssignSectionsCommand.Dispose();
        DisposePendingConfigurationChanges();
    }
}
