/*
 * Turns stored naming-group settings into lookup tables and formats file-name numbers from them.
 * The constructor validates each group and resolves its sub-number format against a shared
 * default. It also copies the section-to-group assignments and throws on the first invalid or
 * repeated group. Format then resolves a section through GetGroupId to its group. It joins prefix,
 * number, sub-number and suffix in that order.
 */
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.FileNaming.Models;

/// <summary>
/// Storage-to-runtime boundary for file-name number groups and section assignments.
/// </summary>
public sealed class SectionGroupNumberingConfiguration
{
    private readonly Dictionary<Guid, GroupFormat> _groups = new();
    /// <summary>
    /// Maps section ids to group ids; a null value marks a section that is listed but has no group.
    /// </summary>
    private readonly Dictionary<Guid, Guid?> _assignments = new();

    public SectionGroupNumberingConfiguration(
        SectionNamingGroupSettingsData settings,
        SubNumberFormat? subNumbers = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        subNumbers ??= SubNumberFormat.Default;

        foreach (SectionNamingGroupData group in settings.Groups)
        {
            if (group.Id == Guid.Empty
                || !Enum.IsDefined(group.NumberStyle)
                || group.Prefix is null
                || group.Suffix is null)
            {
                throw new ArgumentException("Invalid naming-group configuration.");
            }

            // A group with its own sub-number style keeps the default's other settings through the
            // with-copy and replaces only style and separator, with a missing separator becoming
            // an empty string; groups without a style take the default unchanged.
            SubNumberFormat groupSubNumbers = group.SubNumberStyle is { } subNumberStyle
                ? subNumbers with { Style = subNumberStyle, Separator = group.SubNumberSeparator ?? "" }
                : subNumbers;

            // Add throws ArgumentException on a repeated group id, so a settings list with two
            // groups sharing an id cannot be loaded.
            _groups.Add(group.Id, new GroupFormat(
                group.NumberStyle, group.Prefix!, group.Suffix!, groupSubNumbers));
        }

        // Assignments are not checked against the groups here, so one pointing at an unknown group
        // id is stored and only rejected later by GetGroupId.
        foreach ((Guid sectionId, Guid? groupId) in settings.SectionAssignments)
            _assignments.Add(sectionId, groupId);
    }

    public Guid GetGroupId(Guid sectionId)
    {
        if (!_assignments.TryGetValue(sectionId, out Guid? groupId)
            || groupId is null
            || !_groups.ContainsKey(groupId.Value))
        {
            throw new InvalidOperationException($"Section {sectionId} has no valid naming-group assignment.");
        }

        return groupId.Value;
    }

    public string Format(Guid sectionId, int number, int subNumber = 0)
    {
        // Numbers are 1-based, so zero or a negative value is rejected before the lookup, while
        // subNumber is passed on unchecked.
        if (number < 1) throw new ArgumentOutOfRangeException(nameof(number));
        GroupFormat format = _groups[GetGroupId(sectionId)];
        return $"{format.Prefix}{format.Style.ToNumberString(number)}{format.SubNumbers.Format(subNumber)}{format.Suffix}";
    }

    private sealed record GroupFormat(
        FileNameNumberStyle Style,
        string Prefix,
        string Suffix,
        SubNumberFormat SubNumbers);
}

public sealed class SectionNamingGroupSettingsData
{
    public IReadOnlyList<SectionNamingGroupData> Groups { get; set; } = [];
    public IReadOnlyDictionary<Guid, Guid?> SectionAssignments { get; set; } =
        new Dictionary<Guid, Guid?>();
}

public sealed class SectionNamingGroupData
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int DisplayIndex { get; set; }
    public FileNameNumberStyle NumberStyle { get; set; }
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    public SubNumberStyle? SubNumberStyle { get; set; }
    public string? SubNumberSeparator { get; set; }
    public SubNumberStyle? NameSubNumberStyle { get; set; }
    public string? NameSubNumberSeparator { get; set; }
}
