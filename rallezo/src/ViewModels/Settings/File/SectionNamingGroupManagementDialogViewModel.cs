/*
 * Rows for a dialog that assigns sections to naming groups. Each row takes the section and its
 * group id from an assignment view-model. It resolves that id against the shared group options and
 * caches the section's name in the given culture, and UpdateCulture recomputes that name later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.File;

public sealed class SectionNamingGroupOptionViewModel
{
    public SectionNamingGroupOptionViewModel(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; }

    public string Name { get; }
}

public sealed class SectionNamingGroupAssignmentDialogRowViewModel : ReactiveObject
{
    private string _displayName;
    private SectionNamingGroupOptionViewModel? _selectedGroup;

    public SectionNamingGroupAssignmentDialogRowViewModel(
        SectionNamingGroupAssignmentViewModel source,
        IReadOnlyList<SectionNamingGroupOptionViewModel> groups,
        CultureInfo culture)
    {
        Section = source.Section;
        Groups = groups;
        _displayName = Section.GetName(culture).Name;
        // If no option's Id equals source.GroupId, the selection starts as null.
        _selectedGroup = groups.FirstOrDefault(g => g.Id == source.GroupId);
    }

    public SectionModel Section { get; }

    public Guid SectionId => Section.Id;

    public IReadOnlyList<SectionNamingGroupOptionViewModel> Groups { get; }

    public string DisplayName
    {
        get => _displayName;
        private set => this.RaiseAndSetIfChanged(ref _displayName, value);
    }

    public SectionNamingGroupOptionViewModel? SelectedGroup
    {
        get => _selectedGroup;
        set => this.RaiseAndSetIfChanged(ref _selectedGroup, value);
    }

    /// <summary>
    /// DisplayName has no culture stream behind it. The caller must call this on a culture change,
    /// or the label keeps the old language.
    /// </summary>
    public void UpdateCulture(CultureInfo culture) => DisplayName = Section.GetName(culture).Name;
}
