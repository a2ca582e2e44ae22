/*
 * Maps section ids to sub-number formats for name components. A default format applies to any
 * section without an override. Create builds the map from saved naming groups: each group that
 * sets a style becomes a format, and each section assigned to that group takes its format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.InstrumentsAndSections.Models;

/// <summary>
/// Per-section name-component sub-number formats.
/// </summary>
public sealed record NameSubNumberFormats(
    SubNumberFormat Default,
    IReadOnlyDictionary<Guid, SubNumberFormat> Sections)
{
    /// <summary>
    /// Has no overrides, so For returns SubNumberFormat.Default for every section.
    /// </summary>
    public static NameSubNumberFormats Letters { get; } = new(
        SubNumberFormat.Default,
        new Dictionary<Guid, SubNumberFormat>());

    /// <summary>
    /// Falls back to <see cref="Default"/> when no override exists.
    /// </summary>
    public SubNumberFormat For(Guid sectionId)
        => Sections.GetValueOrDefault(sectionId) ?? Default;

    /// <summary>
    /// Rebuilds the per-section overrides from persisted group settings.
    /// </summary>
    public static NameSubNumberFormats Create(
        SubNumberFormat defaultFormat,
        SectionNamingGroupSettingsData? groups)
    {
        var sections = new Dictionary<Guid, SubNumberFormat>();

        if (groups != null)
        {
            // Groups with no style are dropped, so their sections keep the default. A missing
            // separator becomes an empty string. Two groups sharing an Id make ToDictionary throw.
            var groupFormats = groups.Groups
                .Where(g => g.NameSubNumberStyle != null)
                .ToDictionary(
                    g => g.Id,
                    g => new SubNumberFormat(
                        g.NameSubNumberStyle!.Value,
                        g.NameSubNumberSeparator ?? "",
                        false,
                        false));

            foreach (var (sectionId, groupId) in groups.SectionAssignments)
            {
                if (groupId is { } gid &&
                    groupFormats.TryGetValue(gid, out var fmt))
                {
                    sections[sectionId] = fmt;
                }
            }
        }

        return new NameSubNumberFormats(defaultFormat, sections);
    }
}
