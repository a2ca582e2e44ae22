/*
 * Wraps one section for the group-assignment list: it keeps the section's name in a given culture
 * and holds an optional group id that the list can change and report through change notices.
 */
using System;
using System.Globalization;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.File;

public sealed class SectionNamingGroupAssignmentViewModel : ReactiveObject
{
    private string _displayName;
    private Guid? _groupId;

    public SectionModel Section { get; }

    public Guid SectionId => Section.Id;

    public SectionNamingGroupAssignmentViewModel(
        SectionModel section,
        CultureInfo culture)
    {
        Section = section;
        _displayName = section.GetName(culture).Name;
    }

    public string DisplayName
    {
        get => _displayName;
        private set => this.RaiseAndSetIfChanged(ref _displayName, value);
    }

    public Guid? GroupId
    {
        get => _groupId;
        set => this.RaiseAndSetIfChanged(ref _groupId, value);
    }

    /// <summary>
    /// Setting the name through DisplayName raises a change notice so bound views refresh; the
    /// constructor sets the field directly instead.
    /// </summary>
    public void UpdateCulture(CultureInfo culture)
    {
        DisplayName = Section.GetName(culture).Name;
    }
}
